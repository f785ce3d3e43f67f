/*
 * Lets the user bind DirectInput wheel, pedal, shifter and button inputs, and keyboard keys, to
 * entries of the shared controls.ini, and tune pedal ranges, force feedback and steering sliders.
 * A 40 Hz dispatcher timer polls each device in the device list and passes its state to the
 * GameControllerControl view with the same GUID. Those views raise ObjectChanged, which either
 * refreshes boxes already assigned, feeds the wizard, or completes an assignment started by
 * clicking a ControllerAssignmentBox. A mapping is written to controls.ini, keyed by the
 * controller's position (JOY), and to one ini per controller instance GUID, which is mirrored in
 * an in-memory cache. On Loaded the control reads known controllers, enumerates devices and
 * rebuilds boxes and sliders from controls.ini, with flags that stop handlers writing back while
 * values are applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AC.Launcher.Utility;
using Microsoft.DirectX.DirectInput;
using Action = System.Action;
using Key = System.Windows.Input.Key;
using OtherApplicationHasPriorityException = Microsoft.DirectX.DirectInput.OtherApplicationHasPriorityException;
using UserControl = System.Windows.Controls.UserControl;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for ControllerSetup.xaml
    /// </summary>
    public partial class ControllerSetup : UserControl
    {
        #region Field properties

        /// <summary>
        /// Shared by every instance; the static property callbacks write through it directly.
        /// </summary>
        private static readonly IniFile ControlsIni = new IniFile(AppFolder.UserConfigDir + "controls.ini");
        /// <summary>
        /// Folder holding one ini per controller, named by its instance GUID; the constructor
        /// creates it if missing.
        /// </summary>
        private readonly string _storefolder;

        public Dictionary<string, ControllerObjectControl> Assignments;
        /// <summary>
        /// Filled only by AssignmentBoxRegister; SetAssignmentBoxes, the key handler and
        /// RemoveDevice all walk this list.
        /// </summary>
        private readonly List<ControllerAssignmentBox> _assignmentBoxes;
        /// <summary>
        /// Views of connected devices; each Index is the device position that is written as JOY and
        /// as the n in CONn.
        /// </summary>
        private readonly List<GameControllerControl> _gameControllers;
        /// <summary>
        /// Devices opened by GetDevices; GetDevices rescans only when this count differs from the
        /// enumerated count.
        /// </summary>
        private readonly List<Device> _devices;
        /// <summary>
        /// Created by the first StartPolling call and reused after that.
        /// </summary>
        private DispatcherTimer _pollingtimer;
        private DeviceList _gameControllerList;
        /// <summary>
        /// Consecutive InputLostException count shared by all devices; any successful poll resets
        /// it.
        /// </summary>
        private int _retryticks;
        /// <summary>
        /// Polling ticks since the last rescan; when it reaches 40 that tick rescans devices
        /// instead of polling.
        /// </summary>
        private int _ticks;
        /// <summary>
        /// Raised on acquisition errors and reset on success; above 10, GetDevices traces a line
        /// and resets it.
        /// </summary>
        private int _deviceErrorCount;
        /// <summary>
        /// True while a clicked box waits for a controller object or a key.
        /// </summary>
        private bool _detectMode;
        private bool _manualMode;
        private bool _wizardMode;
        /// <summary>
        /// Set while ReadSettingsFromIniFile applies values, so slider handlers do not write them
        /// back.
        /// </summary>
        private bool readingsettings;
        /// <summary>
        /// Makes sure the slider handlers are attached only once, however often settings are
        /// reread.
        /// </summary>
        private bool slidersbound;
        /// <summary>
        /// INI key and section copied from the waiting box; the key may list '|'-separated
        /// alternatives, which ObjectChanged resolves.
        /// </summary>
        private string _expectedMappingKey = "";
        private string _expectedMappingSection = "";
        /// <summary>
        /// Static, so shared by all instances; while true, ShifterEnabledChanged,
        /// InvertedCheckboxChanged and CombinedThrottleChanged skip their INI writes.
        /// </summary>
        private static bool _loadingsavefile;
        /// <summary>
        /// Mask of object types the waiting box accepts; None when nothing is pending.
        /// </summary>
        private DeviceObjectType _expectedType = DeviceObjectType.None;
        /// <summary>
        /// Box waiting for input; DisableDetection sets it back to null.
        /// </summary>
        private ControllerAssignmentBox _expectingBox;

        #endregion

        #region Event Handling

        /// <summary>
        /// Raised by SetAssignmentBoxes with collected problems, only when that call is asked to
        /// display them.
        /// </summary>
        public event ControllerErrorEventHandler ControlsError;
        /// <summary>
        /// Raised by ControlsExitButtonClicked after the control hides itself.
        /// </summary>
        public EventHandler HasClosed;
        /// <summary>
        /// Owning window, whose handle SetCooperativeLevel needs; GetDevices does nothing until
        /// Loaded sets it.
        /// </summary>
        private Window _parentWindow;
        /// <summary>
        /// Cache of the per-controller ini files: instance GUID, then section, then key to value.
        /// GetKnownControllers fills it and SetMapping keeps it current.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, Dictionary<string, string>>> _knownControllers;

        #endregion

        #region Property Bindings
        /// <summary>
        /// Last-read pedal limits, shared by all instances; SetControlRange overwrites them by
        /// reference and SetAssignmentBoxes compares MAX with MIN to derive inversion.
        /// </summary>
        private static double MaxThrottle = 1, MinThrottle = -1;
        private static double MaxBrake = 1, MinBrake = -1;
        private static double MaxClutch = 1, MinClutch = -1;
        /// <summary>
        /// A change runs InvertFFChanged, which rewrites the sign of STEER FF_GAIN.
        /// </summary>
        public static readonly DependencyProperty InvertFFProperty =
            DependencyProperty.Register("InvertFF", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(InvertFFChanged));


        /// <summary>
        /// Invert force feedback
        /// </summary>
        public bool InvertFF
        {
            get { return (bool) GetValue(InvertFFProperty); }
            set { SetValue(InvertFFProperty, value); }
        }

        /// <summary>
        /// A change is written to SHIFTER ACTIVE by ShifterEnabledChanged unless a save file is
        /// loading.
        /// </summary>
        public static readonly DependencyProperty ShifterEnabledProperty =
            DependencyProperty.Register("ShifterEnabled", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(ShifterEnabledChanged));

        /// <summary>
        /// Latest value per device position (first index, below 64) and object index (second, below
        /// 8); the helpers below read and write it.
        /// </summary>
        private readonly int[,] _axis = new int[64, 8];
        /// <summary>
        /// Absolute axis change summed since axis detection began; AssignmentMouseDown replaces it
        /// with a fresh array, so each detection starts from zero.
        /// </summary>
        private int[,] _axisMovement = new int[64, 8];

        /// <summary>
        /// Enable H-shifter specific settings, like reverse and more gears than 6.
        /// </summary>
        public bool ShifterEnabled
        {
            get { return (bool) GetValue(ShifterEnabledProperty); }
            set { SetValue(ShifterEnabledProperty, value); }
        }

        /// <summary>
        /// Index into the slot for c's device position and object index; both must stay below 64
        /// and 8 or the array access throws.
        /// </summary>
        private void SetAxisValue(ControllerObjectControl c, int value)
        {
            _axis[c.ParentDeviceIndex, c.Index] = value;
        }

        private int AxisValue(ControllerObjectControl c)
        {
            return _axis[c.ParentDeviceIndex, c.Index];
        }

        private int AxisMovement(ControllerObjectControl c)
        {
            return _axisMovement[c.ParentDeviceIndex, c.Index];
        }

        /// <summary>
        /// Adds increment to the running total and returns the new sum, which ObjectChanged checks
        /// against its detection threshold.
        /// </summary>
        private int AxisMovement(ControllerObjectControl c, int increment)
        {
            _axisMovement[c.ParentDeviceIndex, c.Index] += increment;
            return _axisMovement[c.ParentDeviceIndex, c.Index];
        }

        private void SetAxisMovement(ControllerObjectControl c, int value)
        {
            _axisMovement[c.ParentDeviceIndex, c.Index] = value;
        }

        /// <summary>
        /// A change runs CombinedThrottleChanged, which rewrites the throttle and brake limits for
        /// a shared or a separate axis.
        /// </summary>
        public static readonly DependencyProperty CombinedThrottleProperty =
            DependencyProperty.Register("CombinedThrottle", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(CombinedThrottleChanged));

        /// <summary>
        /// Combine throttle and brake assignment to a single axis.
        /// </summary>
        public bool CombinedThrottle
        {
            get { return (bool) GetValue(CombinedThrottleProperty); }
            set { SetValue(CombinedThrottleProperty, value); }
        }

        /// <summary>
        /// Registered under the name "InvertedSteer"; InvertedCheckboxChanged strips "Inverted"
        /// from this name to get the section STEER.
        /// </summary>
        public static readonly DependencyProperty InvertedSteeringProperty =
            DependencyProperty.Register("InvertedSteer", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(InvertedCheckboxChanged));

        /// <summary>
        /// Invert steering axis.
        /// </summary>
        public bool InvertedSteer
        {
            get { return (bool) GetValue(InvertedSteeringProperty); }
            set { SetValue(InvertedSteeringProperty, value); }
        }

        /// <summary>
        /// Shares InvertedCheckboxChanged with the other inversion properties, which take their INI
        /// section from the property name.
        /// </summary>
        public static readonly DependencyProperty InvertedThrottleProperty =
            DependencyProperty.Register("InvertedThrottle", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(InvertedCheckboxChanged));

        /// <summary>
        /// Invert throttle axis.
        /// </summary>
        public bool InvertedThrottle
        {
            get { return (bool) GetValue(InvertedThrottleProperty); }
            set
            {
                SetValue(InvertedThrottleProperty, value);
                // Bindings call SetValue directly and skip this setter, so the property callback
                // refreshes the markers as well.
                AxisThrottle.UpdateActivityMarker();
            }
        }

        public static readonly DependencyProperty InvertedBrakesProperty =
            DependencyProperty.Register("InvertedBrakes", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(InvertedCheckboxChanged));

        /// <summary>
        /// Invert brake axis.
        /// </summary>
        public bool InvertedBrakes
        {
            get { return (bool) GetValue(InvertedBrakesProperty); }
            set
            {
                SetValue(InvertedBrakesProperty, value);
                AxisBrakes.UpdateActivityMarker();
            }
        }

        public static readonly DependencyProperty InvertedClutchProperty =
            DependencyProperty.Register("InvertedClutch", typeof (bool), typeof (ControllerSetup),
                new PropertyMetadata(InvertedCheckboxChanged));

        /// <summary>
        /// Invert clutch axis.
        /// </summary>
        public bool InvertedClutch
        {
            get { return (bool) GetValue(InvertedClutchProperty); }
            set
            {
                SetValue(InvertedClutchProperty, value);
                AxisClutch.UpdateActivityMarker();
            }
        }

        #endregion

        #region Static properties

        /// <summary>
        /// Strips any minus sign from the stored gain and adds one back when the new value is true,
        /// e.g. "0.8" becomes "-0.8" and "-0.8" becomes "0.8". It writes even while
        /// _loadingsavefile is set.
        /// </summary>
        private static void InvertFFChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var gain = ControlsIni.IniReadValue("STEER", "FF_GAIN");

            ControlsIni.IniWriteValue("STEER", "FF_GAIN",
                (bool) e.NewValue ? "-" + gain.Replace("-", "") : gain.Replace("-", ""));
        }

        private static void ShifterEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile) return;
            // ACTIVE holds "1" or "0".
            ControlsIni.IniWriteValue("SHIFTER", "ACTIVE", (bool) e.NewValue ? "1" : "0");
        }

        /// <summary>
        /// Handles all four inversion properties. The section is the property name without
        /// "Inverted", upper-cased, so InvertedBrakes maps to BRAKES and InvertedSteer to STEER.
        /// </summary>
        private static void InvertedCheckboxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile) return;
            var controllerSetup = (ControllerSetup) d;
            var section = e.Property.Name.Replace("Inverted", "").ToUpper();
            var newValue = (bool) e.NewValue;
            RangeSlider slider = null;

            switch (section)
            {
                // Steering keeps its inversion in SCALE as -1 or 1 and returns before any pedal
                // range logic.
                case "STEER":
                    ControlsIni.IniWriteValue("STEER", "SCALE", newValue ? "-1" : "1");
                    controllerSetup.AxisSteering.Inverted = newValue;
                    controllerSetup.AxisSteering.UpdateActivityMarker();
                    return;
                case "THROTTLE":
                    controllerSetup.AxisThrottle.Inverted = newValue;
                    slider = controllerSetup.LimitsThrottle;
                    break;
                case "BRAKES":
                    controllerSetup.AxisBrakes.Inverted = newValue;
                    slider = controllerSetup.LimitsBrakes;
                    break;
                case "CLUTCH":
                    controllerSetup.AxisClutch.Inverted = newValue;
                    slider = controllerSetup.LimitsClutch;
                    break;
            }

            // On a shared axis one of throttle and brakes stays inverted: turning one on turns the
            // other off, and turning both off inverts throttle again. Each such assignment runs
            // this callback again for the other property.
            if (controllerSetup.CombinedThrottle)
            {
                if (section == "THROTTLE" && controllerSetup.InvertedThrottle) controllerSetup.InvertedBrakes = false;
                if (section == "BRAKES" && controllerSetup.InvertedBrakes) controllerSetup.InvertedThrottle = false;
                if (!controllerSetup.InvertedBrakes && !controllerSetup.InvertedThrottle)
                    controllerSetup.InvertedThrottle = true;

                // Both pedals start at 0.0001, and their MAX signs follow their inversion, so the
                // two MAX values differ in sign.
                ControlsIni.IniWriteValue("THROTTLE", "MIN", "0.0001");
                ControlsIni.IniWriteValue("BRAKES", "MIN", "0.0001");

                ControlsIni.IniWriteValue("THROTTLE", "MAX", controllerSetup.InvertedThrottle ? "-1" : "1");
                ControlsIni.IniWriteValue("BRAKES", "MAX", controllerSetup.InvertedBrakes ? "-1" : "1");
            }
            else
            {
                // Separate axes: swapping MAX and MIN inverts the pedal, e.g. MAX 1 and MIN -1
                // become MAX -1 and MIN 1. SetControlRange then rereads the swapped pair into the
                // slider.
                var max = ControlsIni.IniReadDouble(section, "MAX");
                var min = ControlsIni.IniReadDouble(section, "MIN");
                ControlsIni.IniWriteValue(section, "MAX", ACUtility.ToDotString(min));
                ControlsIni.IniWriteValue(section, "MIN", ACUtility.ToDotString(max));
                if (slider != null) SetControlRange(slider, section, ref min, ref max);
            }

            // All three pedal markers are refreshed, because the combined branch can change the
            // other pedal as well.
            controllerSetup.AxisThrottle.UpdateActivityMarker();
            controllerSetup.AxisBrakes.UpdateActivityMarker();
            controllerSetup.AxisClutch.UpdateActivityMarker();
        }

        /// <summary>
        /// Turning on makes throttle inverted and brakes not, writes their shared ranges and locks
        /// both limit sliders at full range; extractControlRange ignores those sliders while
        /// combined. Turning off writes only MIN, as 1 or -1 by inversion, leaves MAX as it was and
        /// enables the sliders again.
        /// </summary>
        private static void CombinedThrottleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile) return;
            var controllerSetup = (ControllerSetup) d;
            var newValue = (bool) e.NewValue;

            if (newValue)
            {
                // Each assignment runs InvertedCheckboxChanged, which already sees
                // CombinedThrottle as true and also writes the combined ranges.
                controllerSetup.InvertedThrottle = true;
                controllerSetup.InvertedBrakes = false;

                ControlsIni.IniWriteValue("THROTTLE", "MIN", "0.0001");
                ControlsIni.IniWriteValue("BRAKES", "MIN", "0.0001");

                ControlsIni.IniWriteValue("THROTTLE", "MAX", "-1");
                ControlsIni.IniWriteValue("BRAKES", "MAX", "1");

                controllerSetup.LimitsThrottle.UpperValue = 100.0;
                controllerSetup.LimitsThrottle.LowerValue = 0.0;

                controllerSetup.LimitsBrakes.UpperValue = 100.0;
                controllerSetup.LimitsBrakes.LowerValue = 0.0;

                controllerSetup.LimitsThrottle.IsEnabled = false;
                controllerSetup.LimitsBrakes.IsEnabled = false;
            }
            else
            {
                ControlsIni.IniWriteValue("THROTTLE", "MIN", controllerSetup.InvertedThrottle ? "1" : "-1");
                ControlsIni.IniWriteValue("BRAKES", "MIN", controllerSetup.InvertedBrakes ? "1" : "-1");

                controllerSetup.LimitsThrottle.IsEnabled = true;
                controllerSetup.LimitsBrakes.IsEnabled = true;
            }

            controllerSetup.AxisThrottle.UpdateActivityMarker();
            controllerSetup.AxisBrakes.UpdateActivityMarker();
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Collections are created before InitializeComponent, so any handler raised while the XAML
        /// loads can use them.
        /// </summary>
        public ControllerSetup()
        {
            _assignmentBoxes = new List<ControllerAssignmentBox>();
            _devices = new List<Device>();
            _gameControllers = new List<GameControllerControl>();
            _knownControllers = new Dictionary<Guid, Dictionary<string, Dictionary<string, string>>>();

            _storefolder = AppFolder.UserConfigDir + "controllers\\";

            Assignments = new Dictionary<string, ControllerObjectControl>();

            InitializeComponent();

            // Sets "." as the decimal separator for this thread, so double.ToString and parsing
            // here match the dot-formatted INI values.
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
            if (!Directory.Exists(_storefolder)) Directory.CreateDirectory(_storefolder);

            KeyDown += ControllerSetupKeyDown;

            // Device work waits for Loaded, because only then can the parent window be looked up
            // for cooperative levels. Known controllers are read first, then devices are
            // enumerated, and then the config is applied to the devices found.
            Loaded += (sender, args) =>
            {
                _parentWindow = Window.GetWindow(this);
                GetKnownControllers();
                GetDevices();
                ControlConfigLoaded(sender, args);
            };

            // Polling runs only while the control is visible.
            IsVisibleChanged += (sender, args) =>
            {
                Trace.WriteLine("Controls setup:" + Visibility);
                if (Visibility == Visibility.Visible) StartPolling();
                else StopPolling();
            };

            Wizard.IsVisibleChanged += WizardOnIsVisibleChanged;
            Wizard.WizardSave += WizardSave;
        }

        #endregion

        /// <summary>
        /// Ticks every 25 ms (1/40 s); after the first call the existing timer is restarted.
        /// </summary>
        public void StartPolling()
        {
            if (_pollingtimer != null) _pollingtimer.Start();
            else
            {
                _pollingtimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(1/40.0)};
                _pollingtimer.Tick += PollDevices;
                _pollingtimer.Start();
            }
        }

        public void StopPolling()
        {
            // Does nothing if polling never started.
            if (_pollingtimer != null)
            {
                _pollingtimer.Stop();
            }
        }

        /// <summary>
        /// Stops polling and releases every device, as the window closes.
        /// </summary>
        public void Dispose()
        {
            StopPolling();
            foreach (var device in _devices)
            {
                device.Unacquire();
                device.Dispose();
            }
            _devices.Clear();
        }

        /// <summary>
        /// Saves one wizard result through SetMapping, or writes -1 to the key when the wizard has
        /// no such assignment. The value "NONE" means use the object itself: its axis order for an
        /// axis, otherwise its index. Section and key are upper-cased, so "gearup" becomes GEARUP.
        /// Min and max are only stored for AXLE keys.
        /// </summary>
        private void wizardsavehelp(string wizardassignment, string section, string key, string value = "NONE",
            double min = 0, double max = 0)
        {              
            if (Wizard.Assignments.ContainsKey(wizardassignment))
            {
                var c = Wizard.Assignments[wizardassignment];
                var setvalue = value;
                if (setvalue == "NONE")
                    setvalue = c.ControlType == DeviceObjectType.Axis ? c.BeldelixAxisOrder.ToString() : c.Index.ToString();
                SetMapping(c, c.ParentDeviceGuid, section.ToUpper(), key.ToUpper(), setvalue, min.ToString(), max.ToString());

            }
            else
                UnSetMapping(section.ToUpper(), key.ToUpper());            
        }

        /// <summary>
        /// Maps each wizard assignment to its section and key; the steering assignment also carries
        /// LOCK, the absolute wheel degrees, and SCALE. Shifter gears, with ACTIVE set to 1, are
        /// saved only when Gear1 was assigned, and the final call rebuilds boxes and sliders from
        /// what was written.
        /// </summary>
        private void WizardSave(object sender, EventArgs eventArgs)
        {
            wizardsavehelp("Steering", "STEER", "AXLE");
            wizardsavehelp("Steering", "STEER", "LOCK", Math.Abs(Wizard.WheelDegrees).ToString());
            wizardsavehelp("Steering", "STEER", "SCALE", Wizard.InvertSteering ? "-1" : "1");
            wizardsavehelp("PedalThrottle", "THROTTLE", "AXLE", "NONE", Wizard.MinThrottleFloat, Wizard.MaxThrottleFloat);
            wizardsavehelp("PedalBrake", "BRAKES", "AXLE", "NONE", Wizard.MinBrakeFloat, Wizard.MaxBrakeFloat);
            wizardsavehelp("PedalClutch", "CLUTCH", "AXLE", "NONE", Wizard.MinClutchFloat, Wizard.MaxClutchFloat);
            wizardsavehelp("GearUp", "gearup", "BUTTON");
            wizardsavehelp("GearDown", "geardn", "BUTTON");
            if (Wizard.Assignments.ContainsKey("Gear1"))
            {
                wizardsavehelp("Gear1", "SHIFTER", "ACTIVE", "1");
                wizardsavehelp("Gear1", "SHIFTER", "GEAR_1");
                wizardsavehelp("Gear2", "SHIFTER", "GEAR_2");
                wizardsavehelp("Gear3", "SHIFTER", "GEAR_3");
                wizardsavehelp("Gear4", "SHIFTER", "GEAR_4");
                wizardsavehelp("Gear5", "SHIFTER", "GEAR_5");
                wizardsavehelp("Gear6", "SHIFTER", "GEAR_6");
                wizardsavehelp("Gear7", "SHIFTER", "GEAR_7");
                wizardsavehelp("GearR", "SHIFTER", "GEAR_R");
                          
            }
            ControllerConfigList_OnSaveFileLoaded(sender, eventArgs);
        }
            
        /// <summary>
        /// Selects the tab whose Tag equals INPUT_METHOD before subscribing to SelectionChanged, so
        /// this first selection is not written back. The wizard button is enabled only for WHEEL.
        /// </summary>
        private void ControlConfigLoaded(object sender, EventArgs e)
        {
            if (Visibility == Visibility.Visible) StartPolling();

            var inputmethod = ControlsIni.IniReadValue("HEADER", "INPUT_METHOD");


            foreach (var item in ControllerTypes.Items)
            {
                var i = item as TabItem;
                if (i != null)
                    i.IsSelected = (i.Tag.ToString() == inputmethod);
            }

            btnWizard.IsEnabled = inputmethod == "WHEEL";


            ControllerTypes.SelectionChanged += ControllerTypes_SelectionChanged;

            // Boxes are filled without raising errors, then sliders are loaded.
            SetAssignmentBoxes(false);
            ReadSettingsFromIniFile();
        }

        /// <summary>
        /// Starts live detection for the clicked box. Clicking the box that is already waiting
        /// changes nothing. Any other highlighted box is unhighlighted, and cleared if it has no
        /// assignment. The prompt matches the expected type, and axis detection starts its movement
        /// totals from zero.
        /// </summary>
        private void AssignmentMouseDown(object sender, MouseButtonEventArgs e)
        {
            var c = (ControllerAssignmentBox) sender;
            _detectMode = true;

            if (ReferenceEquals(c, _expectingBox))
            {
                return;
            }

            foreach (var controllerAssignmentBox in _assignmentBoxes)
            {
                if (!(Equals(controllerAssignmentBox, c)) && controllerAssignmentBox.Highlight)
                {
                    controllerAssignmentBox.Highlight = false;
                    if (!controllerAssignmentBox.IsAssigned) controllerAssignmentBox.Reset(true);
                }
            }

            _expectedType = c.DeviceObjectTypeExpected;

            c.Highlight = true;
            _expectingBox = c;
            _expectedMappingSection = c.IniSection;
            _expectedMappingKey = c.IniKey;

            switch (_expectedType)
            {
                case DeviceObjectType.Axis:
                    ControllerData.Text = "Please move the axis you'd like to assign to this control";
                    _axisMovement = new int[64, 8];
                    break;
                case DeviceObjectType.Button:
                    ControllerData.Text = "Please press the button you'd like to assign to this control";
                    break;
                case DeviceObjectType.POV:
                    ControllerData.Text = "Please move the HAT in the direction you'd like to assign to this control";
                    break;
                case DeviceObjectType.Axis | DeviceObjectType.Button:
                    ControllerData.Text =
                        "Please move the axis or press the button you'd like to assign to this control";
                    break;
                case DeviceObjectType.Key:
                    ControllerData.Text = "Please press the key you'd like to assign to this control";
                    break;
            }
        }

        /// <summary>
        /// Routes each object change: to the wizard while it is open, to the boxes already linked
        /// to c when no detection is pending, and otherwise toward filling the waiting box.
        /// </summary>
        private void ObjectChanged(object sender, ControllerEventArgs e)
        {
            var c = (ControllerObjectControl) sender;

            if (_wizardMode)
            {
                Wizard.WizardObjectChanged(c, e);
                return;
            }

            if (!_detectMode)
            {
                if (c.AssignedTo != null) c.UpdateAssignmentBoxes(e.NewValue);
                return;
            }

            // Boxes waiting for a key ignore controller input; keys arrive through
            // ControllerSetupKeyDown.
            if (_expectingBox.ExpectKeyInput) return;

            // The received type must lie inside the expected mask, e.g. a button passes an
            // Axis|Button mask but an axis fails a Button-only mask.
            if ((e.ObjectType & _expectedType) == e.ObjectType)
            {
                // The first reading of an axis is skipped, so its resting position does not count
                // as movement.
                if (e.Initialized && e.ObjectType == DeviceObjectType.Axis) return;
                if (e.ObjectType == DeviceObjectType.Axis)
                {
                    // Absolute deltas add up until a gamepad axis has travelled 65000 units in
                    // total, or any other device's axis 5000, so movement below that total assigns
                    // nothing.
                    AxisMovement(c, Math.Abs(e.OldValue - e.NewValue));
                    var interval = c.ParentDevice.Device.DeviceInformation.DeviceType ==
                                   DeviceType.Gamepad
                        ? 65000
                        : 5000;
                    if (AxisMovement(c) < interval) return;
                }

                // The box is cleared before the new object is written into it.
                _expectingBox.Reset(true);

                // When the key lists one '|'-separated alternative per type in the expected type's
                // comma-separated name, the alternative at the received type's position is used.
                var types = _expectedType.ToString().Replace(" ", "").Split(',');
                var keysname = _expectedMappingKey.Split('|');
                if (types.Length == keysname.Length) _expectedMappingKey = keysname[Array.IndexOf(types, e.ObjectType.ToString())];

                // Axes are stored by BeldelixAxisOrder when one is set (not -1); buttons and axes
                // without it use the DirectInput object index.
                var text = (e.ObjectType == DeviceObjectType.Axis && c.BeldelixAxisOrder != -1
                    ? c.BeldelixAxisOrder
                    : e.DeviceObjectIndex).ToString();
                // Writes the mapping to the controller's ini, controls.ini and the cache.
                SetMapping(c, c.ParentDeviceGuid, _expectedMappingSection, _expectedMappingKey, text);

                // Labels are 1-based while DeviceObjectIndex is 0-based, e.g. index 0 is shown as
                // "Axis 1" or "Button 1".
                ControllerData.Text = e.ObjectType + " " + (e.DeviceObjectIndex + 1) + " assigned.";
                _expectingBox.DeviceIndex = e.DeviceIndex;
                _expectingBox.DeviceGuid = c.ParentDeviceGuid;
                _expectingBox.DeviceObjectIndex = e.DeviceObjectIndex;
                _expectingBox.DeviceName = c.ParentDeviceName;
                _expectingBox.DeviceObjectOrder = e.ObjectType == DeviceObjectType.Axis && c.BeldelixAxisOrder != -1
                    ? c.BeldelixAxisOrder.ToString()
                    : e.DeviceObjectIndex.ToString();
                _expectingBox.Highlight = false;
                _expectingBox.DeviceObject = e.ObjectType + " " + (e.DeviceObjectIndex + 1);
                _expectingBox.AssignedDeviceObject = c;
                // Linking the box to c lets later changes of c update this box through
                // UpdateAssignmentBoxes.
                c.AssignedTo.Add(_expectingBox);

                // Throttle and brakes bound to the same object tick CombineThrottle; different
                // objects untick it.
                if (AxisThrottle.AssignedDeviceObject != null && AxisBrakes.AssignedDeviceObject != null)
                    CombineThrottle.IsChecked = AxisThrottle.AssignedDeviceObject == AxisBrakes.AssignedDeviceObject;

                DisableDetection();
            }
        }

        /// <summary>
        /// In detection mode Escape cancels the pending box and clears it if unassigned. For
        /// key-input boxes any key outside the forbidden list is saved as its hex virtual-key code
        /// followed by "; " and the key name, e.g. Key.A is written as "0x41; A".
        /// </summary>
        private void ControllerSetupKeyDown(object sender, KeyEventArgs e)
        {
            if (_detectMode)
            {
                if (e.Key == Key.Escape)
                {
                    _expectingBox.Highlight = false;
                    if (!_expectingBox.IsAssigned) _expectingBox.Reset(true);
                    DisableDetection();
                    e.Handled = true;
                    return;
                }

                var forbiddens = new[]
                {
                    Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12,
                    Key.Home, Key.End, Key.Insert, Key.Delete, Key.Enter, Key.PageUp, Key.PageDown, Key.NumLock,
                    Key.CapsLock, Key.Scroll, Key.Snapshot, Key.Tab, Key.Back
                };

                if (_expectingBox.ExpectKeyInput)
                {
                    if (Array.IndexOf(forbiddens, e.Key) != -1) return;
                    var pressedkey = KeyInterop.VirtualKeyFromKey(e.Key);
                    var formatted = "0x" + pressedkey.ToString("X");
                    // The value is written before the duplicate check below; if another keyboard
                    // box already holds this code, the handler returns and the box keeps waiting.
                    ControlsIni.IniWriteValue(_expectingBox.IniSection, _expectingBox.IniKey,
                        formatted + "; " + e.Key);
                    var foundkey = _assignmentBoxes.Find(
                        d => d.IniSection == "KEYBOARD" && d.IniValue == formatted && d.IniKey != _expectingBox.IniKey);
                    if (foundkey != null)
                    {
                        return;
                    }

                    _expectingBox.Highlight = false;
                    // MapVirtualKey with type 2 gives the unshifted character, used as the label
                    // for keys whose names contain "Oem". Names shorter than 3 characters lose a
                    // leading 'D', so D5 is shown as 5.
                    int character = MapVirtualKey((uint) pressedkey, 2);
                    var chartext = Convert.ToChar(character).ToString();
                    var name = e.Key.ToString();
                    if (name.Length < 3) name = name.TrimStart('D');
                    _expectingBox.DeviceObject = name.Contains("Oem") ? chartext : name;
                    _expectingBox.IniValue = formatted;
                    ControllerData.Text = "";
                    DisableDetection();
                    e.Handled = true;
                }
            }
        }

        private void DeviceScrollerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The list area follows the height of DeviceBox, with 20 units less for the inner
            // view.
            DeviceScroller.Height = DeviceBox.ActualHeight;
            DeviceView.Height = DeviceBox.ActualHeight - 20;
        }

        /// <summary>
        /// Clears all pending-assignment state; called after a successful assignment or Escape.
        /// </summary>
        private void DisableDetection()
        {
            _detectMode = false;
            _expectedType = DeviceObjectType.None;
            ControllerData.Text = "";
            _expectingBox = null;
            _expectedMappingSection = "";
            _expectedMappingKey = "";
        }

        /// <summary>
        /// Combined mode is switched off before the reset, so both pedals are separate again.
        /// </summary>
        public void ResetThrottleBrakes(object sender, EventArgs e)
        {
            CombinedThrottle = false;
            ResetAssignment(sender, e);
        }

        /// <summary>
        /// Writes -1 to the box's key. Outside SHIFTER the section's JOY is cleared too; in
        /// SHIFTER, JOY is cleared only when no GEAR_ key still holds a value other than -1.
        /// Key-input boxes are left as they are.
        /// </summary>
        public void ResetAssignment(object sender, EventArgs e)
        {
            var parentbox = (ControllerAssignmentBox) sender;
            if (parentbox.ExpectKeyInput) return;

            ControlsIni.IniWriteValue(parentbox.IniSection, parentbox.IniKey, "-1");
            if (parentbox.IniSection != "SHIFTER") ControlsIni.IniWriteValue(parentbox.IniSection, "JOY", "-1");
            else
            {
                var keys = ControlsIni.GetKeys("SHIFTER");
                var isassigned = false;
                foreach (var key in keys)
                {
                    if (key.Contains("GEAR_"))
                    {
                        isassigned = ControlsIni.IniReadValue("SHIFTER", key) != "-1";
                        if (isassigned) return;
                    }
                }
                if (!isassigned) ControlsIni.IniWriteValue("SHIFTER", "JOY", "-1");
            }
        }

        /// <summary>
        /// Enumerates attached game controllers and, only when their count differs from _devices,
        /// adds new ones and renumbers known ones by enumeration position. Each new device gets an
        /// ini named by its instance GUID, its force-feedback actuators turned off, and exclusive
        /// foreground access, falling back to non-exclusive background access when another
        /// application has priority.
        /// </summary>
        private void GetDevices()
        {
            if (_deviceErrorCount > 10)
            {
                Trace.WriteLine("Controller error threshold reached.");
                _deviceErrorCount = 0;
            }

            // Without the parent window there is no handle for SetCooperativeLevel.
            if (_parentWindow == null) return;

            string stitchedLog = "";

            _gameControllerList = Manager.GetDevices(DeviceClass.GameControl, EnumDevicesFlags.AttachedOnly);
            if (_devices.Count != _gameControllerList.Count)
            {
                var ctrlindex = 0;
                while (_gameControllerList.MoveNext())
                {
                    var guid = ((DeviceInstance) _gameControllerList.Current).InstanceGuid;

                    // A Device is opened for each enumerated instance; it is kept for a new GUID
                    // and disposed at once for one already in _devices.
                    var device = new Device(guid);
                    var existingdevice = _devices.Find(dv => dv.DeviceInformation.InstanceGuid == guid);
                    var foundcontroller = _gameControllers.Find(g => g.Device.DeviceInformation.InstanceGuid == guid);
                    if (existingdevice == null)
                    {
                        var ini = new IniFile(_storefolder + guid + ".ini");
                        ini.IniWriteValue("CONTROLLER", "NAME", device.DeviceInformation.InstanceName);
                        ini.IniWriteValue("CONTROLLER", "PRODUCT", device.DeviceInformation.ProductGuid.ToString());
                        device.SetDataFormat(DeviceDataFormat.Joystick);

                        // A nonzero force-feedback driver version means the device takes force
                        // commands; it is acquired briefly to send SetActuatorsOff and then
                        // released.
                        if (device.Caps.FFDriverVersion != 0)
                        {
                            try
                            {
                                device.SetCooperativeLevel(new WindowInteropHelper(_parentWindow).Handle,
                                    CooperativeLevelFlags.Exclusive | CooperativeLevelFlags.Foreground);
                                device.Acquire();
                                device.SendForceFeedbackCommand(ForceFeedbackCommand.SetActuatorsOff);
                                device.Unacquire();
                                _deviceErrorCount = 0;
                            }
                            catch (OtherApplicationHasPriorityException hasprio)
                            {
                                _deviceErrorCount++;
                                Trace.WriteLine("Controller error while setting actuators off: other app has priority - " + hasprio.ErrorString);
                            }
                            catch (InputException inputex)
                            {
                                _deviceErrorCount++;

                                Trace.WriteLine("Controller error while setting actuators off: input error - " +
                                                inputex.ErrorString);
                            }
                        }
                        

                        try
                        {
                            device.SetCooperativeLevel(new WindowInteropHelper(_parentWindow).Handle,
                                CooperativeLevelFlags.Exclusive | CooperativeLevelFlags.Foreground);
                            // Absolute mode makes polled axis values positions rather than changes
                            // since the last read.
                            device.Properties.AxisModeAbsolute = true;
                            device.Acquire();
                            device.Poll();
                            _deviceErrorCount = 0;
                        }
                        catch (OtherApplicationHasPriorityException hasprio)
                        {
                            _deviceErrorCount++;
                            device.SetCooperativeLevel(new WindowInteropHelper(_parentWindow).Handle,
                                CooperativeLevelFlags.NonExclusive | CooperativeLevelFlags.Background);
                            device.Properties.AxisModeAbsolute = true;
                            device.Acquire();
                            device.Poll();
                            _deviceErrorCount++;
                            Trace.WriteLine("Controller error while accessing: other app has priority - switching to CooperativeLevelFlags.Background");                            
                        }
                        catch (InputException inputex)
                        {
                            _deviceErrorCount++;
                            Trace.WriteLine("Controller error while accessing: input error - " + inputex.ErrorString);
                        }

                        _devices.Add(device);
                        // Index is the enumeration position, which later becomes the JOY number
                        // and the n of CONn.
                        var gamecontroller = new GameControllerControl(device) {Index = ctrlindex};
                        gamecontroller.ObjectChanged += ObjectChanged;
                        DevicePanel.Children.Add(gamecontroller);
                        _gameControllers.Add(gamecontroller);
                        Trace.WriteLine("Adding " + gamecontroller.Device.DeviceInformation.InstanceName + " at "
                                        + gamecontroller.Index + " ("
                                        + gamecontroller.Device.DeviceInformation.DeviceType + ")");

                        stitchedLog += "CON" + ctrlindex + "=" + device.DeviceInformation.InstanceName + "\n";
                        stitchedLog += "FFB: " + device.Caps.FFDriverVersion.ToString() + '\n';
                        stitchedLog += "Instance GUID: " + device.DeviceInformation.InstanceGuid + "\n";
                        stitchedLog += "Product GUID: " + device.DeviceInformation.ProductGuid + "\n";
                        stitchedLog += gamecontroller.DoiReport;
                    }
                    else device.Dispose();

                    // A view already shown takes its current enumeration position, which can shift
                    // as devices come and go.
                    if (foundcontroller != null)
                    {
                        foundcontroller.Index = ctrlindex;
                        Trace.WriteLine("Relocating " + foundcontroller.Device.DeviceInformation.InstanceName + " to "
                                        + foundcontroller.Index);
                    }

                    ctrlindex++;
                }
                // Boxes are refreshed without showing messages.
                SetAssignmentBoxes(false);

                // The log is overwritten and lists only the devices added in this pass.
                File.WriteAllText(AppFolder.UserLogsDir + "launcher_controllers.log", stitchedLog);
            }
        }

        /// <summary>
        /// Loads every ini in the store folder into _knownControllers. Each file name, without
        /// folder and ".ini", must parse as a GUID, or new Guid throws FormatException.
        /// </summary>
        private void GetKnownControllers()
        {
            var filePaths = Directory.GetFiles(_storefolder, "*.ini");
            foreach (var filePath in filePaths)
            {
                var ini = new IniFile(filePath);
                var filename = filePath.Replace(_storefolder, "").Replace(".ini", "");
                var guid = new Guid(filename);
                var controllervalues = new Dictionary<string, Dictionary<string, string>>();
                foreach (var section in ini.GetCategories())
                {
                    var sectiondict = new Dictionary<string, string>();
                    foreach (var key in ini.GetKeys(section))
                    {
                        sectiondict[key] = ini.IniReadValue(section, key);
                    }
                    controllervalues[section] = sectiondict;
                }
                _knownControllers[guid] = controllervalues;
            }
        }

        /// <summary>
        /// A missing GUID, section or key at any level gives "-1", the value used for unassigned
        /// entries.
        /// </summary>
        private string GetMapping(Guid controllerguid, string section, string key)
        {
            var result = "";
            try
            {
                result = _knownControllers[controllerguid][section][key];
            }
            catch (KeyNotFoundException)
            {
                result = "-1";
            }
            return result;
        }

        /// <summary>
        /// Writes the Tag of the selected combo box item as INPUT_METHOD.
        /// </summary>
        private void InputMethodChanged(object sender, SelectionChangedEventArgs e)
        {
            var newmethod = ((ComboBoxItem) ((ComboBox) sender).SelectedItem).Tag.ToString();
            ControlsIni.IniWriteValue("HEADER", "INPUT_METHOD", newmethod);
        }

        /// <summary>
        /// On each tick every device is polled and its state goes to the view with the same GUID.
        /// After 40 polling ticks, about one second, a tick rescans devices instead of polling.
        /// </summary>
        private void PollDevices(object sender, EventArgs e)
        {
            if (_ticks == 40)
            {
                _ticks = 0;
                GetDevices();
            }
            else
            {
                foreach (var device in _devices)
                {
                    JoystickState state;
                    try
                    {
                        device.Poll();
                        state = device.CurrentJoystickState;
                        _retryticks = 0;
                    }
                    catch (UnpluggedException)
                    {
                        // Removing changes _devices during the foreach, so the tick ends here; the
                        // other devices are polled on the next tick.
                        RemoveDevice(device);
                        return;
                    }
                    catch (InputLostException)
                    {
                        // Lost input is retried by reacquiring while the shared count stays below
                        // 40; the 40th consecutive loss removes the device.
                        _retryticks++;
                        if (_retryticks < 40)
                        {
                            try
                            {
                                device.Acquire();
                            }
                            catch (UnpluggedException)
                            {
                                RemoveDevice(device);
                            }
                            catch (OtherApplicationHasPriorityException ex)
                            {
                                Trace.WriteLine(ex.Message);
                                Trace.WriteLine(ex.InnerException);
                                // A device taken by another application is removed without a
                                // message.
                                RemoveDevice(device, false);
                            }
                            return;
                        }

                        RemoveDevice(device);
                        return;
                    }

                    foreach (UIElement item in DevicePanel.Children)
                    {
                        // Each DevicePanel child is cast to GameControllerControl, so the panel
                        // must hold only those.
                        var controller = (GameControllerControl)item;
                        if (controller.Device.DeviceInformation.InstanceGuid ==
                            device.DeviceInformation.InstanceGuid)
                        {
                            controller.UpdateState(state);
                        }
                    }
                }
                _ticks++;
            }
        }

        /// <summary>
        /// Removes the view, marks boxes of that GUID "Disconnected", drops the controller and
        /// closes index gaps, then unacquires the device and refreshes boxes; ControlsError is
        /// raised only when showmessage is true.
        /// </summary>
        private void RemoveDevice(Device device, bool showmessage = true)
        {
            // If no child matches, Remove gets this new element, which is not in the panel, and
            // the panel stays the same.
            var controlstoremove = new UIElement();
            foreach (UIElement item in DevicePanel.Children)
            {
                var controller = (GameControllerControl)item;
                if (controller.Device.DeviceInformation.InstanceGuid == device.DeviceInformation.InstanceGuid) controlstoremove = item;
            }
            DevicePanel.Children.Remove(controlstoremove);

            foreach (var controllerAssignmentBox in _assignmentBoxes)
            {
                if (controllerAssignmentBox.DeviceGuid == device.DeviceInformation.InstanceGuid)
                    controllerAssignmentBox.DeviceObject = "Disconnected";
            }

            var foundcontroller = _gameControllers.Find(g => g.Device == device);
            if (foundcontroller != null)
                _gameControllers.Remove(foundcontroller);


            // Each index more than one above the previous is lowered by one, e.g. 0, 2, 3 after
            // removing position 1 become 0, 1, 2. This relies on the list being in index order.
            int lastidx = -1;
            foreach (var controls in _gameControllers)
            {
                if (controls.Index - 1 > lastidx)
                {
                    Trace.WriteLine("Controller reindexing required");
                    controls.Index -= 1;
                    Trace.WriteLine("Relocating " + controls.Device.DeviceInformation.InstanceName + " to position " + controls.Index);
                }

                lastidx = controls.Index;
            }

            _devices.Remove(device);
            device.Unacquire();

            SetAssignmentBoxes(showmessage);
        }

        /// <summary>
        /// After 3 seconds, once, renders the control at its actual size and 96 DPI to a JPEG of
        /// quality 75 in the logs folder.
        /// </summary>
        private void RenderToJpeg()
        {
            var shottimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(3)};
            shottimer.Tick += (sender, args) =>
            {
                var bmpCopy = new RenderTargetBitmap((int) ActualWidth, (int) ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                bmpCopy.Render(this);

                var jpg = new JpegBitmapEncoder {QualityLevel = 75};
                jpg.Frames.Add(BitmapFrame.Create(bmpCopy));

                using (Stream fs = File.Create(AppFolder.UserLogsDir + "\\launcher_controllers.jpg"))
                {
                    jpg.Save(fs);
                }

                shottimer.Stop();
            };
            shottimer.Start();
        }

        private void AssignmentBoxRegister(object sender, RoutedEventArgs e)
        {
            // Each box raising this handler is appended; nothing checks for duplicates.
            _assignmentBoxes.Add((ControllerAssignmentBox) sender);
        }
        
        /// <summary>
        /// Rebuilds labels of keyboard boxes from the hex codes in controls.ini; a value that does
        /// not parse as hex leaves the code at 0. Labels follow the same rules as in
        /// ControllerSetupKeyDown.
        /// </summary>
        private void LoadKeyboardAssignments()
        {
            var keyboardBoxes = _assignmentBoxes.FindAll(d => d.IniSection == "KEYBOARD");
            foreach (var keybox in keyboardBoxes)
            {
                var hexval = ControlsIni.IniReadValue(keybox.IniSection, keybox.IniKey).Trim();
                var hexvalstr = hexval.Replace("0x", "");
                var pressedkey = 0;
                int.TryParse(hexvalstr, NumberStyles.HexNumber, new CultureInfo("en-US"), out pressedkey);
                var keyname = KeyInterop.KeyFromVirtualKey(pressedkey);
                var character = MapVirtualKey((uint) pressedkey, 2);
                var chartext = Convert.ToChar(character).ToString();
                var name = keyname.ToString();
                if (name.Length < 3) name = name.TrimStart('D');
                keybox.DeviceObject = name.Contains("Oem") ? chartext : name;
                keybox.IniValue = hexval;
            }
        }

        /// <summary>
        /// Works in two passes over controls.ini. First each CONn key in CONTROLLERS is matched
        /// with every section whose JOY is n, naming that controller on those sections' boxes;
        /// controllers with no such section are dropped. Then each remaining controller must be
        /// connected, under the same instance name and at position n, before its boxes get their
        /// axis or button and the inversion, combined and shifter flags are read back.
        /// </summary>
        public void SetAssignmentBoxes(bool displaymessage)
        {
            #region Load controller info

            LoadKeyboardAssignments();

            var currentcontrollers = ControlsIni.GetKeys("CONTROLLERS");
            string errormsg = "";

            // With no CONTROLLERS entries the message is raised only for the WHEEL input method.
            if (currentcontrollers.Count == 0)
            {
                errormsg = "Please configure your controls before proceeding.";
                if (ControlsIni.IniReadValue("HEADER", "INPUT_METHOD") == "WHEEL")
                {
                    if (ControlsError != null && displaymessage)
                        ControlsError(this, new ControllerErrorEventHandlerArgs {ErrorMessage = errormsg});
                }
            }

            var foundctrls = new List<string>();

            foreach (var ctrlname in currentcontrollers)
            {
                var foundinsections = false;
                // "CON2" gives "2", which is compared with the JOY values SetMapping writes.
                var ctrlindex = ctrlname.Replace("CON", "");
                var foundcontroller = ControlsIni.IniReadValue("CONTROLLERS", ctrlname);
                var categories = ControlsIni.GetCategories();
                foreach (var category in categories)
                {
                    var currentctrl = ControlsIni.IniReadValue(category, "JOY");
                    var found = currentctrl == ctrlindex;
                    if (!foundinsections) foundinsections = found;
                    foreach (var assignment in _assignmentBoxes)
                    {
                        if (assignment.IniSection != category || !found) continue;
                        assignment.DeviceName = foundcontroller;
                    }
                }
                if (foundinsections) foundctrls.Add(ctrlname);
            }

            #endregion

            #region Set controls

            if (foundctrls.Count > 0)
            {
                foreach (var ctrlname in foundctrls)
                {
                    var ctrlindex = ctrlname.Replace("CON", "");
                    var controllerName = ControlsIni.IniReadValue("CONTROLLERS", ctrlname);
                    // Controllers are matched by instance name, so when two share a name the first
                    // in the list is used.
                    var gameController = _gameControllers.Find(d => d.Device.DeviceInformation.InstanceName == controllerName);
                    if (gameController == null)
                        errormsg += controllerName + " not connected.\n\n";
                    else
                    {
                        var currentctrl = gameController.Index.ToString();
                        if (currentctrl == ctrlindex)
                        {
                            // Set so that the inversion, combined and shifter properties changed
                            // below do not rewrite controls.ini.
                            _loadingsavefile = true;

                            foreach (var assignment in _assignmentBoxes)
                            {

                                if (assignment.DeviceName != controllerName) continue;
                                var controlToAssign = ControlsIni.IniReadValue(assignment.IniSection, assignment.IniKey);

                                #region Assign controls

                                switch (assignment.IniKey)
                                {
                                    case "AXLE":
                                        // Axes are matched by the text of BeldelixAxisOrder, the
                                        // value stored for axes.
                                        var axis =
                                            gameController.ListAxes.Find(
                                                ax => ax.BeldelixAxisOrder.ToString() == controlToAssign);
                                        if (axis != null)
                                        {
                                            assignment.DeviceObject = "Axis " + (axis.Index + 1);
                                            assignment.AssignedDeviceObject = axis;
                                            axis.AssignedTo.Add(assignment);
                                            assignment.DeviceGuid = axis.ParentDeviceGuid;
                                            assignment.UpdateActivityMarker();
                                        }


                                        // Steering is inverted when SCALE holds a minus sign.
                                        if (assignment.IniSection == "STEER")
                                            InvertedSteer = ControlsIni.IniReadValue("STEER", "SCALE").Contains("-");

                                        if (assignment.IniSection == "THROTTLE")
                                        {
                                            MaxThrottle = ControlsIni.IniReadDouble("THROTTLE", "MAX");
                                            MinThrottle = ControlsIni.IniReadDouble("THROTTLE", "MIN");
                                            // A pedal counts as inverted when MAX is below MIN,
                                            // e.g. MAX -1 with MIN 0.0001.
                                            InvertedThrottle = MaxThrottle < MinThrottle;
                                            var samedevice = ControlsIni.IniReadValue("THROTTLE", "JOY") == 
                                                ControlsIni.IniReadValue("BRAKES", "JOY");
                                            var sameaxle = ControlsIni.IniReadValue("THROTTLE", "AXLE") == 
                                                ControlsIni.IniReadValue("BRAKES", "AXLE");
                                            
                                            // Same JOY and same AXLE for throttle and brakes mean
                                            // one shared axis.
                                            CombinedThrottle = samedevice && sameaxle;
                                        }

                                        if (assignment.IniSection == "CLUTCH")
                                        {
                                            MaxClutch = ControlsIni.IniReadDouble("CLUTCH", "MAX");
                                            MinClutch = ControlsIni.IniReadDouble("CLUTCH", "MIN");
                                            InvertedClutch = MaxClutch < MinClutch;
                                        }

                                        if (assignment.IniSection == "BRAKES")
                                        {
                                            MaxBrake = ControlsIni.IniReadDouble("BRAKES", "MAX");
                                            MinBrake = ControlsIni.IniReadDouble("BRAKES", "MIN");
                                            InvertedBrakes = MaxBrake < MinBrake;
                                        }

                                        break;

                                    case "GEAR_1":
                                    case "GEAR_2":
                                    case "GEAR_3":
                                    case "GEAR_4":
                                    case "GEAR_5":
                                    case "GEAR_6":
                                    case "GEAR_7":
                                    case "GEAR_R":
                                    case "BUTTON":
                                    case "BUTTONLEFT":
                                    case "BUTTONRIGHT":
                                        // SHIFTER boxes also restore ShifterEnabled from ACTIVE;
                                        // buttons are matched by their index text.
                                        if (assignment.IniSection == "SHIFTER") ShifterEnabled = ControlsIni.IniReadValue("SHIFTER", "ACTIVE") == "1";
                                        var button =
                                            gameController.ListButtons.Find(
                                                buttons => buttons.Index.ToString() == controlToAssign);
                                        if (button != null)
                                        {
                                            assignment.DeviceObject = "Button " + (button.Index + 1);
                                            assignment.AssignedDeviceObject = button;
                                            button.AssignedTo.Add(assignment);
                                            assignment.DeviceGuid = button.ParentDeviceGuid;
                                            assignment.UpdateActivityMarker();
                                        }
                                        break;
                                }

                                #endregion
                            }

                            _loadingsavefile = false;
                        }
                        else
                        {
                            // The controller is connected but enumerated at another position than
                            // the one its mappings use.
                            errormsg += "Found " + controllerName +
                                        " different position - it was expected at position "
                                        + ctrlindex + ".\n\n";
                        }
                    }
                }
                // All problems gathered above go out as one message.
                if (errormsg.Length > 0 && displaymessage)
                {
                    if (ControlsError != null && displaymessage)
                        ControlsError(this, new ControllerErrorEventHandlerArgs {ErrorMessage = errormsg});
                }
            }
            else
            {
                // With no controller mapped, the message depends on the input method; KEYBOARD and
                // X360 each get their own text.
                if (displaymessage) Trace.WriteLine("No controllers with assigned controls defined in controls.ini");
                errormsg = "Please configure your controls before proceeding.";
                var inputmethod = ControlsIni.IniReadValue("HEADER", "INPUT_METHOD");
                switch (inputmethod)
                {
                    case "KEYBOARD":
                        errormsg = "Input method set to keyboard.";
                        break;
                    case "X360":
                        errormsg = "Input method set to XBOX 360 gamepad.";
                        break;
                }
                if (ControlsError != null && displaymessage)
                    ControlsError(this, new ControllerErrorEventHandlerArgs {ErrorMessage = errormsg});
            }

            #endregion
        }

        /// <summary>
        /// Loads sliders from controls.ini with readingsettings set. Force-feedback gain is shown
        /// as the percentage of its absolute value, with its sign held in InvertFF. Throttle and
        /// brake limits load only when the two pedals are not on one shared axis, since combined
        /// mode fixes them. Handlers are attached after the first load.
        /// </summary>
        private void ReadSettingsFromIniFile(bool loadsavefile = false)
        {
            readingsettings = true;
            double gamma = 1;
            double ffdvalue = 0;
            double ffgain = 0;
            // Defaults apply when a key is missing or unreadable; TryParse writes 0 on failure, so
            // LOCK and GAMMA are set back to 40 and 1 then.
            int degrees = 40;

            double.TryParse(ControlsIni.IniReadValue("STEER", "FILTER_FF"), out ffdvalue);
            double.TryParse(ControlsIni.IniReadValue("STEER", "FF_GAIN"), out ffgain);
            if (!double.TryParse(ControlsIni.IniReadValue("BRAKES", "GAMMA"), out gamma)) gamma = 1;
            string locktext = ControlsIni.IniReadValue("STEER", "LOCK");
            if (!int.TryParse(locktext, out degrees)) degrees = 40;

            // These assignments write nothing: on the first read the handlers are not attached
            // yet, and later readingsettings blocks them.
            SliderFfbFilter.Value = ffdvalue;
            SliderBrakeGamma.Value = gamma;
            WheelDegrees.Value = degrees;

            Xbox360SteerGamma.Value = ControlsIni.IniReadDouble("X360", "STEER_GAMMA");
            Xbox360SteerFilter.Value = ControlsIni.IniReadDouble("X360", "STEER_FILTER");
            Xbox360SteerSpeedSens.Value = ControlsIni.IniReadDouble("X360", "SPEED_SENSITIVITY");
            Xbox360SteerDeadzone.Value = ControlsIni.IniReadDouble("X360", "STEER_DEADZONE");

            KeyboardSteeringSpeed.Value = ControlsIni.IniReadDouble("KEYBOARD", "STEERING_SPEED");
            KeyboardSteeringOppositeLock.Value = ControlsIni.IniReadDouble("KEYBOARD", "STEERING_OPPOSITE_DIRECTION_SPEED");
            KeyboardSteeringReturnRate.Value = ControlsIni.IniReadDouble("KEYBOARD", "STEER_RESET_SPEED");



            // The sign carries the inversion: -0.75 gives InvertFF true and a slider value of 75.
            // Changing InvertFF here runs InvertFFChanged, which writes the same sign back.
            InvertFF = ffgain < 0;
            SliderFfbGain.Value = Math.Abs(ffgain*100);

            DrawBrakeGraph(gamma);

            // Same JOY and AXLE test as in SetAssignmentBoxes.
            var combined = ControlsIni.IniReadValue("THROTTLE", "JOY") == ControlsIni.IniReadValue("BRAKES", "JOY");

            var sameaxle = ControlsIni.IniReadValue("THROTTLE", "AXLE") == ControlsIni.IniReadValue("BRAKES", "AXLE");


            var combinedThrottle = combined && sameaxle;
           
            if (!combinedThrottle)
            {
                // Limits are read into the static Min and Max fields by reference.
                SetControlRange(LimitsThrottle, "THROTTLE", ref MinThrottle, ref MaxThrottle, InvertedThrottle);
                SetControlRange(LimitsBrakes, "BRAKES", ref MinBrake, ref MaxBrake, InvertedBrakes);
            }

            SetControlRange(LimitsClutch, "CLUTCH", ref MinClutch, ref MaxClutch, InvertedClutch);

            if (!slidersbound)
            {
                SliderBrakeGamma.ValueChanged += SliderBrakeGammaChanged;
                SliderFfbGain.ValueChanged += SliderFfbGainChanged;
                SliderFfbFilter.ValueChanged += SliderFfbFilterChanged;
                WheelDegrees.ValueChanged += WheelDegreesChanged;
                LimitsThrottle.ValueChanged += LimitsThrottleValueChanged;
                LimitsBrakes.ValueChanged += LimitsBrakesValueChanged;
                LimitsClutch.ValueChanged += LimitsClutchValueChanged;
                Xbox360SteerGamma.ValueChanged += Xbox360SteerGammaChanged;
                Xbox360SteerFilter.ValueChanged += Xbox360SteerFilterChanged;
                Xbox360SteerSpeedSens.ValueChanged += Xbox360SteerSpeedSensChanged;
                Xbox360SteerDeadzone.ValueChanged += Xbox360SteerDeadzoneChanged;
                KeyboardSteeringSpeed.ValueChanged += KeyboardSteeringSpeedChanged;
                KeyboardSteeringOppositeLock.ValueChanged += KeyboardSteeringOppositeLockChanged;
                KeyboardSteeringReturnRate.ValueChanged += KeyboardSteeringReturnRateChanged;
                slidersbound = true;
            }
            readingsettings = false;
        }

        /// <summary>
        /// Reads MAX and MIN into the referenced fields and places each on the 0 to 100 slider
        /// through ACUtility.ReMapValue. The source range passed is -1 to 1 when MAX exceeds MIN,
        /// and 1 to -1 otherwise.
        /// </summary>
        private static void SetControlRange(RangeSlider slider, string section, ref double min, ref double max,
            bool inverted = false)
        {            
                max = ControlsIni.IniReadDouble(section, "MAX");
                min = ControlsIni.IniReadDouble(section, "MIN");               

                var maxMul = max > min ? 1 : -1;
                var minMul = max > min ? -1 : 1;
                slider.UpperValue = ACUtility.ReMapValue(max, minMul, maxMul, 0, 100);
                slider.LowerValue = ACUtility.ReMapValue(min, minMul, maxMul, 0, 100);                       
        }

        private void LimitsThrottleValueChanged(object sender, EventArgs eventArgs)
        {
            // Changes made while settings load are not written back.
            if (readingsettings) return;
            extractControlRange(LimitsThrottle, "THROTTLE", InvertedThrottle, CombinedThrottle);
        }

        private void LimitsBrakesValueChanged(object sender, EventArgs e)
        {
            if (readingsettings) return;
            extractControlRange(LimitsBrakes, "BRAKES", InvertedBrakes, CombinedThrottle);
        }

        private void LimitsClutchValueChanged(object sender, EventArgs e)
        {
            if (readingsettings) return;
            extractControlRange(LimitsClutch, "CLUTCH", InvertedClutch);
        }

        /// <summary>
        /// Converts slider positions back to MAX and MIN. Upper 80 and lower 10 cut 0.4 and 0.2,
        /// giving MAX 0.6 and MIN -0.8, or MAX -0.6 and MIN 0.8 when inverted. Full range, 100 and
        /// 0, gives MAX 1 and MIN -1.
        /// </summary>
        private void extractControlRange(RangeSlider slider, string section, bool inverted = false,
            bool combined = false)
        {
            // A combined axis keeps the fixed range that CombinedThrottleChanged wrote.
            if (combined) return;
            // Each slider half spans 50 units, so dividing by 50 gives the share cut from each end
            // of the -1 to 1 range.
            var maxval = (100 - slider.UpperValue) / 50d;
            var minval = slider.LowerValue / 50d;

            var minmul = 1 - maxval;
            var maxmul = 1 - minval;
            minmul = inverted ? -minmul : minmul;
            maxmul = inverted ? maxmul : -maxmul;

            // ToString uses the current culture, whose decimal separator the constructor set to
            // ".".
            ControlsIni.IniWriteValue(section, "MAX", minmul.ToString());
            ControlsIni.IniWriteValue(section, "MIN", maxmul.ToString());
        }

        /// <summary>
        /// Stores one mapping in three places: the controller's own ini, controls.ini and the
        /// _knownControllers cache. In controls.ini the position n from ParentDevice.Index keys
        /// CONn, PGUIDn and INSGUIDn under CONTROLLERS, and the section gets JOY n plus the value.
        /// </summary>
        private void SetMapping(ControllerObjectControl deviceobject, Guid controllerguid, string section, string key,
            string value)
        {
            var ini = new IniFile(_storefolder + controllerguid.ToString() + ".ini");
            ini.IniWriteValue(section, key, value);
            // Save known controllers
            ControlsIni.IniWriteValue("CONTROLLERS", "CON" + deviceobject.ParentDevice.Index, deviceobject.ParentDeviceName);
            ControlsIni.IniWriteValue("CONTROLLERS", "PGUID" + deviceobject.ParentDevice.Index, deviceobject.ParentProductGuid.ToString().ToUpper());
            ControlsIni.IniWriteValue("CONTROLLERS", "INSGUID" + deviceobject.ParentDevice.Index, deviceobject.DeviceInstanceGuid.ToString().ToUpper());
            ControlsIni.IniWriteValue(section, "JOY", deviceobject.ParentDevice.Index.ToString());
            ControlsIni.IniWriteValue(section, key, value);

            if (!_knownControllers.ContainsKey(controllerguid))
                _knownControllers[controllerguid] = new Dictionary<string, Dictionary<string, string>>();
            if (!_knownControllers[controllerguid].ContainsKey(section))
                _knownControllers[controllerguid].Add(section, new Dictionary<string, string>());
            _knownControllers[controllerguid][section][key] = value;
        }

        private void UnSetMapping(string section, string key)
        {
            // -1 marks an unassigned key; the section's JOY is left as it is.
            ControlsIni.IniWriteValue(section, key, "-1");
        }

        /// <summary>
        /// Same as the other overload, but it also writes MIN and MAX for AXLE keys and writes no
        /// INSGUID entry; the wizard saves through this one.
        /// </summary>
        private void SetMapping(ControllerObjectControl deviceobject, Guid controllerguid, string section, string key,
                                string value, string min, string max)
        {
            var ini = new IniFile(_storefolder + controllerguid.ToString() + ".ini");
            ini.IniWriteValue(section, key, value);
            // Save known controllers
            ControlsIni.IniWriteValue("CONTROLLERS", "CON" + deviceobject.ParentDevice.Index, deviceobject.ParentDeviceName);
            ControlsIni.IniWriteValue("CONTROLLERS", "PGUID" + deviceobject.ParentDevice.Index, deviceobject.ParentProductGuid.ToString().ToUpper());
            ControlsIni.IniWriteValue(section, "JOY", deviceobject.ParentDevice.Index.ToString());
            ControlsIni.IniWriteValue(section, key, value);
            if (key == "AXLE")
            {
                ControlsIni.IniWriteValue(section, "MIN", min);
                ControlsIni.IniWriteValue(section, "MAX", max);
            }
            if (!_knownControllers.ContainsKey(controllerguid))
                _knownControllers[controllerguid] = new Dictionary<string, Dictionary<string, string>>();
            if (!_knownControllers[controllerguid].ContainsKey(section))
                _knownControllers[controllerguid].Add(section, new Dictionary<string, string>());
            _knownControllers[controllerguid][section][key] = value;
        }

        /// <summary>
        /// user32 MapVirtualKey; map type 2 turns a virtual-key code into its unshifted character,
        /// or 0 when there is none.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int MapVirtualKey(uint uCode, uint uMapType);

        /// <summary>
        /// Tag marks a drag in progress, so WriteSliderValue skips INI writes for intermediate
        /// values.
        /// </summary>
        private void SliderDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            ((Slider) sender).Tag = true;
        }

        /// <summary>
        /// Clears the drag mark and runs the slider's handler once with the final value, chosen by
        /// the slider's Name; a slider missing from this table throws KeyNotFoundException. The old
        /// value 0 is never read, as the handlers use NewValue.
        /// </summary>
        private void SliderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            var s = (Slider) sender;
            s.Tag = false;
            var finalValue = new RoutedPropertyChangedEventArgs<double>(0, s.Value);

            var action = new Dictionary<string, Action<object, RoutedPropertyChangedEventArgs<double>>>()
            {
                {"SliderFfbGain", SliderFfbGainChanged},
                {"SliderBrakeGamma", SliderBrakeGammaChanged},
                {"SliderFfbFilter", SliderFfbFilterChanged},
                {"WheelDegrees", WheelDegreesChanged},
                {"Xbox360SteerGamma", Xbox360SteerGammaChanged},
                {"Xbox360SteerFilter", Xbox360SteerFilterChanged},
                {"Xbox360SteerSpeedSens", Xbox360SteerSpeedSensChanged},
                {"Xbox360SteerDeadzone", Xbox360SteerDeadzoneChanged},
                {"KeyboardSteeringSpeed", KeyboardSteeringSpeedChanged},
                {"KeyboardSteeringOppositeLock", KeyboardSteeringOppositeLockChanged},
                {"KeyboardSteeringReturnRate", KeyboardSteeringReturnRateChanged}
            };
            action[s.Name](sender, finalValue);
        }

        private void KeyboardSteeringReturnRateChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "STEER_RESET_SPEED");
        }

        private void KeyboardSteeringOppositeLockChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "STEERING_OPPOSITE_DIRECTION_SPEED");
        }

        private void KeyboardSteeringSpeedChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "STEERING_SPEED ");
        }

        /// <summary>
        /// Shared write path: skipped while settings load; the value passes through valuefilter and
        /// is written in dot format unless a drag is in progress. A Tag of null, on a slider never
        /// dragged, counts as no drag. The callback runs even during drags.
        /// </summary>
        private void WriteSliderValue(object sender, RoutedPropertyChangedEventArgs<double> e, string section,
            string key, Func<double, double> valuefilter = null, Action callback = null)
        {
            if (readingsettings) return;
            var dragstarted = (bool?) ((Slider) sender).Tag;
            var intermediary = dragstarted != null && (bool) dragstarted;
            var newvalue = e.NewValue;
            if (valuefilter != null) newvalue = valuefilter(newvalue);
            if (!intermediary) ControlsIni.IniWriteValue(section, key, ACUtility.ToDotString(newvalue));
            if (callback != null) callback();
        }

        /// <summary>
        /// The percentage becomes a fraction and takes a minus sign when InvertFF is set, e.g. 75
        /// is stored as 0.75 or -0.75.
        /// </summary>
        private void SliderFfbGainChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "FF_GAIN", d =>
            {
                d /= 100;
                if (InvertFF) d = -d;
                return d;
            });
        }

        private void SliderFfbFilterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "FILTER_FF");
        }

        private void SliderBrakeGammaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The graph is redrawn on every change, including each step of a drag.
            WriteSliderValue(sender, e, "BRAKES", "GAMMA", null, () => DrawBrakeGraph(e.NewValue));
        }

        private void Xbox360SteerGammaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "STEER_GAMMA");
        }

        private void Xbox360SteerDeadzoneChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "STEER_DEADZONE");
        }

        private void Xbox360SteerSpeedSensChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "SPEED_SENSITIVITY");
        }

        private void Xbox360SteerFilterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "STEER_FILTER");
        }

        /// <summary>
        /// Plots height = seg^v times 30 at 20 points, with x from 12 to 240 in steps of 12 while
        /// seg rises from 0.05 to about 1, so the last point sits about 30 high. Heights are
        /// negative because WPF y grows downward, and gammas below 1 are drawn as 1. For v 2 the
        /// point at x 120 has seg 0.5 and height 7.5.
        /// </summary>
        private void DrawBrakeGraph(double v)
        {
            var myPathGeometry = new StreamGeometry {FillRule = FillRule.EvenOdd};
            if (v < 1) v = 1;
            using (var geometryContext = myPathGeometry.Open())
            {
                geometryContext.BeginFigure(new Point(0, 0), false, false);
                // Line segment
                double seg = 0;
                for (int i = 12; i < 241; i += 12)
                {
                    seg += 0.05;
                    var height = Math.Pow(seg, v)*30;
                    geometryContext.LineTo(new Point(i, -height), true, true);
                }
            }

            myPathGeometry.Freeze();

            BrakeGraph.Data = myPathGeometry;
        }

        /// <summary>
        /// Opens the wizard at its welcome stage and hides the main grid; with _wizardMode set,
        /// object changes go to the wizard.
        /// </summary>
        private void WizardStartButtonClicked(object sender, MouseButtonEventArgs e)
        {
            _wizardMode = true;
            Wizard.Stage = WizardStage.Welcome;
            Wizard.Visibility = Visibility.Visible;
            Maingrid.Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// Keeps the main grid visible exactly when the wizard is not, and _wizardMode in step,
        /// however the wizard was shown or hidden.
        /// </summary>
        private void WizardOnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            Maingrid.Visibility = Wizard.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Hidden;
            _wizardMode = Wizard.Visibility == Visibility.Visible;
        }


        /// <summary>
        /// Focuses the clicked border, so key presses from there bubble up to
        /// ControllerSetupKeyDown.
        /// </summary>
        private void Border_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e) 
            => ((Border) sender).Focus();

        /// <summary>
        /// Clears every box with _loadingsavefile set, so property callbacks skip their writes
        /// during the resets. Then it rebuilds boxes with messages shown and reloads the sliders.
        /// </summary>
        private void ControllerConfigList_OnSaveFileLoaded(object sender, EventArgs e)
        {
            _loadingsavefile = true;
            foreach (var controllerAssignmentBox in _assignmentBoxes) controllerAssignmentBox.Reset(false);
            _loadingsavefile = false;
            SetAssignmentBoxes(true);
            ReadSettingsFromIniFile(true);
        }

        private void ControlsExitButtonClicked(object sender, MouseButtonEventArgs e)
        {
            // Hiding stops polling through IsVisibleChanged before HasClosed is raised.
            Visibility = Visibility.Hidden;
            if (HasClosed != null) HasClosed(this, new EventArgs());
        }

        private void WheelDegreesChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (readingsettings) return;
            // Written directly, not through WriteSliderValue, so it is also written on each step
            // of a drag.
            ControlsIni.IniWriteValue("STEER", "LOCK", e.NewValue.ToString());
        }

        private void ControllerTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Writes the Tag of the selected tab as INPUT_METHOD and enables the wizard only for
            // WHEEL.
            var newmethod = ((TabItem)((TabControl)sender).SelectedItem).Tag.ToString();
            ControlsIni.IniWriteValue("HEADER", "INPUT_METHOD", newmethod);
            btnWizard.IsEnabled = newmethod == "WHEEL";
            
        }

        /// <summary>
        /// Click-to-assign variant: sets the expected type and target from the clicked box and
        /// shows a click prompt. It unhighlights only boxes in the same Grid, so the box's parent
        /// must be a Grid. It sets _manualMode instead of _detectMode, has no prompt for keys and
        /// leaves the axis totals as they are.
        /// </summary>
        private void AssignmentMouseDownManual(object sender, MouseButtonEventArgs e)
        {
            var c = (ControllerAssignmentBox) sender;
            _manualMode = true;

            for (var i = 0; i < ((Grid) c.Parent).Children.Count; i++)
            {
                var item = ((Grid) c.Parent).Children[i];
                if (item.GetType() != typeof (ControllerAssignmentBox)) continue;
                var control = (ControllerAssignmentBox) item;
                if (!(Equals(control, c)) && control.Highlight) control.Highlight = false;
            }
            _expectedType = c.DeviceObjectTypeExpected;
            c.Highlight = true;
            _expectingBox = c;
            _expectedMappingSection = c.IniSection;
            _expectedMappingKey = c.IniKey;
            switch (_expectedType)
            {
                case DeviceObjectType.Axis:
                    ControllerData.Text = "Please click on the axis you'd like to assign to this control";
                    break;
                case DeviceObjectType.Button:
                    ControllerData.Text = "Please click on the button you'd like to assign to this control";
                    break;
                case DeviceObjectType.POV:
                    ControllerData.Text = "Please click on the HAT direction you'd like to assign to this control";
                    break;
                case DeviceObjectType.Axis | DeviceObjectType.Button:
                    ControllerData.Text = "Please click on the axis or the button you'd like to assign to this control";
                    break;
            }
        }
    }
}
