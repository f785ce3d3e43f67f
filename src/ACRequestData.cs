using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace AC.Launcher{
    public class ACRequestData {
        public string MimeType;
        public bool ReturnValue;
		
		public Stream stream = new System.IO.MemoryStream();
		
		public ACRequestData(bool _returnValue, string _mimeType, Stream _Stream) {
            ReturnValue = _returnValue;
            MimeType = _mimeType;			
			stream = _Stream;
        }

		public ACRequestData(bool _returnValue, string _mimeType, string _data) {
            ReturnValue = _returnValue;
            MimeType = _mimeType;			
			// Encoding.UTF8.GetBytes throws on null text; an empty string gives an empty stream
			// positioned at 0.
			stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(_data));
        }
		
        /// <summary>
        /// MimeType stays null here and the body is the empty stream set by the field initializer.
        /// </summary>
        public ACRequestData(bool _returnValue) {
            ReturnValue = _returnValue;
        }
    }

}
