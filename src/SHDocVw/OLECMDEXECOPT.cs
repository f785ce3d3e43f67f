/*
 * Options for ExecWB on whether to prompt the user, numbered from 0 in COM order.
 */
using System.Runtime.InteropServices;

namespace SHDocVw
{
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.OLECMDEXECOPT")]
	public enum OLECMDEXECOPT
	{
		OLECMDEXECOPT_DODEFAULT,
		OLECMDEXECOPT_PROMPTUSER,
		OLECMDEXECOPT_DONTPROMPTUSER,
		OLECMDEXECOPT_SHOWHELP
	}
}
