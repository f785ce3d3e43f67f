/*
 * Finds the process that started the current one. The struct's six fields follow
 * PROCESS_BASIC_INFORMATION, which NtQueryInformationProcess fills, and
 * InheritedFromUniqueProcessId holds the parent's id.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AC.Launcher.Utility
{
    /// <summary>
    /// The process that started this one, read from the process's basic information (ntdll).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ParentProcessUtilities
    {
        internal IntPtr ExitStatus;
        internal IntPtr PebBaseAddress;
        internal IntPtr AffinityMask;
        internal IntPtr BasePriority;
        internal IntPtr UniqueProcessId;
        internal IntPtr InheritedFromUniqueProcessId;

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

        public static Process GetParentProcess()
        {
            var info = new ParentProcessUtilities();
            int length;
            // Class 0 is ProcessBasicInformation. The length passed is this struct's marshalled
            // size, so the fields must stay pointer-sized and in this order.
            var status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out length);
            if (status != 0) throw new Win32Exception(status);
            // GetProcessById throws ArgumentException when no process with that id is running, for
            // instance when the parent has already exited.
            return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
        }
    }
}
