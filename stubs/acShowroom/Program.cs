// Stand-in for the showroom, acShowroom.exe, a host program that is not rebuilt: it reads the user's
// cfg/showroom_start.ini, writes the car and skin it would show to the user's logs/log.txt, and exits.
internal static class Program
{
    private static int Main()
    {
        Host.Log("SHOWROOM CAR=" + Host.ReadIni("showroom_start.ini", "SHOWROOM", "CAR")
            + " SKIN=" + Host.ReadIni("showroom_start.ini", "SHOWROOM", "SKIN"));
        return 0;
    }
}
