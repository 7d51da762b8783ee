// Stand-in for Firebase Storage (can't be had here): serves a folder on 127.0.0.1 as the project asks for it.
// GET /v0/b/<bucket>/o/<path, its / as %2F>?alt=media answers the file's bytes (a Range "bytes=N-" gets 206
// and the rest; a Range of another form is ignored); without alt=media, JSON metadata (name, size, md5Hash);
// 404 for a file it lacks.
// Usage: dotnet run --project stubs/storage -- <folder> <port>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public static class Storage
{
    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]));
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string folder, int port)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(folder, context));
            }
        });
        return listener;
    }

    static void Serve(string folder, HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        string[] url = context.Request.RawUrl.Split('?');
        int at = url[0].IndexOf("/o/");
        string name = Uri.UnescapeDataString(url[0].Substring(at + 3));
        string file = Path.Combine(folder, name);
        try
        {
            byte[] bytes = at < 0 || !File.Exists(file) ? null : File.ReadAllBytes(file);
            if (bytes == null)
            {
                response.StatusCode = 404;
            }
            else if (url.Length > 1 && url[1].Contains("alt=media"))
            {
                int from = 0;
                string range = context.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes=") && int.TryParse(range.Substring(6).TrimEnd('-'), out from))
                {
                    response.StatusCode = 206;
                }
                response.ContentLength64 = bytes.Length - from;
                response.OutputStream.Write(bytes, from, bytes.Length - from);
            }
            else
            {
                JsonSerializer.Serialize(response.OutputStream,
                    new { name, size = bytes.Length, md5Hash = Convert.ToBase64String(MD5.HashData(bytes)) });
            }
            response.Close();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(name + ": " + e.Message);
            response.Abort();
        }
    }
}
