/*
 * Hosts one DirectInput joystick as a panel of axis, button and hat child controls, and forwards
 * their value changes as one event stream tagged with this controller's Index. OnInitialized reads
 * the device's object lists and calls ShowObjects, which builds the child controls and the
 * DoiReport text. UpdateState is then fed new JoystickState snapshots and pushes each value into
 * the matching child. A child's ValueChanged comes back through item_ValueChanged, which marks the
 * controller initialized and raises ObjectChanged. The three DeviceObjectList fields are assigned
 * in OnInitialized and are reset after each pass, so UpdateState depends on OnInitialized having
 * run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using Microsoft.DirectX.DirectInput;

namespace AC.Launcher.Controls {
    /// <summary>
    /// Interaction logic for GameControllerControl.xaml
    /// </summary>
    public partial class GameControllerControl : UserControl {
        /// <summary>
        /// Axis child i is named BeldelixAxis[i], and UpdateState finds its value by that name.
        /// ShowObjects reads all eight entries, so the array needs at least eight.
        /// </summary>
        private readonly string[] BeldelixAxis = { "x", "y", "z", "rx", "ry", "rz", "slider0", "slider1" };

        private JoystickState _currentstate;

        private Device _device;

        private DeviceObjectList _deviceAxes;

        private DeviceObjectList _deviceButtons;

        private DeviceObjectList _devicePOV;

        /// <summary>
        /// Filled by ShowObjects with a tab-indented listing of each button and hat. The axes
        /// section holds only a fixed line, not per-axis data.
        /// </summary>
        public string DoiReport = "";
        private bool initialized;

        public List<GameControllerAxisControl> ListAxes = new List<GameControllerAxisControl>();

        public List<GameControllerButtonControl> ListButtons = new List<GameControllerButtonControl>();

        public List<GameControllerPOVControl> ListPOVs = new List<GameControllerPOVControl>();

        public delegate void ObjectEventHandler(object sender, ControllerEventArgs e);

        public GameControllerControl(Device device) {
            _device = device;
            _currentstate = device.CurrentJoystickState;
            InitializeComponent();

            // Runs after InitializeComponent because the setter touches the named XAML panels. It
            // leaves both panels disabled until a child first reports a change.
            ControllerInitialized = false;
        }

        /// <summary>
        /// Setting this also sets IsEnabled on ControlsPanel and InitOverlay to the same value, so
        /// the two panels always switch together.
        /// </summary>
        public bool ControllerInitialized {
            get { return initialized; }
            set {
                ControlsPanel.IsEnabled = value;
                InitOverlay.IsEnabled = value;
                initialized = value;
            }
        }

        public Device Device {
            get { return _device; }
            set { _device = value; }
        }

        /// <summary>
        /// used to track the instance of the controller and assign proper guids to event args
        /// </summary>
        public int Index { get; set; }

        public event ObjectEventHandler ObjectChanged;

        /// <summary>
        /// Builds a lowercase name-to-value map of the state, then drives the buttons by position,
        /// the axes by name and the hats by position. At the end it rewinds the object lists.
        /// </summary>
        public void UpdateState(JoystickState newstate) {
            // turn a joysticksate object into a useful dictionary
            IDictionary<string, int> dictionarynewstate =
                newstate.GetType()
                    .GetProperties()
                    .Where(p => p.CanRead && p.PropertyType == typeof(int))
                    .ToDictionary(p => p.Name.ToLower(), p => (int)p.GetValue(newstate, null));
            // Sliders and hats are arrays rather than int properties, so they are added under
            // fixed keys. Slider0 and slider1 match the last two BeldelixAxis names.
            dictionarynewstate.Add("slider0", newstate.GetSlider()[0]);
            dictionarynewstate.Add("slider1", newstate.GetSlider()[1]);
            dictionarynewstate.Add("pov1", newstate.GetPointOfView()[0]);
            dictionarynewstate.Add("pov2", newstate.GetPointOfView()[1]);
            dictionarynewstate.Add("pov3", newstate.GetPointOfView()[2]);
            dictionarynewstate.Add("pov4", newstate.GetPointOfView()[3]);

            // Child j of ButtonPanel gets element j of GetButtons(), which relies on ShowObjects
            // adding buttons in enumeration order.
            for (int j = 0; j < ButtonPanel.Children.Count; j++) {
                GameControllerButtonControl controlItem = (GameControllerButtonControl)ButtonPanel.Children[j];
                if (controlItem != null) {
                    controlItem.Press(newstate.GetButtons()[j]);
                }
            }

            for (int j = 0; j < AxisPanel.Children.Count; j++) {
                GameControllerAxisControl controlItem = (GameControllerAxisControl)AxisPanel.Children[j];
                if (controlItem != null) {
                    // A key is a property name in lowercase, so an axis child named "rx" matches
                    // the state's Rx property. A name with no matching key leaves that child
                    // unchanged.
                    foreach (KeyValuePair<string, int> v in dictionarynewstate) {
                        if (controlItem.Name == v.Key) {
                            controlItem.Move(v.Value);
                        }
                    }
                }
            }

            // Hat j of the state drives child j of POVPanel, in the order ShowObjects added them.
            for (int j = 0; j < POVPanel.Children.Count; j++) {
                GameControllerPOVControl controlItem = (GameControllerPOVControl)POVPanel.Children[j];
                if (controlItem != null) {
                    controlItem.Press(newstate.GetPointOfView()[j]);
                }
            }
            // Rewinds the enumerators so a later foreach over the object lists starts from the
            // first object again.
            ResetEnumerators();
        }

        /// <summary>
        /// Formats one device object as four tab-indented lines plus a blank line, with extra in
        /// brackets after the name. The Usage line prints both the number and its UsageHID enum
        /// name.
        /// </summary>
        private string GetDoiData(DeviceObjectInstance instance, int index, int kindex, string extra) {
            var sb = new StringBuilder();
            sb.AppendLine("\t\t" + index + "(" + kindex + ") \tName: " + instance.Name + " [ " + extra + " ]");
            sb.AppendLine("\t\t" + index + "\tOffset: " + (instance.Offset / 4));
            sb.AppendLine("\t\t" + index + "\tUsage: " + instance.Usage + " / " + (UsageHID)instance.Usage);
            sb.AppendLine("\t\t" + index + "\tUsagePage: " + instance.UsagePage);
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Same as the other overload, but without the bracketed extra text and without the Offset
        /// line.
        /// </summary>
        private string GetDoiData(DeviceObjectInstance instance, int index, int kindex) {
            var sb = new StringBuilder();
            sb.AppendLine("\t\t" + index + "(" + kindex + ") \tName: " + instance.Name);
            sb.AppendLine("\t\t" + index + "\tUsage: " + instance.Usage + " / " + (UsageHID)instance.Usage);
            sb.AppendLine("\t\t" + index + "\tUsagePage: " + instance.UsagePage);
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Each child's ValueChanged lands here. It stamps the event with this controller's Index,
        /// enables the panels on the first change from any child, and forwards the event.
        /// </summary>
        private void item_ValueChanged(object sender, ControllerEventArgs e) {
            e.DeviceIndex = Index;
            ControllerInitialized = true;
            OnObjectChanged(sender, e);
        }

        private void OnObjectChanged(object sender, ControllerEventArgs e) {
            // With no subscribers, ObjectChanged is null and the event is dropped.
            if (ObjectChanged != null) {
                ObjectChanged(sender, e);
            }
        }

        private void ResetEnumerators() {
            _deviceButtons.Reset();
            _deviceAxes.Reset();
            _devicePOV.Reset();
        }

        /// <summary>
        /// Creates the child controls, subscribes to each one's ValueChanged, and adds it to both
        /// its panel and its public list.
        /// </summary>
        private void ShowObjects() {
            string doireport = "\tAxes\n";
            int count = 0;

            // Axis controls are built only when the device reports more than one absolute axis,
            // and then exactly eight are always built, whatever the real count.
            if (_deviceAxes.Count > 1) {
                for (int i = 0; i < 8; i++) {
                    var item = new GameControllerAxisControl((i + 1).ToString()) {
                        ParentDevice = this,
                        ParentDeviceGuid = _device.DeviceInformation.InstanceGuid,
                        ParentDeviceName = _device.DeviceInformation.InstanceName,
                        ParentProductGuid = _device.DeviceInformation.ProductGuid,
                        Name = BeldelixAxis[i],
                        Index = i,
                        BeldelixAxisOrder = i,
                    };
                    item.ValueChanged += item_ValueChanged;
                    AxisPanel.Children.Add(item);
                    ListAxes.Add(item);
                }
                doireport += "\t mmm - we like axes; chop, chop\n";
            }

            doireport += "\n\tButtons\n";

            count = 0;
            // One button control per enumerated button, named button0, button1 and so on. Its
            // visible label is one-based, so count 0 is labelled "1".
            foreach (DeviceObjectInstance instance in _deviceButtons) {
                var buttonItem = new GameControllerButtonControl((count + 1).ToString()) {
                    ParentDevice = this,
                    ParentDeviceGuid = _device.DeviceInformation.InstanceGuid,
                    ParentDeviceName = _device.DeviceInformation.InstanceName,
                    ParentProductGuid = _device.DeviceInformation.ProductGuid,
                    Width = 32,
                    Height = 32,
                    Name = "button" + count,
                    Index = count,
                };
                ButtonPanel.Children.Add(buttonItem);
                ListButtons.Add(buttonItem);
                buttonItem.ValueChanged += item_ValueChanged;
                doireport += GetDoiData(instance, count, 0);
                count++;
            }

            doireport += "\n\tPOVs\n";

            count = 0;
            // One hat control per enumerated point-of-view object, named pov0, pov1 and so on, in
            // the order UpdateState uses.
            foreach (DeviceObjectInstance instance in _devicePOV) {
                var povitem = new GameControllerPOVControl((count + 1).ToString()) {
                    ParentDevice = this,
                    ParentDeviceGuid = _device.DeviceInformation.InstanceGuid,
                    ParentDeviceName = _device.DeviceInformation.InstanceName,
                    ParentProductGuid = _device.DeviceInformation.ProductGuid,
                    Name = "pov" + count,
                    Index = count,
                };
                POVPanel.Children.Add(povitem);
                ListPOVs.Add(povitem);
                povitem.ValueChanged += item_ValueChanged;
                doireport += GetDoiData(instance, count, 0);
                count++;
            }
            doireport += "\n";
            DoiReport = doireport;
            // Rewinds the lists that the foreach loops above used up.
            ResetEnumerators();
        }

        /// <summary>
        /// Fetches the button, hat and absolute-axis lists from the device before ShowObjects,
        /// which reads all three.
        /// </summary>
        protected override void OnInitialized(EventArgs e) {
            lbl_DeviceName.Content = _device.DeviceInformation.InstanceName;
            _currentstate = _device.CurrentJoystickState;

            _deviceButtons = _device.GetObjects(DeviceObjectTypeFlags.Button);
            _devicePOV = _device.GetObjects(DeviceObjectTypeFlags.PointOfView);
            _deviceAxes = _device.GetObjects(DeviceObjectTypeFlags.AbsoluteAxis);

            ShowObjects();

            base.OnInitialized(e);
        }

        /// <summary>
        /// Returns the same name-to-value map that UpdateState builds inline.
        /// </summary>
        private IDictionary<string, int> StateDictionary(JoystickState newstate) {
            // turn a joysticksate object into a useful dictionary
            IDictionary<string, int> dictionarydevicestate =
                newstate.GetType()
                    .GetProperties()
                    .Where(p => p.CanRead && p.PropertyType == typeof(int))
                    .ToDictionary(p => p.Name.ToLower(), p => (int)p.GetValue(newstate, null));
            dictionarydevicestate.Add("slider0", newstate.GetSlider()[0]);
            dictionarydevicestate.Add("slider1", newstate.GetSlider()[1]);
            dictionarydevicestate.Add("pov1", newstate.GetPointOfView()[0]);
            dictionarydevicestate.Add("pov2", newstate.GetPointOfView()[1]);
            dictionarydevicestate.Add("pov3", newstate.GetPointOfView()[2]);
            dictionarydevicestate.Add("pov4", newstate.GetPointOfView()[3]);

            return dictionarydevicestate;
        }
    }
}
