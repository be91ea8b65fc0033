// Stand-in for the uHttpSharp web server library (not served by NuGet here): a small HTTPS server with
// only the members that JalraRix and its handlers use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace uhttpsharp
{
    public interface IHttpRequestHandler
    {
        Task Handle(IHttpContext context, Func<Task> next);
    }

    public interface IHttpContext
    {
        HttpRequest Request { get; }
        HttpResponse Response { get; set; }
        EndPoint RemoteEndPoint { get; }
    }

    public enum HttpMethods { Get, Head, Post, Put, Delete, Options }

    /// <summary>
    /// This stub has only 200 and 404, whereas uHttpSharp's HttpResponseCode lists many more status
    /// codes.
    /// </summary>
    public enum HttpResponseCode { Ok = 200, NotFound = 404 }

    public static class TaskFactoryExtensions
    {
        public static Task GetCompleted(this TaskFactory factory)
        {
            return Task.FromResult(0);
        }
    }

    public class HttpHeaders
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal void Add(string name, string value)
        {
            values[name] = value;
        }

        public bool TryGetByName(string name, out string value)
        {
            return values.TryGetValue(name, out value);
        }
    }

    public class HttpPost
    {
        // The form fields of a body "name=value&name=value", values as sent (not decoded).
        public IList<KeyValuePair<string, string>> Parsed { get; }

        internal HttpPost(string body)
        {
            Parsed = body.Split('&').Where(pair => pair.Length > 0).Select(pair => pair.Split(new[] { '=' }, 2))
                .Select(pair => new KeyValuePair<string, string>(pair[0], pair.Length > 1 ? pair[1] : "")).ToList();
        }
    }

    public class HttpRequest
    {
        public HttpMethods Method { get; internal set; }
        public string Uri { get; internal set; }
        public HttpHeaders Headers { get; } = new HttpHeaders();
        public HttpPost Post { get; internal set; }
    }

    public class HttpResponse
    {
        public HttpResponseCode Code { get; }
        public string Content { get; }
        public bool KeepAlive { get; }

        public HttpResponse(HttpResponseCode code, string content, bool keepAlive)
        {
            Code = code;
            Content = content;
            KeepAlive = keepAlive;
        }
    }

    class HttpContext : IHttpContext
    {
        public HttpRequest Request { get; set; }
        public HttpResponse Response { get; set; }
        public EndPoint RemoteEndPoint { get; set; }
    }

    // Sends a request to the handler registered for its path's first segment, others to the next handler.
    public class HttpRouter : IHttpRequestHandler
    {
        readonly Dictionary<string, IHttpRequestHandler> routes = new Dictionary<string, IHttpRequestHandler>(StringComparer.OrdinalIgnoreCase);

        public HttpRouter With(string segment, IHttpRequestHandler handler)
        {
            routes.Add(segment, handler);
            return this;
        }

        public Task Handle(IHttpContext context, Func<Task> next)
        {
            IHttpRequestHandler handler;
            string segment = context.Request.Uri.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            return routes.TryGetValue(segment, out handler) ? handler.Handle(context, next) : next();
        }
    }

    public sealed class HttpServer
    {
        readonly TcpListener listener;
        readonly X509Certificate2 certificate;
        readonly List<IHttpRequestHandler> handlers = new List<IHttpRequestHandler>();

        public HttpServer(IPAddress address, int port, X509Certificate2 certificate)
        {
            listener = new TcpListener(address, port);
            this.certificate = certificate;
        }

        // Handlers run in the order they are added; each may pass the request on through next.
        public void Use(IHttpRequestHandler handler)
        {
            handlers.Add(handler);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        Task Run(IHttpContext context, int index)
        {
            return index < handlers.Count ? handlers[index].Handle(context, () => Run(context, index + 1)) : Task.Factory.GetCompleted();
        }

        async Task Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    await ssl.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
                    // Latin-1 keeps one char per byte, so that Content-Length counts chars here.
                    var latin1 = Encoding.GetEncoding("ISO-8859-1");
                    var reader = new StreamReader(ssl, latin1);
                    string line;
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                    {
                        string[] requestLine = line.Split(' ');
                        var request = new HttpRequest { Method = (HttpMethods)Enum.Parse(typeof(HttpMethods), requestLine[0], true), Uri = requestLine[1] };
                        while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                        {
                            int colon = line.IndexOf(':');
                            request.Headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                        }
                        string length;
                        var body = new char[request.Headers.TryGetByName("Content-Length", out length) ? int.Parse(length) : 0];
                        if (body.Length > 0)
                        {
                            await reader.ReadBlockAsync(body, 0, body.Length);
                        }
                        request.Post = new HttpPost(Encoding.UTF8.GetString(latin1.GetBytes(body)));

                        var context = new HttpContext { Request = request, RemoteEndPoint = client.Client.RemoteEndPoint };
                        await Run(context, 0);
                        byte[] content = Encoding.UTF8.GetBytes(context.Response.Content);
                        byte[] head = latin1.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {2}\r\nConnection: {3}\r\n\r\n",
                            (int)context.Response.Code, context.Response.Code, content.Length, context.Response.KeepAlive ? "keep-alive" : "close"));
                        await ssl.WriteAsync(head, 0, head.Length);
                        await ssl.WriteAsync(content, 0, content.Length);
                        if (!context.Response.KeepAlive)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A client that goes away or sends what this server can't read just loses its connection.
            }
        }
    }
}
