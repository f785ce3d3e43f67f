using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// The browser object behind the Internet Explorer control; ExecWB comes from IWebBrowser2.
	/// </summary>
	[ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), TypeIdentifier]
	public interface InternetExplorer : IWebBrowser2
	{
	}
}
