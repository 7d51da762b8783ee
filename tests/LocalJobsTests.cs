/*
 * Checks the jobs that need no server: extracting base files from StreamingAssets into the
 * persistent folder, the singleton's setup, the install check and app deletion.
 * MakeStreamingAssets lays out two listed resources and the twelve lua bundles, and the tests
 * compare what InitGame leaves in the persistent folder against that list, against PlayerPrefs and
 * against the recorded callbacks.
 */
using System.IO;
using System.Linq;
using LuaFramework;
using UnityEngine;
using Xunit;

public class LocalJobsTests : JobTest
{
    /// <summary>
    /// These twelve bundles are written under lua/&lt;name&gt;.unity3d and are expected in the
    /// persistent folder after InitGame, even though mainapp.txt does not list them.
    /// </summary>
    static readonly string[] bundles = { "lua", "lua_cjson", "lua_comm", "lua_jit", "lua_lpeg", "lua_misc", "lua_protobuf",
        "lua_socket", "lua_system", "lua_system_injection", "lua_system_reflection", "lua_unityengine" };

    /// <summary>StreamingAssets with res/a.txt and res/ui/b.png listed in mainapp.txt, and the 12 bundles.</summary>
    string MakeStreamingAssets()
    {
        Write(streaming + "/res/a.txt", "a");
        Write(streaming + "/res/ui/b.png", "b");
        foreach (string bundle in bundles) Write(streaming + "/lua/" + bundle + ".unity3d", bundle);
        // The list holds a blank line between its two entries,
        // "res/a.txt|<md5>\n\nres/ui/b.png|<md5>\n", and one test expects it copied byte for byte.
        string list = "res/a.txt|" + Util.md5file(streaming + "/res/a.txt") + "\n\nres/ui/b.png|" + Util.md5file(streaming + "/res/ui/b.png") + "\n";
        Write(streaming + "/mainapp.txt", list);
        return list;
    }

    [Fact]
    public void Instance_IsTheOneNamedObject()
    {
        Assert.True(AppUpdateAndDownloader.IsInited());
        Assert.Equal("[AppUpdateAndDownloader]", app.name);
        // A second component must come back destroyed, comparing equal to null, while Instance
        // stays the first one.
        AppUpdateAndDownloader second = new GameObject().AddComponent<AppUpdateAndDownloader>();
        Assert.True(second == null);
        Assert.Same(app, AppUpdateAndDownloader.Instance);
    }

    [Fact]
    public void InitGame_ExtractsBaseFiles()
    {
        string list = MakeStreamingAssets();
        Write(persistent + "/res/a.txt", "stale");
        app.InitGame();
        RunFrames();
        Assert.Equal("a", File.ReadAllText(persistent + "/res/a.txt"));
        Assert.Equal("b", File.ReadAllText(persistent + "/res/ui/b.png"));
        Assert.All(bundles, bundle => Assert.True(File.Exists(persistent + "/lua/" + bundle + ".unity3d")));
        Assert.Equal(list, File.ReadAllText(persistent + "/mainapp.txt"));
        // After extraction, MiniVersion must hold resVersion, the value a later InitGame compares
        // against.
        Assert.Equal(AppConst.resVersion, PlayerPrefs.GetInt("MiniVersion", 0));
        Assert.Contains("OnProgress", calls);
        Assert.Equal("OnComplete mainapp", calls.Last());
    }

    [Fact]
    public void InitGame_SkipsFileWhoseMd5Matches()
    {
        MakeStreamingAssets();
        Write(persistent + "/res/a.txt", "a");
        // The list's md5 was taken from "a" before the streaming copy changed, so a matching
        // persistent file must be kept and the changed copy never read.
        Write(streaming + "/res/a.txt", "a copy would show");
        app.InitGame();
        RunFrames();
        Assert.Equal("a", File.ReadAllText(persistent + "/res/a.txt"));
    }

    [Fact]
    public void InitGame_AtSameResVersion_CopiesNothing()
    {
        MakeStreamingAssets();
        app.InitGame();
        RunFrames();
        // The second InitGame runs at the stored version, so a deleted base file must stay missing
        // and only the luaframework completion is reported.
        File.Delete(persistent + "/res/a.txt");
        calls.Clear();
        app.InitGame();
        RunFrames();
        Assert.False(File.Exists(persistent + "/res/a.txt"));
        Assert.Equal(new[] { "OnComplete luaframework" }, calls);
    }

    [Fact]
    public void UpdateLuaframework_Completes()
    {
        app.UpdateLuaframework(3);
        // No frames are run, so the completion must be reported synchronously.
        Assert.Equal(new[] { "OnComplete luaframework" }, calls);
    }

    [Fact]
    public void IsAppIsInstalled_NeedsListAndFolder()
    {
        Write(persistent + "/hall.txt", "");
        // The list alone is not enough; the app's folder must exist as well, and removing the list
        // makes the check false again.
        Assert.False(app.IsAppIsInstalled("hall"));
        Directory.CreateDirectory(persistent + "/hall");
        Assert.True(app.IsAppIsInstalled("hall"));
        File.Delete(persistent + "/hall.txt");
        Assert.False(app.IsAppIsInstalled("hall"));
    }

    [Fact]
    public void DeleteApp_RemovesEveryFormOfTheApp()
    {
        string[] files = { "hall.txt", "hall/x", "hallraw/y", "halllua.zip", "hall.zip", "hallraw.zip", "other.txt" };
        foreach (string file in files) Write(persistent + "/" + file, "");
        // The name is passed as "Hall" while the files are lowercase, and every hall form must
        // still go; other.txt must survive.
        app.DeleteApp("Hall");
        Assert.Equal(new[] { "other.txt" }, Directory.GetFileSystemEntries(persistent).Select(Path.GetFileName));
    }
}
