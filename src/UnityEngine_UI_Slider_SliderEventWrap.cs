/*
 * Exposes Unity's Slider.SliderEvent to Lua as a class derived from UnityEvent<float>, so Lua can
 * create the event object with New and print it with tostring.
 */
using System;
using LuaInterface;

public class UnityEngine_UI_Slider_SliderEventWrap
{
	static LuaCSFunction iwr = null;
	static LuaCSFunction iws = null;

	public static void Register(LuaState L)
	{
		L.BeginClass(typeof(UnityEngine.UI.Slider.SliderEvent), typeof(UnityEngine.Events.UnityEvent<System.Single>), null);
		L.RegFunction("New", _CreateUnityEngine_UI_Slider_SliderEvent);
		L.RegFunction("__tostring", LuaInterface.ToLua.op_ToString);
		L.EndClass();
	}

	[MonoPInvokeCallbackAttribute(typeof(LuaCSFunction))]
	static int _CreateUnityEngine_UI_Slider_SliderEvent(System.IntPtr L)
	{
		try
		{
			int count = LuaDLL.lua_gettop(L);

			// Only a call with no arguments builds an event; passing any argument raises a Lua
			// error.
			if (count == 0)
			{
				UnityEngine.UI.Slider.SliderEvent obj = new UnityEngine.UI.Slider.SliderEvent();
				ToLua.PushObject(L, obj);
				// Returns the count of values pushed for Lua: one new event.
				return 1;
			}
			else
			{
				return LuaDLL.luaL_throw(L, "invalid arguments to ctor method: UnityEngine.UI.Slider.SliderEvent.New");
			}
		}
		catch (Exception e)
		{
			// Turns any .NET exception into a Lua error.
			return LuaDLL.toluaL_exception(L, e);
		}
	}
}
