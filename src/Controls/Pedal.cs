/*
 * Names the throttle, brake and clutch pedals, plus an All member.
 */
namespace AC.Launcher.Controls
{
    public enum Pedal
    {
        Throttle,
        Brake,
        Clutch,
        All
    }
}
