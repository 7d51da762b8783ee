/*
 * Runs Lua snippets against a freshly registered state to check that the Slider.SliderEvent
 * binding constructs distinct objects and reports bad constructor arguments.
 */
using System;
using LuaInterface;
using Xunit;

public class LuaBindingTests
{
    /// <summary>
    /// Each test builds its own state, so globals set by one test do not reach another.
    /// </summary>
    static LuaState Registered()
    {
        LuaState L = new LuaState();
        UnityEngine_UI_Slider_SliderEventWrap.Register(L);
        return L;
    }

    [Fact]
    public void New_MakesSliderEventsThatTostringNames()
    {
        Registered().DoString("local e, f = UnityEngine.UI.Slider.SliderEvent.New(), UnityEngine.UI.Slider.SliderEvent.New() "
            + "assert(tostring(e) == 'UnityEngine.UI.Slider+SliderEvent' and not rawequal(e, f))");
    }

    [Fact]
    public void New_WithArguments_RaisesCtorError()
    {
        LuaState L = Registered();
        Exception e = Assert.Throws<Exception>(() => L.DoString("UnityEngine.UI.Slider.SliderEvent.New(1)"));
        Assert.Contains("invalid arguments to ctor method: UnityEngine.UI.Slider.SliderEvent.New", e.Message);
        // The same error must also be catchable inside Lua through pcall; find with plain set to
        // true matches the message text literally.
        L.DoString("local ok, m = pcall(UnityEngine.UI.Slider.SliderEvent.New, 1) "
            + "assert(not ok and m:find('invalid arguments to ctor method: UnityEngine.UI.Slider.SliderEvent.New', 1, true))");
    }
}
