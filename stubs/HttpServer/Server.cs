// Stand-in for the HttpServer library, with only what the launcher's ACWebServer calls: an HTTP/1.1
// server over TCP sockets that routes, raises RequestReceived, serves files through FileModule and
// raises ErrorPageRequested for what nothing served. Every response closes its connection. The
// address to listen on can be set with the environment variable LISTEN_ADDRESS (tests set 127.0.0.1).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpServer.Headers;
using HttpServer.Modules;
using HttpServer.Routing;

namespace HttpServer
{
    public class HttpListener
    {
        internal TcpListener Listener;

        public static HttpListener Create(IPAddress address, int port)
        {
            var setting = Environment.GetEnvironmentVariable("LISTEN_ADDRESS");
            return new HttpListener { Listener = new TcpListener(string.IsNullOrEmpty(setting) ? address : IPAddress.Parse(setting), port) };
        }
    }

    public class Request
    {
        public Uri Uri { get; internal set; }
        public string Method { get; internal set; }
    }

    public class Response
    {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public string Reason { get; set; }
        public ContentTypeHeader ContentType { get; set; }
        /// <summary>
        /// Type is never read: every response goes out with Connection: close, even when KeepAlive
        /// is set.
        /// </summary>
        public ConnectionHeader Connection { get; } = new ConnectionHeader();
        public Stream Body { get; } = new MemoryStream();
    }

    public class RequestEventArgs : EventArgs
    {
        public Request Request { get; internal set; }
        public Response Response { get; internal set; }
        public bool IsHandled { get; set; }
    }

    public class Server
    {
        private readonly List<FileModule> _modules = new List<FileModule>();
        private readonly List<SimpleRouter> _routers = new List<SimpleRouter>();
        private readonly List<HttpListener> _listeners = new List<HttpListener>();

        public event EventHandler<RequestEventArgs> RequestReceived;
        public event EventHandler<RequestEventArgs> ErrorPageRequested;

        public void Add(FileModule module) { _modules.Add(module); }
        public void Add(SimpleRouter router) { _routers.Add(router); }
        public void Add(HttpListener listener) { _listeners.Add(listener); }
        /// <summary>
        /// The decoder is dropped, so request bodies are never decoded; the library's server uses
        /// added decoders to parse form bodies.
        /// </summary>
        public void Add(BodyDecoders.MultiPartDecoder decoder) { }

        /// <summary>Listens on every listener added; a port in use throws SocketException.</summary>
        public void Start(int backlog)
        {
            foreach (var l in _listeners)
            {
                l.Listener.Start(backlog);
                var listener = l.Listener;
                new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            }
        }

        public void Stop(bool removeModules)
        {
            foreach (var l in _listeners) l.Listener.Stop();
            if (removeModules) _modules.Clear();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var requestLine = (reader.ReadLine() ?? "").Split(' ');
                    string host = "localhost", line;
                    // Header lines are read only to find Host, and a request body is never read.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                        if (line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) host = line.Substring(5).Trim();
                    if (requestLine.Length < 2) return;
                    var uri = new Uri("http://" + host + requestLine[1]);
                    var route = _routers.FirstOrDefault(r => r.From == uri.AbsolutePath);
                    if (route != null) uri = new Uri(uri, route.To + uri.Query);
                    var args = new RequestEventArgs { Request = new Request { Uri = uri, Method = requestLine[0] }, Response = new Response() };
                    RequestReceived?.Invoke(this, args);
                    if (!args.IsHandled) args.IsHandled = _modules.Any(m => m.Process(args));
                    if (!args.IsHandled)
                    {
                        args.Response.Status = HttpStatusCode.NotFound;
                        ErrorPageRequested?.Invoke(this, args);
                    }
                    if (!args.IsHandled) args.Response.Body.Write(Encoding.ASCII.GetBytes("Not Found"), 0, 9);
                    Write(stream, args.Response);
                }
                catch (IOException) { }
            }
        }

        private static void Write(Stream stream, Response response)
        {
            var body = ((MemoryStream)response.Body).ToArray();
            var head = "HTTP/1.1 " + (int)response.Status + " " + (response.Reason ?? response.Status.ToString()) + "\r\n"
                + "Content-Type: " + (response.ContentType != null ? response.ContentType.Value : "text/html") + "\r\n"
                + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}

namespace HttpServer.Headers
{
    public enum ConnectionType { Close, KeepAlive }

    public class ConnectionHeader
    {
        public ConnectionType Type { get; set; }
    }

    public class ContentTypeHeader
    {
        public ContentTypeHeader(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}

namespace HttpServer.Resources
{
    /// <summary>The files below a folder, served under a URL prefix.</summary>
    public class FileResources
    {
        public FileResources(string urlPrefix, string folder)
        {
            UrlPrefix = urlPrefix;
            Folder = Path.GetFullPath(folder);
        }

        public string UrlPrefix { get; private set; }
        public string Folder { get; private set; }
    }
}

namespace HttpServer.Modules
{
    public class FileModule
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" }, { ".txt", "text/plain" }
        };

        public List<Resources.FileResources> Resources { get; } = new List<Resources.FileResources>();

        /// <summary>Serves the file the URL names below one of the folders; false when there is none.</summary>
        internal bool Process(RequestEventArgs args)
        {
            var path = Uri.UnescapeDataString(args.Request.Uri.AbsolutePath);
            foreach (var r in Resources.Where(r => path.StartsWith(r.UrlPrefix)))
            {
                var file = Path.GetFullPath(Path.Combine(r.Folder, path.Substring(r.UrlPrefix.Length)));
                if (!file.StartsWith(r.Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) || !File.Exists(file)) continue;
                string type;
                args.Response.ContentType = new Headers.ContentTypeHeader(Types.TryGetValue(Path.GetExtension(file), out type) ? type : "application/octet-stream");
                var bytes = File.ReadAllBytes(file);
                args.Response.Body.Write(bytes, 0, bytes.Length);
                return true;
            }
            return false;
        }
    }
}

namespace HttpServer.Routing
{
    /// <summary>Serves the URL path "to" when "from" is asked for.</summary>
    public class SimpleRouter
    {
        public SimpleRouter(string from, string to)
        {
            From = from;
            To = to;
        }

        internal string From, To;
    }
}

namespace HttpServer.BodyDecoders
{
    /// <summary>The launcher's requests carry no body to decode: nothing to do here.</summary>
    public class MultiPartDecoder { }
}

namespace HttpServer.Logging
{
    public class LogFilter
    {
        /// <summary>
        /// Adds no rules, because this server does no logging.
        /// </summary>
        public void AddStandardRules() { }
    }
}
