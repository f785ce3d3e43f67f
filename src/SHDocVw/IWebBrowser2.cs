/*
 * Embeds the COM browser interface as a dispatch-only type, so ExecWB is invoked through IDispatch
 * by ID 502 and hides the inherited declaration.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SHDocVw
{
	[ComImport, Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E"), DefaultMember("Name"), TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IWebBrowser2 : IWebBrowserApp, IWebBrowser
	{
		[DispId(502)]
		new void ExecWB([In] OLECMDID cmdID, [In] OLECMDEXECOPT cmdexecopt, [Optional, MarshalAs(UnmanagedType.Struct), In] ref object pvaIn, [Optional, MarshalAs(UnmanagedType.Struct), In, Out] ref object pvaOut);
	}
}
