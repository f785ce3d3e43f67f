// Stand-in for Managed DirectX DirectInput, the game-controller device API, with only the members the
// controller setup calls. No device is attached here: GetDevices lists none, and opening a device
// throws UnpluggedException.
using System;
using System.Collections;

namespace Microsoft.DirectX
{
    public class DirectXException : Exception
    {
        public DirectXException(string message) : base(message) { }

        public string ErrorString => Message;
    }
}

namespace Microsoft.DirectX.DirectInput
{
    public class InputException : DirectXException
    {
        public InputException(string message) : base(message) { }
    }

    public class OtherApplicationHasPriorityException : DirectXException
    {
        public OtherApplicationHasPriorityException() : base("Another application has priority.") { }
    }

    public class UnpluggedException : DirectXException
    {
        public UnpluggedException() : base("The device is not attached.") { }
    }

    public class InputLostException : DirectXException
    {
        public InputLostException() : base("Input was lost.") { }
    }

    public enum DeviceClass { All, Device, Pointer, Keyboard, GameControl }

    public enum EnumDevicesFlags { AllDevices, AttachedOnly }

    public enum DeviceType { Device = 17, Mouse, Keyboard, Joystick, Gamepad, Driving, Flight, FirstPerson }

    public enum DeviceDataFormat { Keyboard, Mouse, Joystick }

    public enum ForceFeedbackCommand { Reset = 1, StopAll = 2, Pause = 4, Continue = 8, SetActuatorsOn = 16, SetActuatorsOff = 32 }

    [Flags]
    public enum CooperativeLevelFlags { Exclusive = 1, NonExclusive = 2, Foreground = 4, Background = 8 }

    [Flags]
    public enum DeviceObjectTypeFlags { All = 0, RelativeAxis = 1, AbsoluteAxis = 2, Axis = 3, PushButton = 4, ToggleButton = 8, Button = 12, PointOfView = 16 }

    public struct DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public Guid ProductGuid { get; set; }
        public string InstanceName { get; set; }
        public DeviceType DeviceType { get; set; }
    }

    public struct DeviceObjectInstance
    {
        public string Name { get; set; }
        public int Offset { get; set; }
        public int Usage { get; set; }
        public int UsagePage { get; set; }
    }

    public struct DeviceCaps
    {
        public int FFDriverVersion { get; set; }
    }

    public class DeviceProperties
    {
        public bool AxisModeAbsolute { get; set; }
    }

    public struct JoystickState
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Rx { get; set; }
        public int Ry { get; set; }
        public int Rz { get; set; }

        /// <summary>
        /// These return fixed idle values here: sliders at 0, all four point-of-view hats centred
        /// (-1), and no button pressed. DirectInput reports what the device last polled.
        /// </summary>
        public int[] GetSlider() => new int[2];
        public int[] GetPointOfView() => new[] { -1, -1, -1, -1 };
        public byte[] GetButtons() => new byte[128];
    }

    /// <summary>The attached devices, walked with MoveNext and Current.</summary>
    public class DeviceList : IEnumerator
    {
        private readonly DeviceInstance[] _items;
        private int _index = -1;

        internal DeviceList(DeviceInstance[] items)
        {
            _items = items;
        }

        public int Count => _items.Length;
        public object Current => _items[_index];
        public bool MoveNext() => ++_index < _items.Length;
        public void Reset() { _index = -1; }
    }

    public class DeviceObjectList : IEnumerable
    {
        private readonly DeviceObjectInstance[] _items;

        internal DeviceObjectList(DeviceObjectInstance[] items)
        {
            _items = items;
        }

        public int Count => _items.Length;
        public void Reset() { }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public static class Manager
    {
        /// <summary>
        /// deviceClass and flags are ignored here, whereas DirectInput filters the devices by them.
        /// </summary>
        public static DeviceList GetDevices(DeviceClass deviceClass, EnumDevicesFlags flags)
        {
            return new DeviceList(new DeviceInstance[0]);
        }
    }

    public class Device : IDisposable
    {
        /// <summary>No device is attached to the stand-in, so none can be opened.</summary>
        public Device(Guid instanceGuid)
        {
            throw new UnpluggedException();
        }

        public DeviceInstance DeviceInformation { get; private set; }
        public DeviceCaps Caps { get; private set; }
        public DeviceProperties Properties { get; } = new DeviceProperties();
        public JoystickState CurrentJoystickState { get; private set; }

        /// <summary>
        /// These members do nothing here, whereas DirectInput sets up, acquires and polls the
        /// device. None of them can be reached, since the constructor throws.
        /// </summary>
        public void SetDataFormat(DeviceDataFormat format) { }
        public void SetCooperativeLevel(IntPtr window, CooperativeLevelFlags flags) { }
        public void Acquire() { }
        public void Unacquire() { }
        public void Poll() { }
        public void SendForceFeedbackCommand(ForceFeedbackCommand command) { }
        public DeviceObjectList GetObjects(DeviceObjectTypeFlags flags) => new DeviceObjectList(new DeviceObjectInstance[0]);
        public void Dispose() { }
    }
}
