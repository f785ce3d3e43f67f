/*
 * Picks how a busy indicator is shown: none, dots, or bar.
 */
namespace AC.Launcher.Controls
{
    public enum ActivityIndicatorType
    {
        None,
        Dot,
        Bar
    }
}
