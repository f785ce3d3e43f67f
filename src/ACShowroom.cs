using System.Diagnostics;

namespace AC.Launcher
{
    /// <summary>The showroom process the launcher started last, closed with the launcher.</summary>
    internal static class ACShowroom
    {
        public static Process ShowroomProcess;
    }
}
