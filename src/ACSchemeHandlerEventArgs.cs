/*
 * Event arguments holding request data, a function name, named parameters and a path, all
 * settable.
 */
using System;
using System.Collections.Specialized;

namespace AC.Launcher
{
	public class ACSchemeHandlerEventArgs : EventArgs
	{
		public ACRequestData Data { get; set; }

		public string FunctionName { get; set; }

		/// <summary>
		/// Null until assigned, because the constructor sets nothing; a key may hold several
		/// values.
		/// </summary>
		public NameValueCollection Parameters { get; set; }

		public string Path { get; set; }

		public ACSchemeHandlerEventArgs()
		{
		}
	}
}
