// Stand-in for the simulator, acs.exe, a host program that is not rebuilt. "-video_modes" prints the
// display modes it offers, "-request" this machine's request code; with no argument it reads the
// user's cfg/race.ini, writes the race it would start to the user's logs/log.txt, and exits.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class Program
{
    private static readonly int[][] Modes = { new[] { 1280, 720, 60 }, new[] { 1920, 1080, 60 }, new[] { 2560, 1440, 60 } };

    private static int Main(string[] args)
    {
        if (args.Contains("-video_modes"))
        {
            for (var i = 0; i < Modes.Length; i++)
                Console.WriteLine(i + "," + string.Join(",", Modes[i]));
            return 0;
        }
        if (args.Contains("-request"))
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount));
                Console.WriteLine(BitConverter.ToString(hash, 0, 10).Replace("-", ""));
            }
            return 0;
        }
        Host.Log("RACE TRACK=" + Host.ReadIni("race.ini", "RACE", "TRACK") + " MODEL=" + Host.ReadIni("race.ini", "RACE", "MODEL")
            + " SKIN=" + Host.ReadIni("race.ini", "CAR_0", "SKIN"));
        return 0;
    }
}
