// Stand-in for the calibration program, alnotroCalibration.exe, a host program that is not rebuilt:
// it writes that a calibration ran to the user's logs/log.txt and exits.
internal static class Program
{
    private static int Main()
    {
        Host.Log("CALIBRATION");
        return 0;
    }
}
