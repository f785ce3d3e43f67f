using System;
using Microsoft.DirectX.DirectInput;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Key and Any overlap other members, so bit tests see more than one type.
    /// </summary>
    [Flags]
    public enum DeviceObjectType
    {
        None = 0,

        //
        // Summary:
        //     Axis type.
        Axis = 2,
        //
        // Summary:
        //     Button type.
        Button = 4,
        //
        // Summary:
        //     POV type.
        POV = 8,
        //
        // Summary:
        //     Key type.
        Key = 22,
        //
        // Summary:
        //     Any type.
        Any = 50,
        //
        // Summary:
        //     A button of an Xbox controller, read without a device object.
        XboxButton = 64,
    }
}
