// Stand-in for the engine that the tray keeps running: it runs no real replacement jobs, it only
// serves the engine's queue on http://127.0.0.1:49152/ so that the tray's jobs can run here.
//   GET  /queue/status                       {"busy": …, "lastJob": {"success": …, "time": "…"}}
//   POST /queue/run?success=true|false&seconds=N  busy for N seconds, then lastJob is set.
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class Engine
{
    private static readonly object Gate = new object();
    private static int running;
    private static string lastJob;

    private static void Main()
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:49152/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Answer(context); }
            catch { } // a client that hung up early does not end the engine
            finally { try { context.Response.Close(); } catch { } }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod == "POST" && path == "/queue/run")
        {
            bool success = context.Request.QueryString["success"] == "true";
            int seconds = int.Parse(context.Request.QueryString["seconds"] ?? "0");
            Interlocked.Increment(ref running);
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(delegate
            {
                lock (Gate) lastJob = "{\"success\": " + (success ? "true" : "false") + ", \"time\": \"" + DateTime.Now.ToString("O") + "\"}";
                Interlocked.Decrement(ref running);
            });
            Write(context, 202, "{\"accepted\": true}");
        }
        else if (context.Request.HttpMethod == "GET" && path == "/queue/status")
        {
            string job;
            lock (Gate) job = lastJob;
            Write(context, 200, "{\"busy\": " + (Volatile.Read(ref running) > 0 ? "true" : "false") + (job == null ? "" : ", \"lastJob\": " + job) + "}");
        }
        else Write(context, 404, "{\"error\": \"not found\"}");
    }

    private static void Write(HttpListenerContext context, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }
}
