using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DomainBasedEMailScraper.Tests
{
    /// <summary>
    /// Serves pages on 127.0.0.1 from an HttpListener that each test starts and stops. The handler
    /// answers each request on its own task.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestServer(Action<HttpListenerContext> handler)
        {
            // HttpListener cannot bind port 0, so a TcpListener on port 0 finds a free port and
            // releases it before the prefix is registered.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Authority = "127.0.0.1:" + port;
            _listener.Prefixes.Add("http://" + Authority + "/");
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        // Once Dispose closes the listener, the pending GetContextAsync throws,
                        // and returning ends the accept loop.
                        return;
                    }

                    // Not awaited, so a slow handler never holds up accepting the next request.
                    var unawaited = Task.Run(() =>
                    {
                        try
                        {
                            handler(context);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            });
        }

        /// <summary>
        /// "127.0.0.1:port", for targets written without a scheme.
        /// </summary>
        public string Authority { get; private set; }

        public string Url(string path)
        {
            return "http://" + Authority + path;
        }

        public static void Write(HttpListenerContext context, string body, string contentType = "text/html; charset=utf-8", Encoding encoding = null)
        {
            byte[] bytes = (encoding ?? Encoding.UTF8).GetBytes(body);
            context.Response.ContentType = contentType;
            // The length is set before the first write because headers are sent with the first
            // body bytes.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
