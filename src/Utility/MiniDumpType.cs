/*
 * Holds the Windows MINIDUMP_TYPE bit flags used by MiniDumpWriteDump as Int32 constants rather
 * than an enum. Each is a single bit, so they combine with |: MiniDumpWithDataSegs |
 * MiniDumpWithHandleData gives 0x5.
 */
using System;

namespace AC.Launcher.Utility
{
    public static class MiniDumpType
    {
        #region Dump constant

        /// <summary>
        /// Being 0, MiniDumpNormal adds nothing when OR-ed and alone requests only the basic dump.
        /// </summary>
        public const Int32 MiniDumpNormal = 0x00000000;
        public const Int32 MiniDumpWithDataSegs = 0x00000001;
        public const Int32 MiniDumpWithFullMemory = 0x00000002;
        public const Int32 MiniDumpWithHandleData = 0x00000004;
        public const Int32 MiniDumpFilterMemory = 0x00000008;
        public const Int32 MiniDumpScanMemory = 0x00000010;
        public const Int32 MiniDumpWithUnloadedModules = 0x00000020;
        public const Int32 MiniDumpWithIndirectlyReferencedMemory = 0x00000040;
        public const Int32 MiniDumpFilterModulePaths = 0x00000080;
        public const Int32 MiniDumpWithProcessThreadData = 0x00000100;
        public const Int32 MiniDumpWithPrivateReadWriteMemory = 0x00000200;
        public const Int32 MiniDumpWithoutOptionalData = 0x00000400;
        public const Int32 MiniDumpWithFullMemoryInfo = 0x00000800;
        public const Int32 MiniDumpWithThreadInfo = 0x00001000;
        public const Int32 MiniDumpWithCodeSegs = 0x00002000;

        #endregion
    }
}
