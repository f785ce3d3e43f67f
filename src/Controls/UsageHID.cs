using Microsoft.DirectX.DirectInput;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Each value equals its HID usage number, so a cast to UsageNumber keeps the meaning.
    /// </summary>
    public enum UsageHID
    {
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.X
        x = 48,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Y
        y = 49,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Z
        z = 50,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Rudder
        rudder = 186,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Rx
        rx = 51,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Ry
        ry = 52,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Rz
        rz = 53,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Slider
        slider = 54,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Dial
        dial = 55,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Wheel
        wheel = 56,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Throttle
        throttle = 187,
        //
        // Summary:
        //     Microsoft.DirectX.DirectInput.UsageNumber.Hat
        pov = 57
    }
}
