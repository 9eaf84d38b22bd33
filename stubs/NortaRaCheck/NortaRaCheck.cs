// Stand-in for the NortaRa checker (NortaRaCheck.exe), the outside program LanmeLio downloads and starts.
// It takes --self-delete --run-id <rid>, listens on http://127.0.0.1:8777/, answers /hp-ready?rid=X with
// 200 {"hp_ready":true,"rid":"<rid>"} when X is its run id and 409 otherwise, sets the named event
// Local\NortaRaCheck.Ready.<rid>, logs to NortaRaCheck.log in its working folder, and exits on its own after
// a few seconds, deleting that folder when --self-delete was given.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

static class NortaRaCheck
{
    const int Port = 8777;
    const int LifetimeMs = 4000;

    static int Main(string[] args)
    {
        bool selfDelete = Array.IndexOf(args, "--self-delete") >= 0;
        int r = Array.IndexOf(args, "--run-id");
        string rid = r >= 0 && r + 1 < args.Length ? args[r + 1] : "-";
        string folder = Environment.CurrentDirectory;
        string log = Path.Combine(folder, "NortaRaCheck.log");
        File.AppendAllText(log, "started, run id " + rid + Environment.NewLine);

        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        try { listener.Start(); }
        catch (Exception ex)
        {
            File.AppendAllText(log, "could not listen on " + Port + ": " + ex.Message + Environment.NewLine);
            return 1;
        }
        try { new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\NortaRaCheck.Ready." + rid).Set(); }
        catch (Exception ex) { File.AppendAllText(log, "no readiness event: " + ex.Message + Environment.NewLine); }

        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                bool ours = ctx.Request.Url.AbsolutePath == "/hp-ready" && ctx.Request.QueryString["rid"] == rid;
                byte[] body = Encoding.UTF8.GetBytes(ours ? "{\"hp_ready\":true,\"rid\":\"" + rid + "\"}" : "{\"error\":\"run id mismatch\"}");
                ctx.Response.StatusCode = ours ? 200 : 409;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
                File.AppendAllText(log, "probe " + ctx.Request.Url.PathAndQuery + " -> " + ctx.Response.StatusCode + Environment.NewLine);
            }
        }) { IsBackground = true }.Start();

        Thread.Sleep(LifetimeMs);
        listener.Close();
        File.AppendAllText(log, "exiting" + Environment.NewLine);
        if (selfDelete)
        {
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Directory.Delete(folder, true); } catch { }
        }
        return 0;
    }
}
