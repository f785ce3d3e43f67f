using System.Runtime.InteropServices;

namespace SHDocVw
{
	/// <summary>
	/// Values follow the COM enumeration, which starts at 1.
	/// </summary>
	[TypeIdentifier("eab22ac0-30c1-11cf-a7eb-0000c05bae0b", "SHDocVw.OLECMDID")]
	public enum OLECMDID
	{
		OLECMDID_OPEN = 1,
		OLECMDID_NEW,
		OLECMDID_SAVE,
		OLECMDID_SAVEAS,
		OLECMDID_SAVECOPYAS,
		OLECMDID_PRINT
	}
}
