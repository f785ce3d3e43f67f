namespace AC.Launcher.Controls
{
    /// <summary>
    /// Names accelerator, brake and clutch pedals, with None first as value 0.
    /// </summary>
    public enum WizardPedal
    {
        None,
        Accelerator,
        Brake,
        Clutch,
    }
}
