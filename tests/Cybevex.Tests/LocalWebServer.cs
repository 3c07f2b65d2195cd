using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Cybevex.Tests
{
    /// <summary>
    /// Serves the files of a folder over HTTP on 127.0.0.1; 404 for anything else.
    /// </summary>
    public sealed class LocalWebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LocalWebServer(string folder)
        {
            Port = new Random().Next(20000, 40000);
            Url = "http://127.0.0.1:" + Port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                    var file = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    if (File.Exists(file))
                    {
                        var body = File.ReadAllBytes(file);
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public int Port { get; private set; }
        public string Url { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
