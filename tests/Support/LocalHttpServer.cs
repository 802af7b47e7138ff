using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace zalleria.Tests.Support
{
    /// <summary>
    /// An HTTP server on a free loopback port that records each request and answers with a fixed
    /// status. It also serves as a proxy: a proxied request arrives with the absolute URL.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <param name="port">0 for a free port</param>
        public LocalHttpServer(HttpStatusCode status = HttpStatusCode.OK, string body = "", int port = 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://*:{Port}/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
            Status = status;
            Body = body;
        }

        public int Port { get; }

        public string Url => $"http://127.0.0.1:{Port}/";

        public HttpStatusCode Status { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Served instead of Body when set.
        /// </summary>
        public byte[] BodyBytes { get; set; }

        public ConcurrentQueue<Received> Requests { get; } = new ConcurrentQueue<Received>();

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(result);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }

            using (var reader = new StreamReader(context.Request.InputStream))
            {
                Requests.Enqueue(new Received { Url = context.Request.RawUrl, Headers = context.Request.Headers, Body = reader.ReadToEnd() });
            }

            var bytes = BodyBytes ?? System.Text.Encoding.UTF8.GetBytes(Body);
            context.Response.StatusCode = (int)Status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public class Received
        {
            public string Url;
            public System.Collections.Specialized.NameValueCollection Headers;
            public string Body;
        }
    }
}
