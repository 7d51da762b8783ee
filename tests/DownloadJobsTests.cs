/*
 * Runs AppUpdateAndDownloader's download jobs against the storage server, started on a free
 * loopback port, with UNITY_WEB_HOST steering every request to it. Each test publishes files into
 * a temporary storage folder laid out as android/production/<wrapVersion>/, starts a job, drives
 * coroutine frames until they stop, and then checks the persistent folder and the recorded
 * callback order. The constructor also writes an empty mainapp.txt for the current version, and
 * one test deletes it and still expects the download to succeed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LuaFramework;
using UnityEngine;
using Xunit;

/// <summary>Runs the download jobs against the storage stand-in, serving a folder of its own on a free port.</summary>
public class DownloadJobsTests : JobTest, IDisposable
{
    readonly string storage = Directory.CreateTempSubdirectory().FullName;
    readonly string version;
    readonly HttpListener server;

    public DownloadJobsTests()
    {
        // Binding port 0 lets the operating system choose an unused port, which is read and then
        // released for the storage server.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = Storage.Start(storage, port);
        // UnityWebRequest reads this setting when each request is built, so it has to be set
        // before any job starts; the request's path and query are kept and only the host changes.
        Environment.SetEnvironmentVariable("UNITY_WEB_HOST", "127.0.0.1:" + port);
        // With wrapVersion 1 this is <storage>/android/production/1/, the root under which every
        // published path lives.
        version = storage + "/android/production/" + AppConst.wrapVersion + "/";
        Write(version + "mainapp.txt", "");
    }

    public void Dispose() { server.Stop(); }

    /// <summary>Puts the files in storage and writes their list, path|md5 a line, as the app's list.</summary>
    void Publish(string app, params (string path, string text)[] files)
    {
        foreach ((string path, string text) in files) Write(version + path, text);
        // Each line reads like "hall/a.txt|<md5>\n"; the list is written after the files because
        // md5file reads them from disk.
        Write(version + app + ".txt", string.Concat(files.Select(f => f.path + "|" + Util.md5file(version + f.path) + "\n")));
    }

    [Fact]
    public void DownloadSonApp_FetchesListedFiles()
    {
        Publish("hall", ("hall/a.txt", "a1"), ("hall/sub/b.bin", "b1"));
        // A stale local copy must be replaced by the published text.
        Write(persistent + "/hall/a.txt", "stale");
        app.DownloadSonApp("hall", -1);
        RunFrames();
        Assert.Equal("a1", File.ReadAllText(persistent + "/hall/a.txt"));
        Assert.Equal("b1", File.ReadAllText(persistent + "/hall/sub/b.bin"));
        Assert.Equal(File.ReadAllText(version + "hall.txt").Split('\n'), File.ReadAllLines(persistent + "/hall.txt"));
        Assert.Contains("OnProgress", calls);
        Assert.Equal("OnComplete hall", calls.Last());
    }

    [Fact]
    public void UpdateGame_FetchesOnlyChangedAndNewFiles_ThenReportsNoUpdate()
    {
        Publish("hall", ("hall/a.txt", "a1"), ("hall/b.txt", "b1"));
        app.UpdateGame("hall", -1);
        RunFrames();
        Publish("hall", ("hall/a.txt", "a2"), ("hall/b.txt", "b1"), ("hall/c.txt", "c1"));
        File.Delete(version + "hall/b.txt");   // listed but not served: fetching it again would fail
        calls.Clear();
        app.UpdateGame("hall", -1);
        RunFrames();
        Assert.Equal("a2", File.ReadAllText(persistent + "/hall/a.txt"));
        Assert.Equal("b1", File.ReadAllText(persistent + "/hall/b.txt"));
        Assert.Equal("c1", File.ReadAllText(persistent + "/hall/c.txt"));
        // Exactly two OnProgress calls are expected, matching the two fetched files a and c; the
        // unchanged b is not fetched again.
        Assert.Equal(new[] { "OnProgress", "OnProgress", "OnComplete hall" }, calls);
        calls.Clear();
        app.UpdateGame("hall", -1);
        RunFrames();
        // A third run with nothing changed reports OnNoUpdate and then still completes.
        Assert.Equal(new[] { "OnNoUpdate", "OnComplete hall" }, calls);
    }

    [Fact]
    public void UpdateGame_WithoutMainappForVersion_FetchesThroughMirror()
    {
        File.Delete(version + "mainapp.txt");
        Publish("hall", ("hall/a.txt", "a1"));
        app.UpdateGame("hall", -1);
        RunFrames();
        Assert.Equal("a1", File.ReadAllText(persistent + "/hall/a.txt"));
        Assert.Equal("OnComplete hall", calls.Last());
    }

    [Fact]
    public void MissingListOrFile_IsReportedAndStops()
    {
        app.UpdateGame("nosuch", -1);
        RunFrames();
        app.DownloadSonApp("nosuch", -1);
        RunFrames();
        // For a missing list, UpdateGame is expected to report a failure and then completion,
        // while DownloadSonApp reports only the failure.
        Assert.Equal(new[] { "OnFail nosuch", "OnComplete nosuch", "OnFail nosuch" }, calls);
        Publish("hall", ("hall/gone.txt", "g"));
        File.Delete(version + "hall/gone.txt");
        calls.Clear();
        app.DownloadSonApp("hall", -1);
        RunFrames();
        app.UpdateGame("hall", -1);
        RunFrames();
        // A listed file that storage no longer serves fails both jobs and must leave no copy
        // behind.
        Assert.Equal(new[] { "OnFail hall", "OnFail hall" }, calls);
        Assert.False(File.Exists(persistent + "/hall/gone.txt"));
    }

    [Fact]
    public void DownloadAFile_FetchesOneFile_OrReportsItMissing()
    {
        Write(version + "notice.txt", "notice");
        string result = null;
        // The remote path starts at the wrapVersion folder, for example 1/notice.txt, and the
        // local name is relative to the persistent folder.
        app.DownloadAFile(AppConst.wrapVersion + "/notice.txt", "notice.txt", null, () => result = "complete", () => result = "fail");
        RunFrames();
        Assert.Equal("complete", result);
        Assert.Equal("notice", File.ReadAllText(persistent + "/notice.txt"));
        // With or without resume, a partial local copy must not turn a missing remote file into a
        // success.
        foreach (bool resume in new[] { false, true })
        {
            Write(persistent + "/nosuch.txt", "partial");
            result = null;
            app.DownloadAFile(AppConst.wrapVersion + "/nosuch.txt", "nosuch.txt", null, () => result = "complete", () => result = "fail", resume);
            RunFrames();
            Assert.Equal("fail", result);
        }
    }

    [Fact]
    public void DownloadAFile_ResumesPartialFile()
    {
        // The text "0,1,...,999," is 3890 characters long (20 for 0–9, 270 for 10–99, 3600 for
        // 100–999), and the first partial copy holds only "0,1,2,3,4,".
        string text = string.Concat(Enumerable.Range(0, 1000).Select(i => i + ","));
        Write(version + "part.txt", text);
        Write(persistent + "/part.txt", text.Substring(0, 10));
        app.DownloadAFile(AppConst.wrapVersion + "/part.txt", "part.txt", null, null, null, true);
        RunFrames();
        Assert.Equal(text, File.ReadAllText(persistent + "/part.txt"));
        // The storage md5 is now remembered: a second partial copy is resumed from where it stops.
        Write(persistent + "/part.txt", text.Substring(0, 2000));
        app.DownloadAFile(AppConst.wrapVersion + "/part.txt", "part.txt", null, null, null, true);
        RunFrames();
        Assert.Equal(text, File.ReadAllText(persistent + "/part.txt"));
    }

    [Fact]
    public void CancelDownload_StopsTheRunningDownload()
    {
        // 1 << 22 gives 4,194,304 bytes, enough that the transfer is still running when the test
        // cancels it.
        Publish("big", ("big/big.bin", new string('x', 1 << 22)));
        app.DownloadSonApp("big", -1);
        // Frames stop as soon as the temporary big.bin_ appears, that is, once the file is being
        // written.
        RunFrames(() => File.Exists(persistent + "/big/big.bin_"));
        app.CancelDownload();
        RunFrames();
        // Neither the final file nor a completion may appear after the cancel.
        Assert.False(File.Exists(persistent + "/big/big.bin"));
        Assert.DoesNotContain("OnComplete big", calls);
    }
}
