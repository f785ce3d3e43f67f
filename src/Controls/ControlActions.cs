/*
 * Enumerates driving actions: steering and pedals, balance, gear and paddle shifts, glances and
 * starter, then an H-shifter toggle and its R and 1 to 7 positions.
 */
namespace AC.Launcher.Controls
{
    public enum ControlActions
    {
        Steer,
        Throttle,
        Brakes,
        Clutch,
        BalanceUp,
        BalanceDown,
        GearUp,
        GearDown,
        PaddleUp,
        PaddleDown,
        GlanceLeft,
        GlanceRight,
        Starter,

        ShifterActive,
        ShifterR,
        Shifter1,
        Shifter2,
        Shifter3,
        Shifter4,
        Shifter5,
        Shifter6,
        Shifter7
    }
}
