/*
 * Gives each job test fresh temporary persistent and StreamingAssets folders, passed to
 * Application through environment variables, and points the shared AppUpdateAndDownloader
 * singleton's callbacks at this test's calls list. Because the singleton, the coroutine list and
 * the environment are shared by the whole process, the assembly attribute turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Gives each test its own persistent and StreamingAssets folders and records the callbacks.</summary>
public abstract class JobTest
{
    protected readonly string persistent;
    protected readonly string streaming;
    protected readonly List<string> calls = new List<string>();
    protected readonly AppUpdateAndDownloader app = AppUpdateAndDownloader.Instance;

    protected JobTest()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        persistent = root + "/persistent";
        streaming = root + "/streaming";
        Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", persistent);
        Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", streaming);
        app.OnProgress = value => calls.Add("OnProgress");
        app.OnComplete = name => calls.Add("OnComplete " + name);
        app.OnFail = name => calls.Add("OnFail " + name);
        app.OnNoUpdate = () => calls.Add("OnNoUpdate");
    }

    /// <summary>Drives the frames until no coroutine runs, or until the condition holds.</summary>
    protected static void RunFrames(Func<bool> until = null)
    {
        // A test whose coroutines are still running after 30 seconds fails through the assertion
        // below rather than hanging.
        DateTime end = DateTime.UtcNow.AddSeconds(30);
        // RunFrame runs before the condition is checked, so at least one frame always runs.
        while (Coroutine.RunFrame() && (until == null || !until()))
        {
            Assert.True(DateTime.UtcNow < end, "coroutines still run");
            Thread.Sleep(1);
        }
    }

    protected static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
}
