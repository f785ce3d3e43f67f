/*
 * Internal enum naming four launcher variants, with Normal as value 0.
 */
namespace AC.Launcher
{
    internal enum LauncherVersion
    {
        Normal,
        TechPreview,
        Alnotro,
        Beta
    }
}
