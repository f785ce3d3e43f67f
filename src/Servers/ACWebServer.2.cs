using System.Collections.Generic;
using System.Collections.Specialized;
using AC.Launcher;
using HttpServer;
using HttpServer.BodyDecoders;
using HttpServer.Headers;
using HttpServer.Logging;
using HttpServer.Modules;
using HttpServer.Resources;
using HttpServer.Routing;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace AC.Launcher.Servers {
	public class ACWebServer {
		private static Server _server = new Server();
		private static string _basepath = "";
		private static int _port;
		public ACWebServer(string basepath) {
			Start(basepath);
		}

		public int Port {
			get { return _port; }
		}

		public void Start(string basepath, int port = 8085) {
			_basepath = basepath;
			_port = port;
			var logFilter = new LogFilter();
			logFilter.AddStandardRules();
			var module = new FileModule();
			module.Resources.Add(new FileResources("/", basepath));
			_server.Add(module);
			_server.RequestReceived += OnRequest;
			_server.ErrorPageRequested += (sender, args) => {
				if (args.Request.Uri.ToString().Contains("listtracks")) {
				}
			};
			_server.Add(new MultiPartDecoder());
			_server.Add(HttpListener.Create(IPAddress.Any, port));
			_server.Add(new SimpleRouter("/", "/remote.html"));
			_server.Start(5);
		}

		public void Stop(bool removemodules = false) {
			_server.Stop(removemodules);
		}

		public void Restart() {
			this.Stop();
			_server = new Server();
			this.Start(_basepath);
		}

		public void Relocate(string basepath) {
			this.Stop(true);
			_server = new Server();
			this.Start(basepath);
		}

		private static void OnRequest(object sender, RequestEventArgs e) {
			if (e.Request.Uri.ToString().Contains("listtracks")) {
				e.IsHandled = true;
				Trace.WriteLine("Request for " + e.Request.Uri + " - " + e.Response.Status + " :: " +
				                e.Response.Reason);

				var requestHandler = new ACRequestHandler().Handlers;

				var requestdata = requestHandler["listtracks"]("", new NameValueCollection());

				e.Response.Connection.Type = ConnectionType.Close;
				var ms = new MemoryStream();
				requestdata.stream.CopyTo(ms);
				var bytes = ms.ToArray();
				e.Response.Status = HttpStatusCode.OK;
				e.Response.ContentType = new ContentTypeHeader("application/json");
				e.Response.Body.Write(bytes, 0, bytes.Length);
			}
		}
	}
}
