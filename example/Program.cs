// The start: does the host's part. Reads one call a line from standard input, drives the engine's frames,
// prints the callbacks, and exits once input has ended and no coroutine runs.
using System;
using System.Collections.Concurrent;
using System.Threading;
using LuaInterface;
using UnityEngine;

// The callbacks print one line each to standard output, so a driver can read results back from the
// process.
AppUpdateAndDownloader app = AppUpdateAndDownloader.Instance;
app.OnProgress = value => Console.WriteLine("OnProgress " + value);
app.OnComplete = name => Console.WriteLine("OnComplete " + name);
app.OnFail = name => Console.WriteLine("OnFail " + name);
app.OnNoUpdate = () => Console.WriteLine("OnNoUpdate");

LuaState lua = new LuaState();
UnityEngine_UI_Slider_SliderEventWrap.Register(lua);

BlockingCollection<string> lines = new BlockingCollection<string>();
// Reading input on its own thread keeps the main loop driving frames while no line has arrived; as
// a background thread, a pending ReadLine cannot keep the process alive.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    // At end of input this lets IsCompleted turn true once the queue has drained, which ends the
    // loop below.
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

bool running = false;
// Keeps looping while the last frame left coroutines running or input may still come, so jobs
// started by the final line still finish.
while (running || !lines.IsCompleted)
{
    if (lines.TryTake(out string line))
    {
        string[] words = line.Trim().Split(' ');
        // A missing word gives -1: "update hall" passes -1, while "update hall 3" passes 3.
        int Version(int at) => words.Length > at ? int.Parse(words[at]) : -1;
        switch (words[0])
        {
            case "init": app.InitGame(); break;
            case "luaframework": app.UpdateLuaframework(Version(1)); break;
            case "installed": Console.WriteLine(app.IsAppIsInstalled(words[1])); break;
            case "delete": app.DeleteApp(words[1]); break;
            case "update": app.UpdateGame(words[1], Version(2)); break;
            case "download": app.DownloadSonApp(words[1], Version(2)); break;
            case "file":
                app.DownloadAFile(words[1], words[2], value => Console.WriteLine("file progress " + value),
                    () => Console.WriteLine("file complete"), () => Console.WriteLine("file fail"), words.Length > 3 && words[3] == "resume");
                break;
            case "cancel": app.CancelDownload(); break;
            case "lua":
                // Dropping the first four characters removes "lua "; a bare "lua" throws inside
                // the try, and its message is printed.
                try { lua.DoString(line.Trim().Substring(4)); }
                catch (Exception e) { Console.WriteLine(e.Message); }
                break;
            case "": break;
            default: Console.WriteLine("unknown call: " + line); break;
        }
    }
    // One frame runs per pass even without input, and the sleep paces the frames.
    running = Coroutine.RunFrame();
    Thread.Sleep(5);
}
