using System;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Key and Any overlap other members, so bit tests see more than one type.
    /// </summary>
    [Flags]
    public enum DeviceObjectType
    {
        None = 0,

        /// <summary>Axis type.</summary>
        Axis = 2,
        /// <summary>Button type.</summary>
        Button = 4,
        /// <summary>POV type.</summary>
        POV = 8,
        /// <summary>Key type.</summary>
        Key = 22,
        /// <summary>Any type.</summary>
        Any = 50,
        /// <summary>A button of an Xbox controller, read without a device object.</summary>
        XboxButton = 64,
    }
}
