/*
 * Holds a request result (a flag, a MIME type and a body stream), built from an existing stream,
 * from UTF-8 text, or from the flag alone.
 */
using System.Text;
using System.IO;

namespace AC.Launcher{
    public class ACRequestData {
        public string MimeType;
        public bool ReturnValue;
		
		/// <summary>
		/// Starts as an empty MemoryStream, so the flag-only constructor leaves an empty body
		/// rather than null, though MimeType stays null.
		/// </summary>
		public Stream stream = new MemoryStream();
		
		public ACRequestData(bool returnValue, string mimeType, Stream stream) {
            ReturnValue = returnValue;
            MimeType = mimeType;			
			this.stream = stream;
        }

		public ACRequestData(bool returnValue, string mimeType, string data) {
            ReturnValue = returnValue;
            MimeType = mimeType;			
			stream = new MemoryStream(Encoding.UTF8.GetBytes(data));
        }
		
        public ACRequestData(bool returnValue) {
            ReturnValue = returnValue;
        }
    }

}
