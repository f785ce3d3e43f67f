/*
 * Declares the COM IWebBrowserApp interface, derived from IWebBrowser, by its GUID for type
 * equivalence, with no members.
 */
using System.Runtime.InteropServices;

namespace SHDocVw
{
	[ComImport, Guid("0002DF05-0000-0000-C000-000000000046"), TypeIdentifier]
	public interface IWebBrowserApp : IWebBrowser
	{
	}
}
