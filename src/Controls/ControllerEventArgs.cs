/*
 * Event data describing one controller object change: which device and object, its type and name,
 * its old and new values, and when it happened.
 */
using System;

namespace AC.Launcher.Controls
{
    public class ControllerEventArgs : EventArgs
    {
        public bool Initialized { get; set; }
        public int DeviceIndex { get; set; }
        public int DeviceObjectIndex { get; set; }
        public DeviceObjectType ObjectType { get; set; }
        public string ObjectName { get; set; }
        public int NewValue { get; set; }
        public int OldValue { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
