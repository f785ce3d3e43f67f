using System;
using System.IO;
using System.Text;
using System.Web;
using Alchemy.Handlers;
using Xilium.CefGlue;

namespace AC.Launcher {
	public class ACSchemeHandler : CefResourceHandler {
		private string _mimeType;
		private long responseLength;
		private int status;
		private string statusText;

		private Stream stream;
		public event SchemeEventHandler SchemeEvent;

		protected override void Cancel() {
			Close();
		}

		protected override bool CanGetCookie(CefCookie cookie) {
			return true;
		}

		protected override bool CanSetCookie(CefCookie cookie) {
			return true;
		}

		protected override void Dispose(bool disposing) {
			if (disposing)
				Cancel();
			base.Dispose(disposing);
		}

		protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl) {
			responseLength = this.responseLength;
			redirectUrl = "";
			response.Status = status;
			response.StatusText = statusText;
			response.MimeType = _mimeType;
		}

		protected virtual void OnSchemeHandled(ACSchemeHandlerEventArgs e) {
			if (SchemeEvent != null)
				SchemeEvent(this, e);
		}

		protected override bool ProcessRequest(CefRequest request, CefCallback callback) {
			var uri = new Uri(request.Url);
			var host = uri.Host;
			var absolutepath = uri.AbsolutePath;
			var parameters = HttpUtility.ParseQueryString(uri.Query);
			if (request.Method == "POST") {
				if (request.PostData != null) {
					var postdata = request.PostData.GetElements();
					foreach (var element in postdata) {
						var bytes = element.GetBytes();
						var postString = HttpUtility.UrlDecode(Encoding.Default.GetString(bytes));
						parameters.Add(HttpUtility.ParseQueryString(postString));
					}
				}
			}

			var data = new ACRequestData(false);
			var requestHandler = new ACRequestHandler().Handlers;
			if (requestHandler.ContainsKey(host)) {
				try {
					data = requestHandler[host](absolutepath, parameters);
				} catch (ArgumentOutOfRangeException) {
					data = ACRequestHandler.Message(
						@"A name/value pair is required: ac://setsetting/<inifile>?[<section>/]<name>=<value>", true);
				} catch (FileNotFoundException fnfe) {
					data = ACRequestHandler.Message("No such file: " + fnfe.FileName);
				} catch (Exception ex) {
					data = ACRequestHandler.Message(ex.Message);
				}
			}

			responseLength = -1;
			status = 200;
			statusText = "OK";
			_mimeType = data.MimeType;
			stream = data.stream;

			callback.Continue();

			OnSchemeHandled(new ACSchemeHandlerEventArgs {Data = data, FunctionName = host, Path = absolutepath, Parameters = parameters});

			return data.ReturnValue;
		}

		protected override bool ReadResponse(Stream response, int bytesToRead, out int bytesRead, CefCallback callback) {
			var buffer = new byte[bytesToRead];
			var bytesReadCount = stream.Read(buffer, 0, buffer.Length);
			if (bytesReadCount > 0) {
				response.Write(buffer, 0, bytesReadCount);
				bytesRead = bytesReadCount;
				return true;
			}
			Close();
			bytesRead = 0;
			return false;
		}

		private void Close() {
			if (stream != null) {
				stream.Dispose();
				stream = null;
			}
			responseLength = 0;
			status = 0;
			statusText = null;
			_mimeType = null;
		}

		private static string GetMimeTypeFromUriSuffix(string value) {
			if (value.EndsWith(".html"))
				return "text/html";
			if (value.EndsWith(".js"))
				return "application/javascript";
			if (value.EndsWith(".png"))
				return "image/png";
			if (value.EndsWith(".jpg") || value.EndsWith(".jpeg"))
				return "image/jpeg";
			if (value.EndsWith(".gif"))
				return "image/gif";
			if (value.EndsWith(".json"))
				return "application/json";
			if (value.EndsWith(".css"))
				return "text/css";
			if (value.EndsWith(".txt"))
				return "text/plain";
			return "binary/octet-stream";
		}
	}
}
