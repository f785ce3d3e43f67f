using System;
using System.IO;
using System.Web;
using Xilium.CefGlue;
using System.Threading;

namespace AC.Launcher
{
    public class ACSchemeHandler : CefResourceHandler
    {
        /// <summary>
        /// Response state is written by DoProcess, read by GetResponseHeaders and ReadResponse, and
        /// reset by Close.
        /// </summary>
        private string _mimeType;
        private long responseLength;
        private int status;
        private string statusText;
        private System.IO.Stream stream;

        public event SchemeEventHandler SchemeEvent;

        /// <summary>
        /// Cancel also runs from Dispose, so a second call finds the stream already null and only
        /// clears the fields again.
        /// </summary>
        protected override void Cancel()
        {
            Close();
        }

        /// <summary>
        /// Cookies are allowed in both directions for every request, with no check.
        /// </summary>
        protected override bool CanGetCookie(CefCookie cookie)
        {
            return true;
        }

        protected override bool CanSetCookie(CefCookie cookie)
        {
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Cancel();

            base.Dispose(disposing);
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string redirectUrl)
        {
            // DoProcess always leaves the length at -1, which CEF treats as unknown, so it keeps
            // calling ReadResponse until that returns false.
            responseLength = this.responseLength;
            redirectUrl = "";

            // The status is 200 even when DoProcess produced an error message in place of a
            // function result.
            response.Status = status;
            response.StatusText = statusText;
            response.MimeType = _mimeType;
        }

        protected virtual void OnSchemeHandled(ACSchemeHandlerEventArgs e)
        {
            if (SchemeEvent != null)
                SchemeEvent(this, e);
        }

        protected bool DoProcess(CefRequest request, CefCallback callback)
        {
            Uri uri = new Uri(request.Url);
            var functionname = uri.Host;
            var path = uri.AbsolutePath;

            var paramscol = HttpUtility.ParseQueryString(uri.Query);

            if (request.Method == "POST")
            {
                var postdata = request.PostData;
                if (postdata != null)
                {
                    var elements = postdata.GetElements();

                    foreach (var postelement in elements)
                    {
                        // Each POST element is decoded with the platform default encoding and
                        // parsed as a form body. NameValueCollection.Add appends values, so a key
                        // in both query and body reads back comma-joined.
                        var data = System.Text.Encoding.Default.GetString(postelement.GetBytes());

                        paramscol.Add(HttpUtility.ParseQueryString(data));
                    }
                }
            }

            var requestData = new ACRequestData(false);
            var functions = new ACRequestHandler().Handlers;
            if (functions.ContainsKey(functionname))
            {
                try
                {
                    // Exceptions from the function become message responses, so the caller still
                    // gets a normal 200 body. Any ArgumentOutOfRangeException receives the
                    // setsetting usage text.
                    requestData = functions[functionname](path, paramscol);
                }
                catch (ArgumentOutOfRangeException)
                {
                    requestData = ACRequestHandler.Message("A name/value pair is required: ac://setsetting/<inifile>?[<section>/]<name>=<value>", true);
                }
                catch (FileNotFoundException fn)
                {
                    requestData = ACRequestHandler.Message("No such file: " + fn.FileName);
                }
                catch (Exception ex)
                {
                    requestData = ACRequestHandler.Message("ERROR\n" + ex.Message);
                }
            }

            responseLength = -1;

            status = 200;
            statusText = "OK";
            _mimeType = requestData.MimeType;

            stream = requestData.stream;
            // Continue is called before SchemeEvent is raised, so CEF may begin reading headers
            // while listeners run.
            callback.Continue();

            OnSchemeHandled(new ACSchemeHandlerEventArgs { Data = requestData, FunctionName = functionname, Path = path, Parameters = paramscol });

            // ReturnValue decides whether CEF treats the request as handled when DoProcess runs
            // inline.
            return requestData.ReturnValue;
        }

        protected override bool ProcessRequest(CefRequest request, CefCallback callback)
        {
            Uri uri = new Uri(request.Url);
            var paramscol = HttpUtility.ParseQueryString(uri.Query);

            // With async=true the handler returns true at once. The worker thread's call to
            // callback.Continue then tells CEF the response is ready.
            if (paramscol["async"] == "true")
            {
                new Thread(() => DoProcess(request, callback)).Start();
                return true;
            }

            return DoProcess(request, callback);
        }

        protected override bool ReadResponse(System.IO.Stream response, int bytesToRead, out int bytesRead, CefCallback callback)
        {
            // Copies up to bytesToRead bytes per call. For example, a 5000-byte stream read with
            // 4096 gives 4096, then 904, then 0, which closes the stream and returns false.
            var buffer = new byte[bytesToRead];
            var read = stream.Read(buffer, 0, buffer.Length);

            if (read > 0)
            {
                response.Write(buffer, 0, read);
                bytesRead = read;
                return true;
            }

            // close it upon end of stream
            Close();

            bytesRead = 0;
            return false;
        }

        /// <summary>
        /// Safe to call repeatedly. It nulls the stream after disposing it, so later calls skip the
        /// dispose.
        /// </summary>
        private void Close()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }

            responseLength = 0;
            status = 0;
            statusText = null;
            _mimeType = null;
        }

        private static string GetMimeTypeFromUriSuffix(string value)
        {
            if (value.EndsWith(".html"))
                return "text/html";
            else if (value.EndsWith(".js"))
                return "application/javascript";
            else if (value.EndsWith(".png"))
                return "image/png";
            else if (value.EndsWith(".jpg") || value.EndsWith(".jpeg"))
                return "image/jpeg";
            else if (value.EndsWith(".gif"))
                return "image/gif";
            else if (value.EndsWith(".json"))
                return "application/json";
            else if (value.EndsWith(".css"))
                return "text/css";
            else if (value.EndsWith(".txt"))
                return "text/plain";
            else
                return "binary/octet-stream";
        }

    }
}
