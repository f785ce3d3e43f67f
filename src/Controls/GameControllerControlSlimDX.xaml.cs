/*
 * Shows one game controller's axes, buttons and hats as child controls and mirrors its state into
 * them. A joystick is read in the constructor, and OnInitialized (run during InitializeComponent)
 * lists its objects and has ShowObjects build one control per button and hat plus eight axis
 * controls. A gamepad gets only one "LT" axis from ShowXbox. Each joystick child's ValueChanged
 * goes through item_ValueChanged, which adds Index and raises ObjectChanged. UpdateState then
 * feeds each new JoystickState to the controls by position.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections;
using SlimDX;
using SlimDX.DirectInput;
using System.Globalization;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for GameControllerControl.xaml
    /// </summary>
    public partial class GameControllerControl : UserControl
    {
        private JoystickState _currentstate;
        private GamepadState _gamepadstate;
        private Joystick _device;
        /// <summary>
        /// Filled from the device in OnInitialized; they stay null on the gamepad path.
        /// </summary>
        private IList<DeviceObjectInstance> _deviceAxes;
        private IList<DeviceObjectInstance> _deviceButtons;
        private IList<DeviceObjectInstance> _devicePOV;

        /// <summary>
        /// Text built by ShowObjects that lists each axis, button and hat with its index, name and
        /// usage; it stays "" for a gamepad.
        /// </summary>
        public string DoiReport = "";
        /// <summary>
        /// These lists are filled in the order of the device's objects, and UpdateState matches
        /// their entries to the state's arrays by position.
        /// </summary>
        public List<GameControllerAxisControl> ListAxes = new List<GameControllerAxisControl>();
        public List<GameControllerButtonControl> ListButtons = new List<GameControllerButtonControl>();
        public List<GameControllerPOVControl> ListPOVs = new List<GameControllerPOVControl>();

        private bool initialized = false;

        /// <summary>
        /// Names given to the eight axis controls, in the same order UpdateState feeds them: X, Y,
        /// Z, the three rotations, then two sliders.
        /// </summary>
        private readonly string[] BeldelixAxis = { "x", "y", "z", "rotationx", "rotationy", "rotationz", "slider0", "slider1" };

        /// <summary>
        /// Stores the gamepad state before InitializeComponent, so OnInitialized takes the ShowXbox
        /// path; there is no device then.
        /// </summary>
        public GameControllerControl(GamepadState gpad)
        {
            _gamepadstate = gpad;
            InitializeComponent();
        }

        public GameControllerControl(Joystick device)
        {
            // Set before InitializeComponent because OnInitialized runs inside it and needs the
            // device to list its objects.
            _device = device;
            _currentstate = device.GetCurrentState();
            InitializeComponent();

            // The XAML panels exist only after InitializeComponent; they stay disabled until the
            // first ValueChanged from any child.
            ControllerInitialized = false;
        }

        public bool ControllerInitialized
        {
            get { return initialized; }
            // Enables or disables both ControlsPanel and InitOverlay together with the flag;
            // item_ValueChanged is what sets it to true.
            set
            {
                ControlsPanel.IsEnabled = value;
                InitOverlay.IsEnabled = value;
                initialized = value;
            }
        }

        public Joystick Device
        {
            get { return _device; }
            set { _device = value; }
        }

        private int _index;

        public int Index
        {
            get { return _index; }
            set { _index = value; }
        }

        public delegate void ObjectEventHandler(object sender, ControllerEventArgs e);

        public event ObjectEventHandler ObjectChanged;

        /// <summary>
        /// Button j gets 0x80 when pressed and 0 when not; the eight axis controls get fixed state
        /// fields; each hat gets its raw value. Only IndexOutOfRangeException is caught, which the
        /// state's arrays throw when shorter than the control lists; the controls after that point
        /// keep their old values.
        /// </summary>
        public void UpdateState(JoystickState newstate)
        {
            try
            {
                for (int j = 0; j < ListButtons.Count; j++)
                {
                    GameControllerButtonControl gcb = ListButtons[j];
                    if (gcb != null)
                        gcb.Press(newstate.GetButtons()[j] ? 0x80 : 0);
                }

                if (ListAxes.Count > 0)
                {
                    ListAxes[0].Move(newstate.X);
                    ListAxes[1].Move(newstate.Y);
                    ListAxes[2].Move(newstate.Z);
                    ListAxes[3].Move(newstate.RotationX);
                    ListAxes[4].Move(newstate.RotationY);
                    ListAxes[5].Move(newstate.RotationZ);
                    ListAxes[6].Move(newstate.GetSliders()[0]);
                    ListAxes[7].Move(newstate.GetSliders()[1]);
                }

                // The count comes from POVPanel's children, which ShowObjects fills in step with
                // ListPOVs.
                for (int i = 0; i < POVPanel.Children.Count; i++)
                {
                    GameControllerPOVControl gpc = ListPOVs[i];
                    if (gpc != null)
                        gpc.Press(newstate.GetPointOfViewControllers()[i]);
                }
            }
            catch (IndexOutOfRangeException)
            { }
        }

        protected override void OnInitialized(EventArgs e)
        {
            if (_device != null)
            {
                lbl_DeviceName.Content = _device.Information.InstanceName;
                _currentstate = _device.GetCurrentState();
                _deviceButtons = _device.GetObjects(ObjectDeviceType.Button);
                _devicePOV = _device.GetObjects(ObjectDeviceType.PointOfViewController);
                _deviceAxes = _device.GetObjects(ObjectDeviceType.Axis);
            }
            // A gamepad state chooses ShowXbox; otherwise ShowObjects needs the lists read above
            // from the device.
            if (_gamepadstate == null)
                ShowObjects();
            else
                ShowXbox();

            base.OnInitialized(e);
        }

        /// <summary>
        /// Four lines per object; the extra text is appended after the name in brackets, and
        /// ShowObjects passes the axis name there. The usage is shown both as a number and cast to
        /// UsageHID.
        /// </summary>
        private string GetDoiData(DeviceObjectInstance instance, int index, int kindex, string extra)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\t\t" + index + "(" + kindex + ") \tName: " + instance.Name + " [ " + extra + " ]");
            sb.AppendLine("\t\t" + index + "\tOffset: " + instance.Offset / 4);
            sb.AppendLine("\t\t" + index + "\tUsage: " + instance.Usage + " / " + (UsageHID)instance.Usage);
            sb.AppendLine("\t\t" + index + "\tUsagePage: " + instance.UsagePage);
            sb.AppendLine();
            return sb.ToString();
        }

        private string GetDoiData(DeviceObjectInstance instance, int index, int kindex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("\t\t" + index + "(" + kindex + ") \tName: " + instance.Name);
            sb.AppendLine("\t\t" + index + "\tUsage: " + instance.Usage + " / " + (UsageHID)instance.Usage);
            sb.AppendLine("\t\t" + index + "\tUsagePage: " + instance.UsagePage);
            sb.AppendLine();
            return sb.ToString();
        }

        private void item_ValueChanged(object sender, ControllerEventArgs e)
        {
            // Stamps this controller's Index so a listener on several controllers knows which one
            // changed; the first change from any child also enables the panels.
            e.DeviceIndex = Index;
            ControllerInitialized = true;
            OnObjectChanged(sender, e);
        }

        private void OnObjectChanged(object sender, ControllerEventArgs e)
        {
            if (ObjectChanged != null)
                ObjectChanged(sender, e);
        }

        /// <summary>
        /// The single axis is not subscribed to, so the gamepad path never raises ObjectChanged or
        /// enables the panels through item_ValueChanged.
        /// </summary>
        private void ShowXbox()
        {
            GameControllerAxisControl axisLT = new GameControllerAxisControl("0") { Name = "LT" };
            ListAxes.Add(axisLT);
            AxisPanel.Children.Add(axisLT);
        }

        private void ShowObjects()
        {
            string log = "\tAxes available: " + _deviceAxes.Count;
            int j = 0;
            // Eight axis controls are built whenever the device has at least one axis, whatever
            // the count: a device with three axes still gets eight, and one with none gets none,
            // so UpdateState skips axes. The report below lists only the real axes.
            if (_deviceAxes.Count > 0)
            {
                for (int i = 0; i < 8; i++)
                {
                    GameControllerAxisControl item = new GameControllerAxisControl((i + 1).ToString())
                    {
                        ParentDevice = this,
                        ParentDeviceGuid = _device.Information.InstanceGuid,
                        ParentDeviceName = _device.Information.InstanceName,
                        ParentProductGuid = _device.Information.ProductGuid,
                        Name = BeldelixAxis[i],
                        Index = i,
                        BeldelixAxisOrder = i
                    };
                    item.ValueChanged += item_ValueChanged;

                    AxisPanel.Children.Add(item);
                    ListAxes.Add(item);
                }
            }

            foreach (DeviceObjectInstance doi in _deviceAxes)
            {
                log += GetDoiData(doi, j, 0, doi.Name);
                j++;
            }

            log += "\n\tButtons\n";
            j = 0;
            foreach (DeviceObjectInstance doi in _deviceButtons)
            {
                // The label is 1-based and formatted with en-US, while Name and Index are 0-based:
                // the first button shows "1" and has Index 0.
                GameControllerButtonControl btn = new GameControllerButtonControl((j + 1).ToString(CultureInfo.CreateSpecificCulture("en-US")))
                {
                    ParentDevice = this,
                    ParentDeviceGuid = _device.Information.InstanceGuid,
                    ParentDeviceName = _device.Information.InstanceName,
                    ParentProductGuid = _device.Information.ProductGuid,
                    Width = 32,
                    Height = 32,
                    Name = "button" + j,
                    Index = j
                };
                ButtonPanel.Children.Add(btn);
                ListButtons.Add(btn);
                btn.ValueChanged += item_ValueChanged;

                log += GetDoiData(doi, j, 0);
                j++;
            }

            log += "\n\tPOVs\n";
            j = 0;
            foreach (DeviceObjectInstance doi in _devicePOV)
            {
                // Hats follow the same pattern as buttons: a 1-based label, 0-based Name and
                // Index, and the same handler.
                GameControllerPOVControl pov = new GameControllerPOVControl((j + 1).ToString())
                {
                    ParentDevice = this,
                    ParentDeviceGuid = _device.Information.InstanceGuid,
                    ParentDeviceName = _device.Information.InstanceName,
                    ParentProductGuid = _device.Information.ProductGuid,
                    Name = "pov" + j,
                    Index = j
                };
                POVPanel.Children.Add(pov);
                ListPOVs.Add(pov);
                pov.ValueChanged += item_ValueChanged;
                log += GetDoiData(doi, j, 0);
                j++;
            }

            log += "\n";

            // Written only once all three lists are built, so it stays "" if building fails
            // partway.
            DoiReport = log;
        }
    }
}
