using System;
using System.Collections.Specialized;

namespace AC.Launcher
{
	public class ACSchemeHandlerEventArgs : EventArgs
	{
		private ACRequestData data;

		private string functionName;

		private NameValueCollection parameters;

		private string path;

		public ACRequestData Data
		{
			get
			{
				return this.data;
			}
			set
			{
				this.data = value;
			}
		}

		public string FunctionName
		{
			get
			{
				return this.functionName;
			}
			set
			{
				this.functionName = value;
			}
		}

		/// <summary>
		/// One key can hold several values; NameValueCollection.Get returns them comma-joined.
		/// </summary>
		public NameValueCollection Parameters
		{
			get
			{
				return this.parameters;
			}
			set
			{
				this.parameters = value;
			}
		}

		public string Path
		{
			get
			{
				return this.path;
			}
			set
			{
				this.path = value;
			}
		}

		/// <summary>
		/// Sets nothing, so every property stays null until assigned; handlers should check before
		/// use.
		/// </summary>
		public ACSchemeHandlerEventArgs()
		{
		}
	}
}
