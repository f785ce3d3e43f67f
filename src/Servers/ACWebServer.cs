/*
 * Runs a local HTTP server that serves files under a base folder and answers three named requests
 * with data generated by ACRequestHandler. All state sits in static fields, so every instance
 * shares one Server, base path and port. Both constructors call Start. Start registers the file
 * module, the OnRequest hook, an error-page hook, a multipart decoder, a listener on all
 * interfaces and a router from "/" to /remote.html, then starts the server. If the port is taken,
 * it retries on the next one. Restart and Relocate stop the server, replace it and call Start
 * again.
 */
using HttpServer;
using HttpServer.BodyDecoders;
using HttpServer.Headers;
using HttpServer.Logging;
using HttpServer.Modules;
using HttpServer.Resources;
using HttpServer.Routing;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace AC.Launcher.Servers
{
    public class ACWebServer
    {
        /// <summary>
        /// Static, so creating a second ACWebServer reuses and restarts this same Server rather
        /// than running two.
        /// </summary>
        static Server _server = new Server();
        static string _basepath = "";
        /// <summary>
        /// Becomes true after the first Start. Later Starts then stop and replace the Server, so
        /// modules and handlers are added to a fresh instance.
        /// </summary>
        static bool _restart = false;
        /// <summary>
        /// Holds the port actually bound, since a failed start moves to the next port.
        /// </summary>
        static int _port;

        public ACWebServer(string basepath)
        {
            Start(basepath);
        }

        public ACWebServer(string basepath, int port)
        {
            Start(basepath, port);
        }

        public int Port
        {
            get
            {
                return _port;
            }
        }

        /// <summary>
        /// Port defaults to 8085 when the caller omits it.
        /// </summary>
        public void Start(string basepath, int port = 8085)
        {
            if (_restart)
            {
                _server.Stop(true);
                _server = new Server();
            }

            _basepath = basepath;
            _port = port;

            var log = new LogFilter();
            log.AddStandardRules();

            // serve the files below basepath from the root url.
            var fileModule = new FileModule();
            fileModule.Resources.Add(new FileResources("/", basepath));
            _server.Add(fileModule);
            _server.RequestReceived += OnRequest;

            //Serve up something special for 404... (and make it seem like we haven't lost anything)
            _server.ErrorPageRequested += (sender, args) =>
            {
                // The whole URI is searched, so these names match anywhere in it, including the
                // query.
                var request = args.Request.Uri.ToString();
                if (request.Contains("listtracks") || request.Contains("listcars") || request.Contains("getscripts"))
                {
                    args.Response.Status = HttpStatusCode.OK;
                    args.Response.Reason = "Found";
                    args.IsHandled = true;
                }
            };

            // configure body decoders, to handle incoming request body
            _server.Add(new MultiPartDecoder());

            // add a HTTP listener, to get requests on the given port
            _server.Add(HttpServer.HttpListener.Create(IPAddress.Any, port));

            // configure a router, mapping the root url to '/remote.html'.
            _server.Add(new SimpleRouter("/", "/remote.html"));

            // starting the server
            try
            {
                System.Diagnostics.Trace.WriteLine("Starting webserver on port " + _port);
                _server.Start(5);
            }
            catch (SocketException s)
            {
                System.Diagnostics.Trace.WriteLine("Could not start webserver on port " + _port + " :: " + s.Message);
                _server.Stop(true);
                _server = new Server();
                // Recursion walks upward until a port binds, for example from 8085 busy to 8086.
                // The inner call records the final port in _port.
                Start(basepath,port + 1);
            }
            _restart = true;
        }

        /// <summary>
        /// removemodules is passed straight to Server.Stop.
        /// </summary>
        public void Stop(bool removemodules = false)
        {
            _server.Stop(removemodules);
        }

        public void Restart()
        {
            // Keeps the modules on the old Server, but a new Server is built anyway and Start
            // registers everything on it again.
            Stop();

            _server = new Server();
            Start(_basepath, _port);

        }

        /// <summary>
        /// Serves a different folder on the same port by rebuilding the server around the new base
        /// path.
        /// </summary>
        public void Relocate(string basepath)
        {
            Stop(true);

            _server = new Server();
            Start(basepath, _port);
        }

        /// <summary>
        /// Matches by substring on the full URI. Each matching branch calls its function with an
        /// empty path and empty parameters, buffers the result and writes it as a 200 body, marking
        /// the request handled.
        /// </summary>
        static void OnRequest(object sender, RequestEventArgs e)
        {
            if (e.Request.Uri.ToString().Contains("getscripts")) 
            {
                e.IsHandled = true;
                System.Diagnostics.Trace.WriteLine("Request for " + e.Request.Uri + " - " + e.Response.Status + " :: " + e.Response.Reason);
                var functions = new ACRequestHandler().Handlers;

                var data = functions["initjslibs"]("", new NameValueCollection());

                e.Response.Connection.Type = ConnectionType.Close; // Can't work out how to disable the 'Connection: keep-alive' header, so we'll force it to close...

                // The function's stream is copied into memory to get a byte array for Body.Write.
                var stream = new MemoryStream();
                data.stream.CopyTo(stream);
                var bytes = stream.ToArray();
            
                e.Response.Status = HttpStatusCode.OK;
                e.Response.ContentType = new ContentTypeHeader("application/javascript");
                e.Response.Body.Write(bytes, 0, bytes.Length);
            }

            if (e.Request.Uri.ToString().Contains("listtracks"))
            {
                e.IsHandled = true;
                System.Diagnostics.Trace.WriteLine("Request for " + e.Request.Uri + " - " + e.Response.Status + " :: " + e.Response.Reason);
                var functions = new ACRequestHandler().Handlers;

                // Returns the track list, sent as JSON.
                var data = functions["listtracks"]("", new NameValueCollection());

                e.Response.Connection.Type = ConnectionType.Close; // Can't work out how to disable the 'Connection: keep-alive' header, so we'll force it to close...

                var stream = new MemoryStream();
                data.stream.CopyTo(stream);
                var bytes = stream.ToArray();

                e.Response.Status = HttpStatusCode.OK;
                e.Response.ContentType = new ContentTypeHeader("application/json");
                e.Response.Body.Write(bytes, 0, bytes.Length);
            }

            if (e.Request.Uri.ToString().Contains("listcars")) 
            {
                e.IsHandled = true;
                System.Diagnostics.Trace.WriteLine("Request for " + e.Request.Uri + " - " + e.Response.Status + " :: " + e.Response.Reason);
                var functions = new ACRequestHandler().Handlers;

                // Returns the car list, sent as JSON.
                var data = functions["listcars"]("", new NameValueCollection());

                e.Response.Connection.Type = ConnectionType.Close; // Can't work out how to disable the 'Connection: keep-alive' header, so we'll force it to close...

                var stream = new MemoryStream();
                data.stream.CopyTo(stream);
                var bytes = stream.ToArray();

                e.Response.Status = HttpStatusCode.OK;
                e.Response.ContentType = new ContentTypeHeader("application/json");
                e.Response.Body.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
