/*
 * Wraps Win32 display and process calls with small helpers. Display modes are read through
 * EnumDisplaySettings and serialized as JSON, and values are rescaled or formatted without regard
 * to culture. CreateProcess is declared with class-based structures. Those classes and DevMode are
 * marshalled field by field in declaration order, so their fields must keep their order and types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace AC.Launcher
{
    internal static class ACUtility
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

        /// <summary>
        /// The display modes of the primary display, in the shape of GetVideoModeList: a list of
        /// [index from 1, width, height, refresh rate], each mode once.
        /// </summary>
        public static string GetAvailableResolutionsJSON()
        {
            var modes = new List<int[]>();
            // dmSize must be set before the first call so the API knows the structure's size; the
            // one instance is reused for every mode.
            var mode = new DevMode { dmSize = (short)Marshal.SizeOf(typeof(DevMode)) };
            // Mode numbers start at 0, and the call returns false past the last mode, which ends
            // the loop.
            for (var i = 0; EnumDisplaySettings(null, i, ref mode); i++)
            {
                // Modes that differ only in bit depth collapse into one: 1920x1080 at 60 Hz in
                // both 16 and 32 bits is listed once.
                if (!modes.Any(m => m[0] == mode.dmPelsWidth && m[1] == mode.dmPelsHeight && m[2] == mode.dmDisplayFrequency))
                    modes.Add(new[] { mode.dmPelsWidth, mode.dmPelsHeight, mode.dmDisplayFrequency });
            }
            // Numbering happens after duplicates are dropped, so it runs 1, 2, 3 without gaps,
            // giving entries such as ["1","1920","1080","60"].
            var list = modes.Select((m, i) => new[] { (i + 1).ToString(), m[0].ToString(), m[1].ToString(), m[2].ToString() }).ToList();
            return new JavaScriptSerializer().Serialize(list);
        }

        /// <summary>Maps value from the range fromLow..fromHigh onto toLow..toHigh.</summary>
        public static double ReMapValue(double value, double fromLow, double fromHigh, double toLow, double toHigh)
        {
            // No clamping: 5 in 0..10 mapped onto 100..200 gives 150, and 15 gives 250. Equal
            // fromLow and fromHigh divide by zero, giving infinity or NaN.
            return (value - fromLow) / (fromHigh - fromLow) * (toHigh - toLow) + toLow;
        }

        /// <summary>
        /// Keeps a dot as the decimal separator, so 0.5 gives "0.5" even under a culture that
        /// writes "0,5".
        /// </summary>
        public static string ToDotString(this double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The structure parameters are classes, so each one passes as the pointer CreateProcessW
        /// expects, and null passes a null pointer. lpCommandLine is a StringBuilder because the
        /// call may write into that buffer.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CreateProcess(string lpApplicationName, StringBuilder lpCommandLine,
            SecurityAttributes lpProcessAttributes, SecurityAttributes lpThreadAttributes, bool bInheritHandles,
            int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, StartupInfo lpStartupInfo,
            ProcessInformation lpProcessInformation);
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class StartupInfo
    {
        /// <summary>
        /// STARTUPINFO must carry its own size in cb, taken here from this class's marshalled
        /// layout.
        /// </summary>
        public int cb = Marshal.SizeOf(typeof(StartupInfo));
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal class SecurityAttributes
    {
        public int nLength = Marshal.SizeOf(typeof(SecurityAttributes));
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }
}
