// Shared by the server stand-ins (LicenseServer, UpdateServer): a local HttpListener loop that hands each
// request and its body to the stand-in's answer and writes back the status code and JSON it returns.
using System;
using System.IO;
using System.Net;
using System.Text;

internal static class JsonListener
{
    internal static void Serve(int port, string banner, Func<HttpListenerRequest, string, (int Code, string Json)> answer)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine(banner);

        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch { break; }

            try { Reply(ctx, answer); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        }
    }

    private static void Reply(HttpListenerContext ctx, Func<HttpListenerRequest, string, (int Code, string Json)> answer)
    {
        var req = ctx.Request;
        string body = string.Empty;
        if (req.HasEntityBody)
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                body = reader.ReadToEnd();

        var (code, json) = answer(req, body);

        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
