/*
 * Gives axis names the HID usage numbers of the DirectInput UsageNumber values named in each
 * summary. Most lie between 48 and 57, while rudder (186) and throttle (187) sit apart, so the
 * values are not contiguous and do not follow declaration order.
 */
namespace AC.Launcher.Controls
{
    /// <summary>
    /// No member is 0, so default(UsageHID) or an unset field holds a value with no name.
    /// </summary>
    public enum UsageHID
    {
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.X</summary>
        x = 48,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Y</summary>
        y = 49,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Z</summary>
        z = 50,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Rudder</summary>
        rudder = 186,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Rx</summary>
        rx = 51,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Ry</summary>
        ry = 52,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Rz</summary>
        rz = 53,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Slider</summary>
        slider = 54,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Dial</summary>
        dial = 55,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Wheel</summary>
        wheel = 56,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Throttle</summary>
        throttle = 187,
        /// <summary>Microsoft.DirectX.DirectInput.UsageNumber.Hat</summary>
        pov = 57
    }
}
