/*
 * Builds the controller setup screen, which maps physical inputs to game controls and stores them
 * in controls.ini and in one ini file per device under the controllers folder. A 50 ms dispatcher
 * timer drives PollDevices. It reads every DirectInput joystick and the first XInput pad,
 * re-enumerates devices every 40 ticks through GetDevices, and passes object changes to
 * ObjectChanged. Clicking an assignment box arms detect mode (_detectMode, _expectingBox and the
 * _expected* fields). The next fitting axis, button, key or pad button is then written through
 * SetMapping or directly to the ini and the mode is cleared by DisableDetection. Sliders,
 * checkboxes and dependency-property callbacks write their values straight back to the ini. The
 * _readingsettings and _loadingsavefile flags stop those write-backs while the screen is being
 * filled from the file.
 */
namespace AC.Launcher.Controls
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using SlimDX.DirectInput;
    using AC.Launcher.Utility;

    using Key = System.Windows.Input.Key;
    using GamepadButtonFlags = SlimDX.XInput.GamepadButtonFlags;

    #endregion

    public partial class ControllerSetupSlimDX : UserControl
    {
        /// <summary>
        /// Static, so every instance and every static property callback reads and writes the same
        /// controls.ini in the user config folder.
        /// </summary>
        private static readonly IniFile ControlsIni =
            new IniFile(AppFolder.UserConfigDir + "controls.ini");

        /// <summary>
        /// Last range read for each pedal axis, with 1 and -1 before any read. SetAssignmentBoxes
        /// and SetControlRange (through its ref parameters) overwrite them; MAX smaller than MIN is
        /// how an inverted pedal is recognised when loading.
        /// </summary>
        private static double _maxThrottle = 1.0;
        private static double _minThrottle = -1.0;
        private static double _maxBrake = 1.0;
        private static double _minBrake = -1.0;
        private static double _maxClutch = 1.0;
        private static double _minClutch = -1.0;
        private static double _maxHandbrake = 1.0;
        private static double _minHandbrake = -1.0;
        /// <summary>
        /// Each of these five bool properties has a static change callback that writes a single ini
        /// key; all except InvertFF skip the write while _loadingsavefile is set.
        /// </summary>
        public static readonly DependencyProperty CombinedKeyboardInputProperty =
            DependencyProperty.Register("CombinedKeyboardInput", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(CombinedKeyboardInputChanged));
        public static readonly DependencyProperty UndersteerEffectProperty =
           DependencyProperty.Register("UndersteerEffect", typeof(bool), typeof(ControllerSetupSlimDX),
                                 new PropertyMetadata(UndersteerEffectChanged));
        public static readonly DependencyProperty UseMouseSteerProperty =
           DependencyProperty.Register("UseMouseSteer", typeof(bool), typeof(ControllerSetupSlimDX),
                                 new PropertyMetadata(UseMouseSteerChanged));
        public static readonly DependencyProperty UseMouseThrottleBrakesProperty =
           DependencyProperty.Register("UseMouseThrottleBrakes", typeof(bool), typeof(ControllerSetupSlimDX),
                                 new PropertyMetadata(UseMouseThrottleBrakesChanged));
        public static readonly DependencyProperty InvertFFProperty =
           DependencyProperty.Register("InvertFF", typeof(bool), typeof(ControllerSetupSlimDX),
                                 new PropertyMetadata(InvertFFChanged));
        public bool CombinedKeyboardInput
        {
            get { return ((bool)GetValue(CombinedKeyboardInputProperty)); }            
            set { SetValue(CombinedKeyboardInputProperty, value); }
        }
        public bool UndersteerEffect
        {
            get { return ((bool)GetValue(UndersteerEffectProperty)); }
            set { SetValue(UndersteerEffectProperty, value); }
        }
        public bool UseMouseSteer
        {
            get { return ((bool)GetValue(UseMouseSteerProperty)); }
            set { SetValue(UseMouseSteerProperty, value); }
        }
        public bool UseMouseThrottleBrakes
        {
            get { return ((bool)GetValue(UseMouseThrottleBrakesProperty)); }
            set { SetValue(UseMouseThrottleBrakesProperty, value); }
        }
        public bool InvertFF
        {
            get { return ((bool)GetValue(InvertFFProperty)); }
            set { SetValue(InvertFFProperty, value); }
        }

        /// <summary>
        /// _axis is sized 64 by 8, so a ParentDeviceIndex of 64 or more or an Index of 8 or more
        /// throws IndexOutOfRangeException here and in the other axis helpers.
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
        /// Keeps a smoothed running total of axis travel per device object, which ObjectChanged
        /// compares against a threshold before accepting an axis during detection.
        /// </summary>
        private int AxisMovement(ControllerObjectControl c, int increment)
        {
            // A LargeTicks of 0 on the object drops the stored total, so the sum starts again from
            // this increment alone.
            if (c.LargeTicks == 0)
            {
                SetAxisMovement(c, 0);
            }
            
            // For example, a jump of 30000 in one event counts as 500 instead, so a single spike
            // cannot pass the detection threshold by itself.
            if (increment > 25000)
            {
                // Glitchy axis value change
                increment = 500;
            }

            // New total is the integer mean of old total and increment, plus the increment. From 0
            // with steps of 2000: (0+2000)/2+2000 = 3000, then (3000+2000)/2+2000 = 4500, then
            // 5250, so steady movement keeps growing the total.
            _axisMovement[c.ParentDeviceIndex, c.Index] = ((_axisMovement[c.ParentDeviceIndex, c.Index] + increment) / 2) + increment;
            return _axisMovement[c.ParentDeviceIndex, c.Index];
        }
        private void SetAxisMovement(ControllerObjectControl c, int value)
        {
            _axisMovement[c.ParentDeviceIndex, c.Index] = value;
        }


        /// <summary>
        /// Property callbacks are static, which is why they use the static ControlsIni and
        /// _loadingsavefile and turn the bool into "1" or "0".
        /// </summary>
        private static void CombinedKeyboardInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }

            ControlsIni.IniWriteValue("ADVANCED", "COMBINE_WITH_KEYBOARD_CONTROL", (bool)e.NewValue ? "1" : "0");
        }

        private static void UndersteerEffectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }

            ControlsIni.IniWriteValue("FF_ENHANCEMENT_2", "UNDERSTEER", (bool)e.NewValue ? "1" : "0");
        }

        /// <summary>
        /// Strips every minus sign from FF_GAIN and adds one back only when InvertFF is true: "0.8"
        /// becomes "-0.8" and "-0.8" stays "-0.8". Unlike the other callbacks it runs even while a
        /// save file is loading.
        /// </summary>
        private static void InvertFFChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var value = ControlsIni.IniReadValue("STEER", "FF_GAIN");

            ControlsIni.IniWriteValue("STEER", "FF_GAIN", (bool)e.NewValue ? "-" + value.Replace("-", "") : value.Replace("-", ""));
        }

        private static void UseMouseSteerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }

            ControlsIni.IniWriteValue("KEYBOARD", "MOUSE_STEER", (bool)e.NewValue ? "1" : "0");
        }

        private static void UseMouseThrottleBrakesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }

            ControlsIni.IniWriteValue("KEYBOARD", "MOUSE_ACCELERATOR_BRAKE", (bool)e.NewValue ? "1" : "0");
        }

        /// <summary>
        /// Win32 MapVirtualKey; with map type 2 it returns the unshifted character for a virtual
        /// key, which is used to give Oem keys a readable name.
        /// </summary>
        [DllImport("user32.dll")]
        static extern uint MapVirtualKey(uint uCode, uint uMapType);

        private DirectInput _di;
        /// <summary>
        /// Static because the static dependency-property callbacks must read it. While true,
        /// property changes made during loading are not written back to controls.ini.
        /// </summary>
        private static bool _loadingsavefile;

        /// <summary>
        /// Language lookup taken from the running App; the strings passed in carry their own "$"
        /// suffixes, which are used as given.
        /// </summary>
        public LanguageDictionary l18n
        {
            get { return ((App) Application.Current).LangDict; }
        }

        private readonly List<ControllerAssignmentBox> _assignmentBoxes;
        private readonly List<Joystick> _devices;
        private readonly GamepadState _xboxpad;
        private readonly List<GameControllerControl> _gameControllers;
        /// <summary>
        /// In-memory copy of the per-device ini files: device instance GUID, then section, then
        /// key, then value. GetKnownControllers fills it and every SetMapping call updates it.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, Dictionary<string, string>>> _knownControllers;

        /// <summary>
        /// Folder holding one "&lt;instance guid&gt;.ini" file per device; the constructor creates
        /// it if it is missing.
        /// </summary>
        private readonly string _storefolder;

        public Dictionary<string, ControllerObjectControl> Assignments;

        /// <summary>
        /// Raised by the exit button after the control hides itself.
        /// </summary>
        public EventHandler HasClosed;

        /// <summary>
        /// True while an assignment box waits for input; ObjectChanged, the key handler and the pad
        /// branch of PollDevices act only while it is set.
        /// </summary>
        private bool _detectMode;
        /// <summary>
        /// Counts DirectInput enumeration failures in GetDevices; above 10 it is logged and reset
        /// to 0.
        /// </summary>
        private int _deviceErrorCount;


        /// <summary>
        /// Section, key and object type of the box being assigned; DisableDetection clears them to
        /// "", "" and None.
        /// </summary>
        private string _expectedMappingKey;
        private string _expectedMappingSection;
        private DeviceObjectType _expectedType;
        /// <summary>
        /// Null outside detect mode, so code that reads it checks _detectMode first.
        /// </summary>
        private ControllerAssignmentBox _expectingBox;

        private IList<DeviceInstance> _gameControllerList;
        private bool _manualMode;
        private Window _parentWindow;
        /// <summary>
        /// Created on the first StartPolling and then stopped and restarted, never replaced.
        /// </summary>
        private DispatcherTimer _pollingtimer;
        /// <summary>
        /// Counts DirectInput exceptions in a row across poll ticks; a successful read sets it back
        /// to 0, and at 40 the device is removed.
        /// </summary>
        private int _retryticks;
        /// <summary>
        /// Poll ticks since the last re-enumeration; at 40 ticks of 50 ms (about 2 seconds)
        /// PollDevices calls GetDevices.
        /// </summary>
        private int _ticks;
        private bool _wizardMode;
        private bool _readingsettings;
        private bool _slidersbound;
        /// <summary>
        /// Space for 64 devices with 8 axes each, indexed by device index and object index.
        /// </summary>
        private readonly int[,] _axis;
        /// <summary>
        /// Not readonly because AssignmentMouseDown replaces it with a new zeroed array whenever an
        /// axis box is armed, so old movement does not count toward the next detection.
        /// </summary>
        private int[,] _axisMovement;

        /// <summary>
        /// Creates the DirectInput instance, the device lists and the pad reader for user index
        /// One. Device discovery is left to the Loaded handler because it needs the parent window.
        /// </summary>
        public ControllerSetupSlimDX()
        {
            _di = new DirectInput();
            _assignmentBoxes = new List<ControllerAssignmentBox>();
            _devices = new List<Joystick>();
            _xboxpad = new GamepadState(SlimDX.XInput.UserIndex.One);
            _gameControllers = new List<GameControllerControl>();
            _knownControllers = new Dictionary<Guid, Dictionary<string, Dictionary<string, string>>>();
            _storefolder = AppFolder.UserConfigDir + "controllers\\";
            Assignments = new Dictionary<string, ControllerObjectControl>();
            _deviceErrorCount = 0;
            _expectedMappingKey = "";
            _expectedMappingSection = "";
            _expectedType = DeviceObjectType.None;
            _axis = new int[64, 8];
            _axisMovement = new int[64, 8];

            InitializeComponent();

            // Forces "." as the decimal separator on this thread, so double.ToString and
            // double.TryParse used with the ini values agree with the dotted numbers in
            // controls.ini.
            Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator = ".";
            if (!Directory.Exists(_storefolder))
            {
                Directory.CreateDirectory(_storefolder);
            }

            PreviewKeyDown += ControllerSetupKeyDown;
            // Order matters: GetDevices returns at once without _parentWindow, which it needs for
            // the cooperative-level window handle. ControlConfigLoaded needs the devices to enable
            // the wizard and match assignments, and the devices are released afterwards until
            // polling starts.
            Loaded += (sender, args) => {
                          _parentWindow = Window.GetWindow(this);
                          GetKnownControllers();
                          GetDevices();
                          ControlConfigLoaded(sender, args);
                          ReleaseDevices();
                      };
            // Polling runs only while the screen is visible; StopPolling also unacquires every
            // device.
            IsVisibleChanged += (sender, args) => {
                                    Trace.WriteLine(DateTime.Now + " - Controls setup: " + Visibility);
                                    if (Visibility == Visibility.Visible)
                                    {
                                        StartPolling();
                                    }
                                    else
                                    {
                                        StopPolling();
                                    }
                                };
            // The wizard overlay hides the main grid while visible, and its save event writes its
            // results through WizardSave.
            Wizard.IsVisibleChanged += WizardOnIsVisibleChanged;
            Wizard.WizardSave += WizardSave;
        }


        /// <summary>
        /// Rebuilds the joystick side of every assignment box from controls.ini, and fills keyboard
        /// and pad boxes along the way. It matches each saved CONn entry to a connected controller
        /// with the same name and index, then links saved axes and buttons to the live device
        /// objects. Problems are collected in one message for ControlsError when displaymessage is
        /// true.
        /// </summary>
        public void SetAssignmentBoxes(bool displaymessage)
        {
            // Boxes add themselves through AssignmentBoxRegister, so a call before any has
            // registered does nothing.
            if (_assignmentBoxes.Count == 0)
            {
                return;
            }
            // Keyboard and pad assignments depend only on the ini, not on connected devices, so
            // they are filled first.
            LoadKeyboardAssignments();
            LoadXboxAssignments();

            // CONTROLLERS holds CONn=name and PGUIDn=guid pairs; only keys starting with "CON" are
            // treated as controllers below.
            var controllers = ControlsIni.GetKeys("CONTROLLERS");
            var s = "";

            // With no controllers at all, the prompt is raised only when the input method is
            // WHEEL; keyboard and pad setups need none.
            if (controllers.Count == 0)
            {
                s = "Please configure your controls before proceeding.";
                if (ControlsIni.IniReadValue("HEADER", "INPUT_METHOD") == "WHEEL")
                {
                    if (ControlsError != null && displaymessage)
                    {
                        ControlsError(this,
                                      new ControllerErrorEventHandlerArgs {
                                          ErrorMessage = s
                                      });
                    }
                }
            }

            var currentconfigs = new List<string>();
            // For CON2 the index is "2"; every section whose JOY is "2" belongs to it, and its
            // boxes get that device index and name.
            foreach (var f in controllers.Where(f => f.StartsWith("CON")))
            {
                // find any relevant sections that have this controller mapped
                var readno = false;
                var cindex = f.Replace("CON", "");
                var cname = ControlsIni.IniReadValue("CONTROLLERS", f);
                var categories = ControlsIni.GetCategories();
                foreach (var cat in categories)
                {
                    var joyname = ControlsIni.IniReadValue(cat, "JOY");
                    var def = joyname == cindex;
                    // Once any section matches, readno stays true for the rest of the categories,
                    // so one mapped section is enough to keep the controller.
                    readno = readno == false ? def : readno;

                    foreach (var assignment in _assignmentBoxes.Where(a => a.IniSection == cat && def))
                    {
                        assignment.DeviceIndex = int.Parse(cindex);
                        assignment.DeviceName = cname;
                    }
                }
                if (readno)
                {
                    currentconfigs.Add(f);
                }
            }
            // Only controllers that at least one section still refers to are loaded or reported as
            // missing.
            if (currentconfigs.Count > 0)
            {
                foreach (var controller in currentconfigs)
                {
                    var controllerIndex = controller.Replace("CON", "");
                    var controllerName = ControlsIni.IniReadValue("CONTROLLERS", controller);
                    var controllerguid = ControlsIni.IniReadValue("CONTROLLERS", "PGUID" + controllerIndex);

                    // Matching needs both the DirectInput instance name and the position index, so
                    // the same model plugged into a different slot is not matched.
                    GameControllerControl found =
                        _gameControllers.Find(
                            d =>
                            d.Device.Information.InstanceName == controllerName && d.Index.ToString() == controllerIndex);
                    if (found != null)
                    {
                        var index = found.Index;

                        if (index.ToString() == controllerIndex)
                        {
                            // Setting the Inverted, Combined and Shifter properties below would
                            // otherwise run their callbacks, swapping MAX and MIN or rewriting
                            // ranges in controls.ini while they are only being read.
                            _loadingsavefile = true;
                            // Boxes that already hold a device object are left alone, so repeated
                            // calls do not assign the same box twice.
                            foreach (ControllerAssignmentBox assignment in
                                _assignmentBoxes.FindAll(d => d.AssignedDeviceObject == null))
                            {
                                if (assignment.DeviceName != controllerName || assignment.DeviceIndex.ToString() != controllerIndex)
                                {
                                    continue;
                                }

                                // The saved value: BeldelixAxisOrder for an AXLE key, or the
                                // button index for the button keys below.
                                var controlToAssign = ControlsIni.IniReadValue(assignment.IniSection, assignment.IniKey);
                                
                                switch (assignment.IniKey)
                                {
                                    case "AXLE":
                                        // Axes were saved by BeldelixAxisOrder (see ObjectChanged);
                                        // buttons are matched by index below.
                                        var axisFound = found.ListAxes.Find(axis => axis.BeldelixAxisOrder.ToString() == controlToAssign);
                                        if (axisFound != null)
                                        {
                                            assignment.DeviceObject = "Axis " + (axisFound.Index + 1);
                                            assignment.AssignedDeviceObject = axisFound;
                                            axisFound.AssignedTo.Add(assignment);
                                            assignment.DeviceGuid = axisFound.ParentDeviceGuid;
                                            assignment.UpdateActivityMarker();
                                        }
                                        // Inversion is not stored separately: a minus sign in
                                        // SCALE or MAX smaller than MIN is read back as the
                                        // inverted state.
                                        if (assignment.IniSection == "STEER")
                                        {
                                            InvertedSteer = ControlsIni.IniReadValue("STEER", "SCALE").Contains("-");
                                        }

                                        if (assignment.IniSection == "THROTTLE")
                                        {
                                            // For example, MAX -1 and MIN 1 gives InvertedThrottle
                                            // true; the static fields keep these numbers for later
                                            // range work.
                                            _maxThrottle = ControlsIni.IniReadDouble("THROTTLE", "MAX");
                                            _minThrottle = ControlsIni.IniReadDouble("THROTTLE", "MIN");
                                            InvertedThrottle = _maxThrottle < _minThrottle;
                                            var throttleandbrakecommoninput =
                                                ControlsIni.IniReadValue("THROTTLE", "JOY") ==
                                                ControlsIni.IniReadValue("BRAKES", "JOY");
                                            var throttleandbrakecommonaxle =
                                                ControlsIni.IniReadValue("THROTTLE", "AXLE") ==
                                                ControlsIni.IniReadValue("BRAKES", "AXLE");
                                            // Throttle and brakes count as combined only when both
                                            // JOY and AXLE are equal, that is, one axis drives
                                            // both pedals.
                                            CombinedThrottle = (throttleandbrakecommoninput
                                                                    ? throttleandbrakecommonaxle
                                                                    : false);
                                        }
                                        if (assignment.IniSection == "CLUTCH")
                                        {
                                            _maxClutch = ControlsIni.IniReadDouble("CLUTCH", "MAX");
                                            _minClutch = ControlsIni.IniReadDouble("CLUTCH", "MIN");
                                            InvertedClutch = _maxClutch < _minClutch;
                                        }

                                        if (assignment.IniSection == "HANDBRAKE")
                                        {
                                            _maxHandbrake = ControlsIni.IniReadDouble("HANDBRAKE", "MAX");
                                            _minHandbrake = ControlsIni.IniReadDouble("HANDBRAKE", "MIN");
                                            InvertedHandbrake = _maxHandbrake < _minHandbrake;
                                        }
                                        if (assignment.IniSection == "BRAKES")
                                        {
                                            _maxBrake = ControlsIni.IniReadDouble("BRAKES", "MAX");
                                            _minBrake = ControlsIni.IniReadDouble("BRAKES", "MIN");
                                            InvertedBrakes = (_maxBrake < _minBrake);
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
                                        // Every shifter key re-reads ACTIVE, so loading any gear
                                        // refreshes the checkbox.
                                        if (assignment.IniSection == "SHIFTER")
                                        {
                                            ShifterEnabled = ControlsIni.IniReadValue("SHIFTER", "ACTIVE") == "1";
                                        }
                                        // Buttons are matched by Index; "3" links to the button
                                        // whose Index is 3, shown as "Button 4".
                                        var buttonFound =
                                            found.ListButtons.Find(buttons => buttons.Index.ToString() == controlToAssign);
                                        if (buttonFound != null)
                                        {
                                            assignment.DeviceObject = "Button " + (buttonFound.Index + 1);
                                            assignment.AssignedDeviceObject = buttonFound;
                                            buttonFound.AssignedTo.Add(assignment);
                                            assignment.DeviceGuid = buttonFound.ParentDeviceGuid;
                                            assignment.UpdateActivityMarker();
                                        }
                                        break;
                                }
                            }
                            // Cleared before the next controller is examined, so the flag only
                            // covers assignments made for a matched device.
                            _loadingsavefile = false;
                        }
                        else
                        {
                            var previousmessages = s;
                            s = previousmessages + "Found " + controllerName + " different position - it was expected at position " + controllerIndex + ".\n\n";
                        }
                    }
                    else
                    {
                        // The per-controller notes build up in s and are shown together, separated
                        // by blank lines.
                        s = s + controllerName + " not connected.\n\n";
                    }
                }
                if (s.Length > 0 && displaymessage)
                {
                    if (ControlsError != null && displaymessage)
                    {
                        ControlsError(this, new ControllerErrorEventHandlerArgs {ErrorMessage = s});
                    }
                }
            }
            else
            {
                if (displaymessage)
                {
                    Trace.WriteLine("No controllers with assigned controls defined in controls.ini");
                }
                // Reached when no controller is referred to by any section; the message then
                // depends only on the chosen input method.
                s = "Please configure your controls before proceeding.";
                var output = ControlsIni.IniReadValue("HEADER", "INPUT_METHOD");
                switch (output)
                {
                    case "KEYBOARD":
                        s = "Input method set to keyboard.";
                        break;
                    case "X360":
                        s = "Input method set to XBOX 360 gamepad.";
                        break;
                }
               
                if (ControlsError != null && displaymessage)
                {
                    ControlsError(this, new ControllerErrorEventHandlerArgs {ErrorMessage = s});
                }
            }
        }

        /// <summary>
        /// The CLR setters run only when code assigns the property; WPF bindings call SetValue
        /// directly and reach only the change callback.
        /// </summary>
        public bool InvertedSteer
        {
            get { return ((bool)GetValue(InvertedSteeringProperty)); }
            set { SetValue(InvertedSteeringProperty, value); }
        }
        /// <summary>
        /// Refreshes the throttle box marker after the change so it shows the new direction right
        /// away.
        /// </summary>
        public bool InvertedThrottle
        {
            get { return ((bool)GetValue(InvertedThrottleProperty)); }
            set
            {
                SetValue(InvertedThrottleProperty, value);
                AxisThrottle.UpdateActivityMarker();
            }
        }
        public bool InvertedBrakes
        {
            get { return ((bool)GetValue(InvertedBrakesProperty)); }
            set
            {
                SetValue(InvertedBrakesProperty, value);
                AxisBrakes.UpdateActivityMarker();
            }
        }
        public bool InvertedClutch
        {
            get { return ((bool)GetValue(InvertedClutchProperty)); }
            set
            {
                SetValue(InvertedClutchProperty, value);
                AxisClutch.UpdateActivityMarker();
            }
        }
        public bool InvertedHandbrake
        {
            get { return ((bool)GetValue(InvertedHandbrakeProperty)); }
            set
            {
                SetValue(InvertedHandbrakeProperty, value);
                AxisHandbrake.UpdateActivityMarker();
            }
        }
        public bool CombinedThrottle
        {
            get { return ((bool)GetValue(CombinedThrottleProperty)); }
            set { SetValue(CombinedThrottleProperty, value); }
        }
        public bool ShifterEnabled
        {
            get { return ((bool)GetValue(ShifterEnabledProperty)); }
            set { SetValue(ShifterEnabledProperty, value); }
        }

        /// <summary>
        /// Callback writes SHIFTER ACTIVE as "1" or "0" unless a save file is loading.
        /// </summary>
        public static readonly DependencyProperty ShifterEnabledProperty =
            DependencyProperty.Register("ShifterEnabled", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(ShifterEnabledChanged));

        private static void ShifterEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }

            ControlsIni.IniWriteValue("SHIFTER", "ACTIVE", (bool)e.NewValue ? "1" : "0");
        }

        public static readonly DependencyProperty CombinedThrottleProperty =
            DependencyProperty.Register("CombinedThrottle", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(CombinedThrottleChanged));

        /// <summary>
        /// Switches throttle and brakes between one shared axis and two separate axes. On, it fixes
        /// both ranges and locks the range sliders. Off, it writes MIN back to ±1 according to each
        /// inversion flag and unlocks them.
        /// </summary>
        private static void CombinedThrottleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }

            var parent = (ControllerSetupSlimDX)d;
            var combiningInput = (bool)e.NewValue;

            if (combiningInput)
            {
                // The new value is already set while this runs, so these assignments go into
                // InvertedCheckboxChanged through its combined branch before the fixed values
                // below are written.
                parent.InvertedThrottle = true;
                parent.InvertedBrakes = false;

                // Fixed combined layout: both MIN 0.0001, THROTTLE MAX -1 and BRAKES MAX 1, so
                // each pedal uses one direction of the shared axis.
                ControlsIni.IniWriteValue("THROTTLE", "MIN", "0.0001");
                ControlsIni.IniWriteValue("BRAKES", "MIN", "0.0001");

                ControlsIni.IniWriteValue("THROTTLE", "MAX", "-1");
                ControlsIni.IniWriteValue("BRAKES", "MAX", "1");

                // Gamepad controls option: combine throttle and brakes
                parent.LimitsThrottle.UpperValue = 100;
                // The sliders are shown at full travel and disabled, because extractControlRange
                // does not write ranges for a combined axis.
                parent.LimitsThrottle.LowerValue = 0;
                parent.LimitsBrakes.UpperValue = 100;
                parent.LimitsBrakes.LowerValue = 0;

                // Disabled sliders keep the user from dragging them while the fixed combined
                // ranges are in force.
                parent.LimitsThrottle.IsEnabled = false;
                parent.LimitsBrakes.IsEnabled = false;
            }
            else
            {
                // Only MIN is rewritten when combining is turned off; an inverted pedal gets MIN
                // 1, the others -1.
                ControlsIni.IniWriteValue("THROTTLE", "MIN",
                                          parent.InvertedThrottle
                                              ? "1"
                                              : "-1");
                ControlsIni.IniWriteValue("BRAKES", "MIN",
                                          parent.InvertedBrakes
                                              ? "1"
                                              : "-1");

                parent.LimitsThrottle.IsEnabled = true;
                parent.LimitsBrakes.IsEnabled = true;
            }
            parent.AxisThrottle.UpdateActivityMarker();
            parent.AxisBrakes.UpdateActivityMarker();
        }

        /// <summary>
        /// The registered name decides the ini section: InvertedCheckboxChanged strips "Inverted"
        /// and upper-cases the rest, so "InvertedSteer" maps to STEER. Renaming one breaks that
        /// mapping.
        /// </summary>
        public static readonly DependencyProperty InvertedSteeringProperty =
            DependencyProperty.Register("InvertedSteer", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(InvertedCheckboxChanged));

        public static readonly DependencyProperty InvertedThrottleProperty =
            DependencyProperty.Register("InvertedThrottle", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(InvertedCheckboxChanged));

        public static readonly DependencyProperty InvertedBrakesProperty =
            DependencyProperty.Register("InvertedBrakes", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(InvertedCheckboxChanged));

        public static readonly DependencyProperty InvertedClutchProperty =
            DependencyProperty.Register("InvertedClutch", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(InvertedCheckboxChanged));

        public static readonly DependencyProperty InvertedHandbrakeProperty =
            DependencyProperty.Register("InvertedHandbrake", typeof(bool), typeof(ControllerSetupSlimDX),
                                        new PropertyMetadata(InvertedCheckboxChanged));


        /// <summary>
        /// Shared by all five inversion properties. STEER only flips SCALE. A combined throttle and
        /// brake pair keeps exactly one pedal inverted and rewrites the fixed combined range. Any
        /// other axis has its MAX and MIN swapped in controls.ini and its slider reloaded.
        /// </summary>
        private static void InvertedCheckboxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (_loadingsavefile)
            {
                return;
            }
            var parent = (ControllerSetupSlimDX) d;
            // For example "InvertedBrakes" becomes "BRAKES", which is both the switch case and the
            // controls.ini section used below.
            var controltoset = e.Property.Name.Replace("Inverted", "").ToUpper();
            var dvalue = (bool) e.NewValue;

            RangeSlider sliderobject = null;
            switch (controltoset)
            {
                // Steering has no range slider; the direction lives only in SCALE, "-1" or "1".
                case "STEER":
                    ControlsIni.IniWriteValue("STEER", "SCALE", (bool) e.NewValue ? "-1" : "1");
                    parent.AxisSteering.Inverted = dvalue;
                    parent.AxisSteering.UpdateActivityMarker();
                    return;
                case "THROTTLE":
                    parent.AxisThrottle.Inverted = dvalue;
                    sliderobject = parent.LimitsThrottle;
                    break;
                case "BRAKES":
                    parent.AxisBrakes.Inverted = dvalue;
                    sliderobject = parent.LimitsBrakes;
                    break;
                case "CLUTCH":
                    parent.AxisClutch.Inverted = dvalue;
                    sliderobject = parent.LimitsClutch;
                    break;
                case "HANDBRAKE":
                    parent.AxisHandbrake.Inverted = dvalue;
                    sliderobject = parent.LimitsHandbrake;
                    break;
            }
            // Setting the other property here re-enters this callback for that property, which
            // runs the same combined branch again before returning.
            if (parent.CombinedThrottle)
            {
                if (controltoset == "THROTTLE" && parent.InvertedThrottle)
                {
                    // mutually exclusive
                    parent.InvertedBrakes = false;
                }
                if (controltoset == "BRAKES" && parent.InvertedBrakes)
                {
                    parent.InvertedThrottle = false;
                }

                // If both end up false, the throttle is inverted again, so the shared axis keeps
                // one pedal on each side.
                if (!parent.InvertedBrakes && !parent.InvertedThrottle)
                {
                    parent.InvertedThrottle = true;
                }
               
                #region Combined Control Settings

                // Only MAX carries the direction in combined mode, for example THROTTLE MAX -1
                // with BRAKES MAX 1.
                ControlsIni.IniWriteValue("THROTTLE", "MIN", "0.0001");
                ControlsIni.IniWriteValue("BRAKES", "MIN", "0.0001");

                ControlsIni.IniWriteValue("THROTTLE", "MAX", parent.InvertedThrottle ? "-1" : "1");
                ControlsIni.IniWriteValue("BRAKES", "MAX", parent.InvertedBrakes ? "-1" : "1");

                #endregion
            }
            else
            {
                // A swap turns MAX 1, MIN -1 into MAX -1, MIN 1. Doing it again restores the
                // original, so toggling twice leaves the range as it was.
                double curmax = ControlsIni.IniReadDouble(controltoset, "MAX");
                double curmin = ControlsIni.IniReadDouble(controltoset, "MIN");

                ControlsIni.IniWriteValue(controltoset, "MAX", curmin.ToDotString());
                ControlsIni.IniWriteValue(controltoset, "MIN", curmax.ToDotString());
                // read the userdefined values and inverse the values
                if (sliderobject != null)
                {
                    // SetControlRange re-reads the swapped values from the ini, overwriting curmin
                    // and curmax, and moves the slider thumbs to match.
                    SetControlRange(sliderobject, controltoset, ref curmin, ref curmax);
                }
            }

            // All four pedal markers are refreshed because combined mode may have changed the
            // other pedal too.
            parent.AxisThrottle.UpdateActivityMarker();
            parent.AxisBrakes.UpdateActivityMarker();
            parent.AxisClutch.UpdateActivityMarker();
            parent.AxisHandbrake.UpdateActivityMarker();
        }


        /// <summary>
        /// Receives every object change from the connected controllers. The wizard gets the change
        /// first. Otherwise it only updates activity markers, or in detect mode checks the object
        /// against the armed box, handles duplicates and saves the assignment.
        /// </summary>
        private void ObjectChanged(object sender, ControllerEventArgs e)
        {
            var c = (ControllerObjectControl) sender;

            if (_wizardMode)
            {
                Wizard.WizardObjectChanged(c, e);
                return;
            }

            // Outside detect mode a change is only shown on the boxes this object is assigned to.
            if (!_detectMode)
            {
                if (c.AssignedTo != null)
                {
                    c.UpdateAssignmentBoxes(e.NewValue);
                }
            }
            else
            {
                // A button reaching 0 is a release; only presses can assign a button.
                if (_expectedType == DeviceObjectType.Button && c.CurrentValue == 0)
                {
                    return;
                }
                
                // Boxes armed for a key or a pad input take their value from the key handler or
                // the pad polling, so joystick input is ignored for them.
                if (_expectingBox.DeviceObjectTypeExpected == DeviceObjectType.XboxAxis ||
                    _expectingBox.DeviceObjectTypeExpected == DeviceObjectType.XboxButton ||
                    _expectingBox.DeviceObjectTypeExpected == DeviceObjectType.Key)
                {
                    return;
                }

                // Accepted only when every bit of the object's type is in the expected type; an
                // "Axis | Button" box accepts either an axis or a button.
                if ((e.ObjectType & _expectedType) == e.ObjectType)
                {
                    //quick hack for the inverted axis when making mapping with DirectInput
                    if (e.Initialized && e.ObjectType == DeviceObjectType.Axis)
                    {
                        return;
                    }

                    if (e.ObjectType == DeviceObjectType.Axis)
                    {
                        // filter out the small button movements
                        
                        var delta = Math.Abs(e.OldValue - e.NewValue);
                        AxisMovement(c, delta);
                        // Gamepads need 15000; other devices need 3000 for steering and 6000 for
                        // any other section. For example, a pedal moved in steps of 2000 on a
                        // wheel passes on the fourth change (3000, 4500, 5250, 5625, 5812, 6906
                        // ...) only once the total reaches 6000.
                        var minimum = (((Device) c.ParentDevice.Device).Information.Type == DeviceType.Gamepad) ? 15000 : 3000;

                        if (_expectedMappingSection.ToLower() != "steer" &&
                            ((Device)c.ParentDevice.Device).Information.Type != DeviceType.Gamepad)
                        {
                            minimum += 3000;
                        }
                        var total = AxisMovement(c);

                        if (total < minimum)
                        {
                            return;
                        }
                    }

                    // Searches for another box already holding this device and object index with
                    // the same type. Boxes in the same section do not count, and throttle and
                    // brakes may share an axis. A shifter gear may reuse a gear-up or gear-down
                    // button, and the other way round.
                    ControllerAssignmentBox found =
                        _assignmentBoxes.Find(
                            d =>
                            d.AssignedDeviceObject != null &&
                            d.AssignedDeviceObject.ParentDeviceIndex == c.ParentDeviceIndex && d.AssignedDeviceObject.Index == c.Index &&
                            d.DeviceObjectTypeExpected == e.ObjectType && d.IniSection != _expectingBox.IniSection &&
                            !(_expectingBox.IniSection == "THROTTLE" && d.IniSection == "BRAKES") &&
                            !(_expectingBox.IniSection == "BRAKES" && d.IniSection == "THROTTLE") &&
                            (!(_expectingBox.IniSection == "SHIFTER") || (d.IniSection != "SHIFTER" &&
                                                                          (d.IniSection != "GEARUP" &&
                                                                           d.IniSection != "GEARDN"))) &&
                            (!(d.IniSection == "SHIFTER") || ((_expectingBox.IniSection != "GEARUP" &&
                                                               _expectingBox.IniSection != "GEARDN"))));

                    // A duplicate blocks the assignment until the user confirms by repeating the
                    // input.
                    if (found != null)
                    {
                        var changeOccurred = false;

                        var labeltext = FindLabelText(found, SecondaryAssignmentLabels);

                        Trace.WriteLine("CS: OCC f: " + found.AssignedDeviceObject.GetHashCode() + " s: " + c.GetHashCode() + " -- " + found.AssignedDeviceObject.DeviceInstanceGuid);

                        ControllerData.Text = e.ObjectType + " " + (e.DeviceObjectIndex + 1) + " " + l18n["is already assigned$ALREADY_ASSIGNED"];
                        ControllerData.Text += (!string.IsNullOrEmpty(labeltext) ? " to \"" + labeltext + "\"" : "");

                        // Each new press of an already used button counts one attempt.
                        if (_expectedType == DeviceObjectType.Button && c.CurrentValue > 0)
                        {
                            attemptcount++;
                            ControllerData.Text += "\n\n";
                            ControllerData.Text += l18n["Press again to re-assign."];
                            Trace.WriteLine("CS: OW  " +
                                found.DeviceGuid + " (" + found.DeviceName + ") " + e.DeviceIndex + ":" +
                                   e.DeviceObjectIndex);
                        }

                        // On the second counted press the other box is cleared and assignment
                        // continues; otherwise the method returns and only the warning stays on
                        // screen.
                        if (attemptcount > 1)
                        {
                            attemptcount = 0;
                            // let the user re-assign this button
                            Trace.WriteLine("CS: OWD " +
                                found.DeviceGuid + " (" + found.DeviceName + ") " + e.DeviceIndex + ":" +
                                   e.DeviceObjectIndex);
                            found.Reset(true);
                            changeOccurred = true;
                        }
                        
                        if (!changeOccurred)
                        { 
                            return;
                        }
                    }

                    // Clears the armed box before filling it, so no old device data remains.
                    _expectingBox.Reset(true);
                    // An expected type of "Axis, Button" splits into ["Axis","Button"]. If the key
                    // holds one name per flag in the same order, such as "A|B", a button picks
                    // "B"; with a count mismatch the key is kept as it is.
                    var def = _expectedType.ToString().Replace(" ", "").Split(',');
                    var existingnames = _expectedMappingKey.Split('|');
                    if (def.Length == existingnames.Length)
                    {
                        _expectedMappingKey = existingnames[Array.IndexOf(def, e.ObjectType.ToString())];
                    }
                    // Axes are stored by BeldelixAxisOrder unless it is -1; other objects are
                    // stored by their index. SetAssignmentBoxes looks axes up by BeldelixAxisOrder,
                    // so both places must follow the same rule.
                    var useorder = e.ObjectType == DeviceObjectType.Axis &&
                                   c.BeldelixAxisOrder != -1
                                       ? c.BeldelixAxisOrder.ToString()
                                       : e.DeviceObjectIndex.ToString();

                    ControllerData.Text = e.ObjectType + " " + (e.DeviceObjectIndex + 1) + " " + l18n["assigned"];

                    // Both the index and the GUID of the parent device are kept; RemoveDevice uses
                    // the GUID to mark boxes as disconnected.
                    _expectingBox.DeviceIndex = e.DeviceIndex;
                    _expectingBox.DeviceGuid = c.ParentDeviceGuid;
                    _expectingBox.DeviceObjectIndex = e.DeviceObjectIndex;
                    _expectingBox.DeviceName = c.ParentDeviceName;
                    _expectingBox.DeviceObjectOrder = useorder;
                    _expectingBox.Highlight = false;
                    _expectingBox.DeviceObject = e.ObjectType + " " + (e.DeviceObjectIndex + 1);
                    _expectingBox.AssignedDeviceObject = c;
                    // A new axis starts from a plain range: SCALE 1 for steering, MAX 1 and MIN -1
                    // for pedals, and inversion off.
                    switch (_expectingBox.IniSection)
                    {
                        case "STEER":
                            InvertedSteer = false;
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "SCALE", 1.0);
                            break;
                        case "THROTTLE":
                            LimitsThrottle.ResetValues();
                            // The property is reset before MAX and MIN are written, because its
                            // callback may swap the ini values; the writes that follow set the
                            // final range.
                            InvertedThrottle = false;
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MAX", 1.0);
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MIN", -1.0);                            
                            break;
                        case "BRAKES":
                            LimitsBrakes.ResetValues();
                            InvertedBrakes = false;
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MAX", 1.0);
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MIN", -1.0);
                            break;
                        case "CLUTCH":
                            LimitsClutch.ResetValues();
                            InvertedClutch = false;
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MAX", 1.0);
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MIN", -1.0);
                            break;
                        case "HANDBRAKE":                            
                            LimitsHandbrake.ResetValues();
                            InvertedHandbrake = false;
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MAX", 1.0);
                            ControlsIni.IniWriteValue(_expectingBox.IniSection, "MIN", -1.0);
                            // The handbrake has an axis box and a button box; assigning one kind
                            // clears the other, so only one source stays assigned.
                            if (_expectedType == DeviceObjectType.Button)
                            {
                                AxisHandbrake.Reset(true);
                            }
                            if (_expectedType == DeviceObjectType.Axis)
                            {
                                ButtonHandbrake.Reset(true);
                            }
                            
                            break;
                    }

                    // Links the object back to the box, so later changes of this object update the
                    // box through UpdateAssignmentBoxes.
                    c.AssignedTo.Add(_expectingBox);
                    // The combine checkbox follows the assignments: ticked only when throttle and
                    // brakes point to the same device object.
                    if (AxisThrottle.AssignedDeviceObject != null && AxisBrakes.AssignedDeviceObject != null)
                    {
                        CombineThrottle.IsChecked = (AxisThrottle.AssignedDeviceObject == AxisBrakes.AssignedDeviceObject);
                    }

                    // Persists the mapping in the device file and controls.ini before detect mode
                    // ends and the _expected* fields are cleared.
                    SetMapping(c,
                               c.ParentDeviceGuid,
                               _expectedMappingSection,
                               _expectedMappingKey,
                               useorder);
                    DisableDetection();
                }
            }
        }

        /// <summary>
        /// One counter shared by the joystick, keyboard and pad duplicate checks; it is set back to
        /// 0 whenever a reassignment is confirmed.
        /// </summary>
        private int attemptcount = 0;

        /// <summary>
        /// Leaves detect mode; an armed box that never got an assignment is reset, so it shows no
        /// leftover detection state.
        /// </summary>
        private void ExitAssignmentMode(bool cleartext = true)
        {
            if (_expectingBox == null)
            {
                 return;
            }
            _expectingBox.Highlight = false;
            if (!_expectingBox.IsAssigned)
            {
                _expectingBox.Reset(true);
            }

            DisableDetection(cleartext);
        }

        /// <summary>
        /// Handles key presses only while detection is armed. Escape cancels; any other allowed key
        /// is stored for a box that expects a keyboard key.
        /// </summary>
        private void ControllerSetupKeyDown(object sender, KeyEventArgs e)
        {
            if (!_detectMode)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                ExitAssignmentMode();
                e.Handled = true;
                return;
            }

            // Function, editing and lock keys cannot be assigned; pressing one leaves detection
            // armed.
            Key[] notAllowedKeys = {
                                       Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10,
                                       Key.F11, Key.F12, Key.Home, Key.End, Key.Insert, Key.Delete, Key.Enter, Key.PageUp,
                                       Key.PageDown, Key.NumLock, Key.CapsLock, Key.Scroll, Key.PrintScreen, Key.Back
                                   };
            if (_expectingBox.DeviceObjectTypeExpected == DeviceObjectType.Key)
            {
                if (Array.IndexOf(notAllowedKeys, e.Key) != -1)
                {
                    return;
                }
                // With Alt held WPF reports Key.System and puts the real key in SystemKey, so that
                // key is used instead.
                var keyToProcess = e.Key == Key.System ? e.SystemKey : e.Key;
                var vkey = KeyInterop.VirtualKeyFromKey(keyToProcess);
                // Stored as a hex virtual-key code, for example the A key (0x41) gives "0x41".
                var formatted = "0x" + vkey.ToString("X");
                // A key counts as taken if another KEYBOARD-section box has the same code, or a
                // KEY box in another section does.
                ControllerAssignmentBox found =
                    _assignmentBoxes.Find(d => d.IniSection == "KEYBOARD" && d.IniValue == formatted && d.IniKey != _expectingBox.IniKey) ??
                    _assignmentBoxes.Find(d => d.IniSection != _expectingBox.IniSection && d.IniValue == formatted && d.IniKey == "KEY");

                // Oem keys have unhelpful WPF names, so the character from MapVirtualKey is shown
                // for them instead.
                var ch = MapVirtualKey((uint)vkey, 2u);
                var keyname = keyToProcess.ToString();
                var chkeyname = Convert.ToChar(ch).ToString(CultureInfo.CreateSpecificCulture("en-US"));
                // Digit keys are named D0 to D9 in WPF; "D5" is shown as "5".
                if (keyToProcess >= Key.D0 && keyToProcess <= Key.D9)
                {
                    keyname = keyname.TrimStart('D');
                }
                if (found != null)
                {
                    bool changeOccurred = false;
                    var labeltext = FindLabelText(found, SecondaryAssignmentLabels);

                    ControllerData.Text = "The " + (keyname.Contains("Oem")
                                                           ? chkeyname
                                                           : keyname) + " key is already assigned";
                    ControllerData.Text += (!string.IsNullOrEmpty(labeltext) ? " to \"" + labeltext + "\"" : "");
                    ControllerData.Text += "\n\n";
                    ControllerData.Text += l18n["Press again to re-assign."];
                    // As with buttons, the second press of a key that is already used clears the
                    // other box and assigns the key here.
                    attemptcount++;
                    if (attemptcount > 1)
                    {
                        attemptcount = 0;
                        // let the user re-assign this button
                        found.Reset(true);
                        changeOccurred = true;
                    }
                    if (!changeOccurred)
                    {
                        return;
                    }
                }
                _expectingBox.Highlight = false;
                _expectingBox.DeviceObject = (keyname.Contains("Oem") ? chkeyname : keyname);
                _expectingBox.DeviceName = "Keyboard";
                _expectingBox.IniValue = formatted;
                // Written as the hex code, a semicolon and the WPF key name, for example "0x41;
                // A".
                ControlsIni.IniWriteValue(_expectingBox.IniSection, _expectingBox.IniKey, formatted + "; " + e.Key);
                DisableDetection();
                e.Handled = true;
            }
        }

        public event ControllerErrorEventHandler ControlsError;

        /// <summary>
        /// Does nothing while hidden; the visibility handler calls it again when the control is
        /// shown.
        /// </summary>
        public void StartPolling()
        {
            if (Visibility != Visibility.Visible)
            {
                return;
            }

            if (_pollingtimer != null)
            {
                _pollingtimer.Start();
            }
            else
            {
                // 0.05 s per tick; the 40-tick counters in PollDevices therefore mean about 2
                // seconds.
                _pollingtimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(0.05)};
                _pollingtimer.Tick += PollDevices;
                _pollingtimer.Start();
            }
        }

        /// <summary>
        /// Stops polling and unacquires every joystick.
        /// </summary>
        public void StopPolling()
        {
            if (_pollingtimer != null)
            {
                _pollingtimer.Stop();
            }
            ReleaseDevices();
        }

        /// <summary>
        /// Writes one wizard result to controls.ini and the device file. "NONE" means take the
        /// value from the device object: BeldelixAxisOrder for axes, the index otherwise. A missing
        /// wizard assignment only sets the key to -1 in controls.ini.
        /// </summary>
        private void Wizardsavehelp(string wizardassignment, string section, string key, string value = "NONE", double min = 0.0, double max = 0.0)
        {
            if (Wizard.Assignments.ContainsKey(wizardassignment))
            {
                var wizObject = Wizard.Assignments[wizardassignment];
                var deviceval = value;
                if (deviceval == "NONE")
                {
                    deviceval = wizObject.ControlType == DeviceObjectType.Axis
                                    ? wizObject.BeldelixAxisOrder.ToString()
                                    : wizObject.Index.ToString();
                }

                SetMapping(wizObject, wizObject.ParentDeviceGuid,
                    section.ToUpper(), key.ToUpper(), deviceval, min.ToString(), max.ToString());
            }
            else
            {
                UnSetMapping(section.ToUpper(), key.ToUpper());
            }
        }

        /// <summary>
        /// Writes each wizard step through Wizardsavehelp, then reloads the screen from the ini as
        /// if a save file had been loaded.
        /// </summary>
        private void WizardSave(object sender, EventArgs eventArgs)
        {
            #region Steering

            Wizardsavehelp("Steering", "STEER", "AXLE");
            #endregion
            #region Wheel Degrees

            // LOCK and SCALE also depend on the "Steering" assignment; without it both are set to
            // -1 like the axis.
            Wizardsavehelp("Steering", "STEER", "LOCK", Math.Abs(Wizard.WheelDegrees).ToString());
            #endregion

            #region Invert Steering

            // Inverted steering is stored as SCALE -1, the same way InvertedCheckboxChanged writes
            // it.
            Wizardsavehelp("Steering", "STEER", "SCALE", (Wizard.InvertSteering ? "-1" : "1"));
            #endregion

            #region Throttle

            Wizardsavehelp("PedalThrottle", "THROTTLE", "AXLE", "NONE", Wizard.MinThrottleFloat, Wizard.MaxThrottleFloat);
            #endregion

            #region Brake

            Wizardsavehelp("PedalBrake", "BRAKES", "AXLE", "NONE", Wizard.MinBrakeFloat, Wizard.MaxBrakeFloat);
            #endregion

            #region Clutch

            Wizardsavehelp("PedalClutch", "CLUTCH", "AXLE", "NONE", Wizard.MinClutchFloat, Wizard.MaxClutchFloat);
            #endregion

            #region Gear Up
            // The section names are upper-cased by Wizardsavehelp, so they end up as GEARUP and
            // GEARDN.
            Wizardsavehelp("GearUp", "gearup", "BUTTON");
            #endregion

            #region Gear Down
            Wizardsavehelp("GearDown", "geardn", "BUTTON");
            #endregion

            #region Gear Shifter
            // Shifter keys are written only when the first gear was assigned; otherwise the
            // existing SHIFTER section is left unchanged.
            if (Wizard.Assignments.ContainsKey("Gear1"))
            {
                Wizardsavehelp("Gear1", "SHIFTER", "ACTIVE", "1");
                Wizardsavehelp("Gear1", "SHIFTER", "GEAR_1");
                Wizardsavehelp("Gear2", "SHIFTER", "GEAR_2");
                Wizardsavehelp("Gear3", "SHIFTER", "GEAR_3");
                Wizardsavehelp("Gear4", "SHIFTER", "GEAR_4");
                Wizardsavehelp("Gear5", "SHIFTER", "GEAR_5");
                Wizardsavehelp("Gear6", "SHIFTER", "GEAR_6");
                Wizardsavehelp("Gear7", "SHIFTER", "GEAR_7");
                Wizardsavehelp("GearR", "SHIFTER", "GEAR_R");
            }

            #endregion

            // The empty Name means OnSaveFileLoaded reloads without showing or timing out a status
            // message.
            var e = new FileSystemEventArgs(WatcherChangeTypes.Created, "", "");
            ControllerConfigList_OnSaveFileLoaded(sender, e);
        }

        /// <summary>
        /// Runs once from the Loaded handler: selects the saved input tab, enables the wizard only
        /// for WHEEL with devices present, then loads assignments and settings.
        /// </summary>
        private void ControlConfigLoaded(object sender, EventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                StartPolling();
            }

            // INPUT_METHOD holds a tab Tag value such as WHEEL, KEYBOARD or X360; only the
            // matching tab is selected.
            var input = ControlsIni.IniReadValue("HEADER", "INPUT_METHOD");
            foreach (TabItem tabcontrol in ControllerTypes.Items)
            {
                tabcontrol.IsSelected = (tabcontrol.Tag.ToString() == input);
            }

            btnWizard.IsEnabled = input == "WHEEL" && _devices.Count > 0;

            //add event handler now as was triggered when setting the tabs
            ControllerTypes.SelectionChanged += ControllerTypesSelectionChanged;

            // False keeps the first load quiet; missing controllers are reported only on later
            // loads.
            SetAssignmentBoxes(false);
            ReadSettingsFromIniFile();
        }

        /// <summary>
        /// Arms detection for the clicked box and shows the prompt for the type of input it
        /// expects.
        /// </summary>
        private void AssignmentMouseDown(object sender, MouseButtonEventArgs e)
        {
            var box = (ControllerAssignmentBox) sender;
            // Set before the same-box check, so clicking the armed box again keeps detection on.
            _detectMode = true;
            if (box == _expectingBox)
            {
                return;
            }
            // switch off any highlights if necessary
            foreach (ControllerAssignmentBox ass in _assignmentBoxes)
            {
                if (Equals(ass, box))
                {
                    continue;
                }
                // Any other highlighted box is cleared, and reset if it had no assignment, so only
                // one box waits at a time.
                if (ass.Highlight)
                {
                    ass.Highlight = false;
                    if (!ass.IsAssigned)
                    {
                        ass.Reset(true);
                    }
                }
            }
            // These fields are what ObjectChanged, the key handler and the pad polling compare
            // incoming input against.
            _expectedType = box.DeviceObjectTypeExpected;
            box.Highlight = true;
            _expectingBox = box;
            _expectedMappingSection = box.IniSection;
            _expectedMappingKey = box.IniKey;


        switch (_expectedType)
            {
                case DeviceObjectType.Axis:
                    ControllerData.Text = l18n["Please move the axis you'd like to assign to this control\\n\\nPress ESC to cancel$PLEASE_MOVE_AXIS"];
                    // A fresh array means movement from earlier detections does not count toward
                    // this axis threshold.
                    _axisMovement = new int[64, 8];
                    break;
                case DeviceObjectType.Button:
                    ControllerData.Text = l18n["Please press the button you'd like to assign to this control\\n\\nPress ESC to cancel$PLEASE_PRESS_BUTTON"];
                    break;
                case DeviceObjectType.POV:
                    ControllerData.Text = l18n["Please move the HAT in the direction you'd like to assign to this control\\n\\nPress ESC to cancel$PLEASE_MOVE_HAT"];
                    break;
                case DeviceObjectType.Axis | DeviceObjectType.Button:
                    ControllerData.Text = l18n["Please move the axis or press the button you'd like to assign to this control\\n\\nPress ESC to cancel$PLEASE_MOVE_AXIS_OR_BUTTON"];
                    break;
                case DeviceObjectType.Key:
                    ControllerData.Text = l18n["Please press the key you'd like to assign to this control\\n\\nPress ESC to cancel$PLEASE_PRESS_KEY"];
                    break;
                case DeviceObjectType.XboxButton:
                    ControllerData.Text = l18n["Please press the button you'd like to assign to this control\\n\\nPress ESC to cancel$PLEASE_PRESS_BUTTON"];
                    break;
            }
        }

        /// <summary>
        /// Alternative selection where the user clicks the device object instead of moving it. Only
        /// sibling boxes in the same Grid are un-highlighted, and _detectMode is not set.
        /// </summary>
        private void AssignmentMouseDownManual(object sender, MouseButtonEventArgs e)
        {
            var box = (ControllerAssignmentBox) sender;
            _manualMode = true;
            // Assumes the box sits directly in a Grid; the cast throws for any other parent.
            var siblings = ((Grid) box.Parent).Children;
            for (var i = 0; i < siblings.Count; i++)
            {
                var child = siblings[i];
                if (child.GetType() != typeof(ControllerAssignmentBox))
                {
                    continue;
                }
                var other = (ControllerAssignmentBox) child;
                if (!Equals(other, box) && other.Highlight)
                {
                    other.Highlight = false;
                }
            }
            _expectedType = box.DeviceObjectTypeExpected;
            box.Highlight = true;
            _expectingBox = box;
            _expectedMappingSection = box.IniSection;
            _expectedMappingKey = box.IniKey;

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

        /// <summary>
        /// Pushes the values from controls.ini into every slider, checkbox and range control. The
        /// first call also attaches the ValueChanged handlers, so later changes are written back.
        /// </summary>
        private void ReadSettingsFromIniFile(bool loadsavefile = false)
        {
            // Setting slider values below raises ValueChanged; the handlers see this flag and skip
            // writing until it is cleared at the end.
            _readingsettings = true;

            double gamma = 1.0;
            double curgain;

            double filterff = 0.0;
            double curving = 0.0;
            double roadconfig = 0.0;
            double slipconfig = 0.0;

            // A value that will not parse leaves 0, except brake gamma, which falls back to 1.0.
            double.TryParse(ControlsIni.IniReadValue("STEER", "FILTER_FF"), out filterff);
            double.TryParse(ControlsIni.IniReadValue("STEER", "FF_GAIN"), out curgain);

            // The gamma default matters because DrawBrakeGraph raises values to this power and
            // treats anything below 1 as 1.
            if (!double.TryParse(ControlsIni.IniReadValue("BRAKES", "GAMMA"), out gamma)) gamma = 1.0;

            double.TryParse(ControlsIni.IniReadValue("FF_ENHANCEMENT", "CURBS"), out curving);
            double.TryParse(ControlsIni.IniReadValue("FF_ENHANCEMENT", "ROAD"), out roadconfig);
            double.TryParse(ControlsIni.IniReadValue("FF_ENHANCEMENT", "SLIPS"), out slipconfig);

            int wheeldegrees = 40;
            var lock_val = ControlsIni.IniReadValue("STEER", "LOCK");
            // int.TryParse gives 0 when LOCK is missing or not a whole number.
            int.TryParse(lock_val, out wheeldegrees);


            SliderGearshiftDebounce.Value = ControlsIni.IniReadDouble("STEER", "DEBOUNCING_MS");
            // Fractions in the ini appear as percentages: FF_DAMPER 0.35 shows as 35; the matching
            // handlers divide by 100 when writing.
            SliderFfbDamping.Value = ControlsIni.IniReadDouble("STEER", "FF_DAMPER")*100;
            SliderFfbFilter.Value = filterff*100;
            SliderFfbMinForce.Value = ControlsIni.IniReadDouble("FF_TWEAKS", "MIN_FF")*100;
            SliderFxKerb.Value = curving*100;
            SliderFxRoad.Value = roadconfig*100;
            SliderFxSlip.Value = slipconfig*100;
            SliderBrakeGamma.Value = gamma;
            WheelDegrees.Value = wheeldegrees;


            Xbox360SteerSpeed.Value = ControlsIni.IniReadDouble("X360", "STEER_SPEED")*100;
            Xbox360SteerGamma.Value = ControlsIni.IniReadDouble("X360", "STEER_GAMMA");
            Xbox360SteerFilter.Value = ControlsIni.IniReadDouble("X360", "STEER_FILTER");
            // The slider is the reverse of the stored sensitivity: 0.25 in the ini shows as 75,
            // and Xbox360SteerSpeedSensChanged writes 1 - 75/100 back.
            Xbox360SteerSpeedSens.Value = (100 - (ControlsIni.IniReadDouble("X360", "SPEED_SENSITIVITY")*100));

            Xbox360SteerDeadzone.Value = ControlsIni.IniReadDouble("X360", "STEER_DEADZONE");
            Xbox360RumbleIntensity.Value = ControlsIni.IniReadDouble("X360", "RUMBLE_INTENSITY")*100;

            WheelSteerGamma.Value = ControlsIni.IniReadDouble("STEER", "STEER_GAMMA");
            WheelSteerFilter.Value = ControlsIni.IniReadDouble("STEER", "STEER_FILTER");
            WheelSteerSpeedSens.Value = ControlsIni.IniReadDouble("STEER", "SPEED_SENSITIVITY");

            
            KeyboardSteeringSpeed.Value = ControlsIni.IniReadDouble("KEYBOARD", "STEERING_SPEED");
            KeyboardSteeringOppositeLock.Value = ControlsIni.IniReadDouble("KEYBOARD", "STEERING_OPPOSITE_DIRECTION_SPEED");
            KeyboardSteeringReturnRate.Value = ControlsIni.IniReadDouble("KEYBOARD", "STEER_RESET_SPEED");

            // These properties check only _loadingsavefile, so a change made here writes its value
            // straight back to the ini.
            CombinedKeyboardInput = ControlsIni.IniReadValue("ADVANCED", "COMBINE_WITH_KEYBOARD_CONTROL") == "1";

            UndersteerEffect = ControlsIni.IniReadValue("FF_ENHANCEMENT_2", "UNDERSTEER") == "1";
            UseMouseSteer = ControlsIni.IniReadValue("KEYBOARD", "MOUSE_STEER") == "1";
            UseMouseThrottleBrakes = ControlsIni.IniReadValue("KEYBOARD", "MOUSE_ACCELERATOR_BRAKE") == "1";
            MouseSteeringSpeed.Value = ControlsIni.IniReadDouble("KEYBOARD", "MOUSE_SPEED");

            // A negative gain sets InvertFF and any other gain clears it; InvertFFChanged then
            // rewrites FF_GAIN with the sign it already has. The slider shows the magnitude.
            InvertFF = curgain < 0;
            // The slider shows the gain as a positive percentage: -0.8 shows as 80.
            SliderFfbGain.Value = Math.Abs(curgain*100);

            // Draws the curve for the gamma read above, since the callback on the slider was
            // suppressed.
            DrawBrakeGraph(gamma);

            // A JOY or AXLE of "-1" means unassigned, so two unassigned pedals do not count as
            // sharing an axis.
            var throttleandbrakecommoninput = ControlsIni.IniReadValue("THROTTLE", "JOY") ==
                                              ControlsIni.IniReadValue("BRAKES", "JOY") &&
                                              ControlsIni.IniReadValue("THROTTLE", "JOY") != "-1";
            var throttleandbrakecommonaxle = ControlsIni.IniReadValue("THROTTLE", "AXLE") ==
                                             ControlsIni.IniReadValue("BRAKES", "AXLE") &&
                                             ControlsIni.IniReadValue("THROTTLE", "AXLE") != "-1";

            var throttleandbrakecommoninputandaxle = (throttleandbrakecommoninput
                                                          ? throttleandbrakecommonaxle
                                                          : false);

            // A combined axis keeps the fixed sliders set by CombinedThrottleChanged, so only
            // separate pedals load their ranges from the ini here.
            if (!throttleandbrakecommoninputandaxle)
            {
                SetControlRange(LimitsThrottle, "THROTTLE",
                        ref _minThrottle, ref _maxThrottle, InvertedThrottle);
                    SetControlRange(LimitsBrakes, "BRAKES",
                        ref _minBrake, ref _maxBrake, InvertedBrakes);
            } 


            // Clutch and handbrake ranges are always loaded, and the static min and max fields are
            // updated through the ref parameters.
            SetControlRange(LimitsClutch, "CLUTCH", ref _minClutch, ref _maxClutch, InvertedClutch);
            SetControlRange(LimitsHandbrake, "HANDBRAKE", ref _minHandbrake, ref _maxHandbrake, InvertedHandbrake);


            #region if (!_slidersbound)

            // Handlers are attached once only; repeated loads would otherwise call each handler
            // several times per change.
            if (!_slidersbound)
            {
                SliderGearshiftDebounce.ValueChanged += SliderGearshiftDebounceChanged;
                SliderBrakeGamma.ValueChanged += SliderBrakeGammaChanged;

                SliderFfbGain.ValueChanged += SliderFfbGainChanged;
                SliderFfbFilter.ValueChanged += SliderFfbFilterChanged;
                SliderFfbDamping.ValueChanged += SliderFfbDampingChanged;
                SliderFfbMinForce.ValueChanged += SliderFfbMinForceChanged;
                SliderFxKerb.ValueChanged += SliderFxKerbsChanged;
                SliderFxRoad.ValueChanged += SliderFxRoadChanged;
                SliderFxSlip.ValueChanged += SliderFxSlipChanged;

                WheelDegrees.ValueChanged += WheelDegreesChanged;

                LimitsThrottle.ValueChanged += LimitsThrottleValueChanged;
                LimitsBrakes.ValueChanged += LimitsBrakesValueChanged;
                LimitsClutch.ValueChanged += LimitsClutchValueChanged;
                LimitsHandbrake.ValueChanged += LimitsHandbrakeValueChanged;

                Xbox360SteerSpeed.ValueChanged += Xbox360SteerSpeedChanged;
                Xbox360SteerGamma.ValueChanged += Xbox360SteerGammaChanged;
                Xbox360SteerFilter.ValueChanged += Xbox360SteerFilterChanged;
                Xbox360SteerSpeedSens.ValueChanged += Xbox360SteerSpeedSensChanged;
                Xbox360SteerDeadzone.ValueChanged += Xbox360SteerDeadzoneChanged;
                Xbox360RumbleIntensity.ValueChanged += Xbox360RumbleIntensityChanged;

                KeyboardSteeringSpeed.ValueChanged += KeyboardSteeringSpeedChanged;
                KeyboardSteeringOppositeLock.ValueChanged += KeyboardSteeringOppositeLockChanged;
                KeyboardSteeringReturnRate.ValueChanged += KeyboardSteeringReturnRateChanged;
                MouseSteeringSpeed.ValueChanged += MouseSteeringSpeedChanged;

                WheelSteerGamma.ValueChanged += WheelSteerGammaChanged;
                WheelSteerFilter.ValueChanged += WheelSteerFilterChanged;
                WheelSteerSpeedSens.ValueChanged += WheelSteerSpeedSensChanged;

                _slidersbound = true;
            }

            #endregion
            // From here on, slider changes are written to controls.ini again.
            _readingsettings = false;
        }

        /// <summary>
        /// Reads MAX and MIN for a section and places the range thumbs. The multipliers take the
        /// order of the two values into account, so an inverted range maps to the same thumbs as a
        /// normal one.
        /// </summary>
        private static void SetControlRange(RangeSlider slider, string section, ref double min, ref double max, bool inverted = false)
        {
            max = ControlsIni.IniReadDouble(section, "MAX");
            min = ControlsIni.IniReadDouble(section, "MIN");

            // For MAX 1, MIN -1 the bounds are -1 and 1, so MAX goes through ReMapValue with
            // bounds (-1, 1, 0, 100). After an inversion (MAX -1, MIN 1) the bounds become 1 and
            // -1.
            var maxMul = (max > min) ? 1 : -1;
            var minMul = (max > min) ? -1 : 1;

            slider.UpperValue = ACUtility.ReMapValue(max, minMul, maxMul, 0.0, 100.0);
            slider.LowerValue = ACUtility.ReMapValue(min, minMul, maxMul, 0.0, 100.0);
        }

        /// <summary>
        /// The four limit handlers ignore changes made while settings are loading; throttle and
        /// brakes also pass the combined flag so a shared axis is not rewritten.
        /// </summary>
        private void LimitsThrottleValueChanged(object sender, EventArgs eventArgs)
        {
            if (_readingsettings)
            {
                return;
            }
            extractControlRange(LimitsThrottle, "THROTTLE", InvertedThrottle, CombinedThrottle);
        }

        private void LimitsBrakesValueChanged(object sender, EventArgs e)
        {
            if (_readingsettings)
            {
                return;
            }

            extractControlRange(LimitsBrakes, "BRAKES", InvertedBrakes, CombinedThrottle);
        }

        private void LimitsClutchValueChanged(object sender, EventArgs e)
        {
            if (_readingsettings)
            {
                return;
            }

            extractControlRange(LimitsClutch, "CLUTCH", InvertedClutch);
        }

        private void LimitsHandbrakeValueChanged(object sender, EventArgs e)
        {
            if (_readingsettings)
            {
                return;
            }

            extractControlRange(LimitsHandbrake, "HANDBRAKE", InvertedHandbrake);
        }

        /// <summary>
        /// Turns the thumb positions of a range slider (0 to 100) back into MAX and MIN for the
        /// section; this is the reverse of SetControlRange.
        /// </summary>
        private void extractControlRange(RangeSlider slider, string section, bool inverted = false, bool combined = false)
        {
            // A combined axis keeps the fixed range that combined mode wrote.
            if (combined)
            {
                return;
            }
            var upperValue = slider.UpperValue;
            var lowerValue = slider.LowerValue;

            // Thumbs at 100 and 0 give 0/50 = 0 and 0/50 = 0, then 1 - 0 = 1 for both. Upper 90
            // and lower 10 give 1 - 0.2 = 0.8 and 1 - 0.2 = 0.8.
            var min = (100 - upperValue)/50.0;
            var max = lowerValue/50.0;
            min = 1.0 - min;
            max = 1.0 - max;

            // Not inverted: MAX gets +0.8 and MIN -0.8. Inverted: MAX gets -0.8 and MIN +0.8,
            // matching the swapped order that inversion uses.
            min = inverted ? -min : min;
            max = inverted ? max : -max;

            // The value named min goes to MAX and max goes to MIN; with full thumbs this writes
            // MAX 1, MIN -1, which SetControlRange shows again as 100 and 0.
            ControlsIni.IniWriteValue(section, "MAX", min.ToString());
            ControlsIni.IniWriteValue(section, "MIN", max.ToString());
        }

        /// <summary>
        /// Stores one joystick mapping in three places: the device's own ini, controls.ini (the
        /// CONn name, the section JOY and the key), and the _knownControllers cache.
        /// </summary>
        private void SetMapping(ControllerObjectControl deviceobject, Guid controllerguid, string section, string key,
                                string value)
        {
            // The device file is named after the instance GUID, the same name GetKnownControllers
            // parses back into a GUID.
            var assignmentIni = new IniFile(_storefolder + controllerguid + ".ini");
            assignmentIni.IniWriteValue(section, key, value);

            // The section JOY and the CONn key both use the device's current position index, which
            // is what SetAssignmentBoxes matches on.
            ControlsIni.IniWriteValue("CONTROLLERS", "CON" + deviceobject.ParentDevice.Index,
                                      deviceobject.ParentDeviceName);
            ControlsIni.IniWriteValue(section, "JOY", deviceobject.ParentDevice.Index.ToString());
            ControlsIni.IniWriteValue(section, key, value);

            // Missing device or section entries are created before the value is set, so the first
            // mapping for a device works too.
            if (!_knownControllers.ContainsKey(controllerguid))
            {
                _knownControllers[controllerguid] = new Dictionary<string, Dictionary<string, string>>();
            }
            if (!_knownControllers[controllerguid].ContainsKey(section))
            {
                _knownControllers[controllerguid].Add(section, new Dictionary<string, string>());
            }
            _knownControllers[controllerguid][section][key] = value;
        }

        /// <summary>
        /// "-1" is the unassigned marker that the loaders and the combined-pedal check test for.
        /// </summary>
        private void UnSetMapping(string section, string key)
        {
            ControlsIni.IniWriteValue(section, key, "-1");
        }

        /// <summary>
        /// Wizard version of SetMapping: also records the device GUID as PGUIDn, and for an AXLE
        /// key writes the given MIN and MAX strings.
        /// </summary>
        private void SetMapping(ControllerObjectControl deviceobject, Guid controllerguid, string section, string key,
                                string value, string min, string max)
        {
            var assignmentIni = new IniFile(_storefolder + controllerguid + ".ini");
            assignmentIni.IniWriteValue(section, key, value);

            ControlsIni.IniWriteValue("CONTROLLERS", "CON" + deviceobject.ParentDevice.Index,
                                      deviceobject.ParentDeviceName);
            ControlsIni.IniWriteValue("CONTROLLERS", "PGUID" + deviceobject.ParentDevice.Index,
                                      deviceobject.ParentDeviceGuid.ToString().ToUpper());
            ControlsIni.IniWriteValue(section, "JOY", deviceobject.ParentDevice.Index.ToString());
            ControlsIni.IniWriteValue(section, key, value);
            // Only axes carry a range; button keys such as GEAR_1 leave MIN and MAX alone.
            if (key == "AXLE")
            {
                ControlsIni.IniWriteValue(section, "MIN", min);
                ControlsIni.IniWriteValue(section, "MAX", max);
            }
            
            if (!_knownControllers.ContainsKey(controllerguid))
            {
                _knownControllers[controllerguid] = new Dictionary<string, Dictionary<string, string>>();
            }
            if (!_knownControllers[controllerguid].ContainsKey(section))
            {
                _knownControllers[controllerguid].Add(section, new Dictionary<string, string>());
            }
            _knownControllers[controllerguid][section][key] = value;
        }

        /// <summary>
        /// Marks the slider as being dragged; WriteSliderValue skips ini writes while the Tag is
        /// true.
        /// </summary>
        private void SliderDragStarted(object sender, DragStartedEventArgs e)
        {
            ((Slider) sender).Tag = true;
        }

        /// <summary>
        /// Clears the drag mark and replays the matching ValueChanged handler with the final value,
        /// so a drag writes to the ini once.
        /// </summary>
        private void SliderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var slider = ((Slider) sender);
            slider.Tag = false;
            // Old value 0 is a placeholder; the handlers read only NewValue.
            var r = new RoutedPropertyChangedEventArgs<double>(0, slider.Value);
            var dict = new Dictionary<string, Action<object, RoutedPropertyChangedEventArgs<double>>> {
                { SliderGearshiftDebounce.Name, SliderGearshiftDebounceChanged },
                { SliderFfbGain.Name, SliderFfbGainChanged },
                { SliderFfbFilter.Name, SliderFfbFilterChanged },
                { SliderFfbDamping.Name, SliderFfbDampingChanged },
                { SliderFfbMinForce.Name, SliderFfbMinForceChanged },
                { SliderFxKerb.Name, SliderFxKerbsChanged },
                { SliderFxRoad.Name, SliderFxRoadChanged },
                { SliderFxSlip.Name, SliderFxSlipChanged },
                { SliderBrakeGamma.Name, SliderBrakeGammaChanged },
                { WheelDegrees.Name, WheelDegreesChanged },
                { Xbox360SteerSpeed.Name, Xbox360SteerSpeedChanged },
                { Xbox360SteerGamma.Name, Xbox360SteerGammaChanged },
                { Xbox360SteerFilter.Name, Xbox360SteerFilterChanged },
                { Xbox360SteerSpeedSens.Name, Xbox360SteerSpeedSensChanged },
                { Xbox360SteerDeadzone.Name, Xbox360SteerDeadzoneChanged },
                { Xbox360RumbleIntensity.Name, Xbox360RumbleIntensityChanged },
                { KeyboardSteeringSpeed.Name, KeyboardSteeringSpeedChanged },
                { KeyboardSteeringOppositeLock.Name, KeyboardSteeringOppositeLockChanged },
                { KeyboardSteeringReturnRate.Name, KeyboardSteeringReturnRateChanged },
                { WheelSteerGamma.Name, WheelSteerGammaChanged },
                { WheelSteerFilter.Name, WheelSteerFilterChanged },
                { WheelSteerSpeedSens.Name, WheelSteerSpeedSensChanged },
                { MouseSteeringSpeed.Name, MouseSteeringSpeedChanged }
            };
            // Looks up the handler by slider name; a slider hooked to this event but missing from
            // the table throws KeyNotFoundException.
            dict[slider.Name](sender, r);

        }
        /// <summary>
        /// Percentage sliders divide by 100 before writing, for example 35 becomes 0.35; the others
        /// are written as shown.
        /// </summary>
        private void SliderFfbMinForceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "FF_TWEAKS", "MIN_FF", d => d / 100);
        }
        private void SliderGearshiftDebounceChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "DEBOUNCING_MS");
        }
        private void SliderFxKerbsChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "FF_ENHANCEMENT", "CURBS", d => d / 100);
        }
        private void SliderFxRoadChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "FF_ENHANCEMENT", "ROAD", d => d / 100);
        }
        private void SliderFxSlipChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "FF_ENHANCEMENT", "SLIPS", d => d / 100);
        }
        private void SliderFfbDampingChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "FF_DAMPER", d => d / 100);
        }
        private void WheelSteerSpeedSensChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "SPEED_SENSITIVITY");
        }
        private void WheelSteerFilterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "STEER_FILTER");
        }
        private void WheelSteerGammaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "STEER_GAMMA");
        }
        private void KeyboardSteeringReturnRateChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "STEER_RESET_SPEED");
        }
        private void KeyboardSteeringOppositeLockChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "STEERING_OPPOSITE_DIRECTION_SPEED");
        }
        private void KeyboardSteeringSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "STEERING_SPEED");
        }
        private void MouseSteeringSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "KEYBOARD", "MOUSE_SPEED");
        }
        /// <summary>
        /// Shared write path for the sliders. It converts the value with the optional filter,
        /// writes it unless a drag is in progress, then runs the optional callback whether or not
        /// it wrote.
        /// </summary>
        private void WriteSliderValue(object sender, RoutedPropertyChangedEventArgs<double> e, string section, string key, Func<double, double> valuefilter = null, Action callback = null)
        {
            if (_readingsettings)
            {
                return;
            }
            // A Tag that was never set counts as not dragging, so clicks and arrow keys write at
            // once.
            var dragCompleted = ((Slider) sender).Tag as bool? ?? false;
            var value = e.NewValue;
            if (valuefilter != null)
            {
                value = valuefilter(value);
            }
            if (!dragCompleted)
            {
                ControlsIni.IniWriteValue(section, key, value.ToDotString());
            }
            // The callback also runs during a drag, so the brake graph follows the thumb live even
            // though the ini is written only at the end.
            if (callback != null)
            {
                callback();
            }

        }

        /// <summary>
        /// The sign comes from InvertFF: slider 80 writes 0.8, or -0.8 when InvertFF is set.
        /// </summary>
        private void SliderFfbGainChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "FF_GAIN", d => {
                d = d/100;
                if (InvertFF)
                {
                    d = -d;
                }
                return d;
            });
        }
        private void SliderFfbFilterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "STEER", "FILTER_FF", d => d / 100);
        }
        private void Xbox360SteerSpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "STEER_SPEED", d => d / 100);
        }
        /// <summary>
        /// Gamma is written as shown, and the curve is redrawn with the same value.
        /// </summary>
        private void SliderBrakeGammaChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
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
        /// <summary>
        /// Writes the reverse of the slider: 75 is stored as 1 - 0.75 = 0.25.
        /// </summary>
        private void Xbox360SteerSpeedSensChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "SPEED_SENSITIVITY", d => (1 - (d / 100)));
        }
        private void Xbox360SteerFilterChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "STEER_FILTER");
        }
        private void Xbox360RumbleIntensityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            WriteSliderValue(sender, e, "X360", "RUMBLE_INTENSITY", d => d / 100);
        }
        /// <summary>
        /// Draws the brake response curve y = x^gamma for x from 0.05 to 1.0 as a 240 by 30
        /// polyline; y is negated because the y axis of WPF points down.
        /// </summary>
        private void DrawBrakeGraph(double v)
        {
            var pathGeometry = new StreamGeometry();
            pathGeometry.FillRule = FillRule.EvenOdd;
            // Gamma below 1 is drawn as 1, a straight line.
            if (v < 1.0)
            {
                v = 1.0;
            }
            using (var stream = pathGeometry.Open())
            {
                stream.BeginFigure(new Point(0.0, 0.0), isFilled: false, isClosed: false);

                double linevalue = 0.0;

                // Twenty points at x = 12, 24, ..., 240. With gamma 2, the point at x = 120 has
                // 0.5^2 × 30 = 7.5, and the last point is (240, -30).
                for (var p = 12; p < 241; p += 12)
                {
                    linevalue += 0.05;
                    var y = Math.Pow(linevalue, v) * 30.0;
                    stream.LineTo(new Point(p, -y), isStroked: true, isSmoothJoin: true);
                }
            }
            // Freeze the geometry (make it unmodifiable)
            // for additional performance benefits.
            pathGeometry.Freeze();

            BrakeGraph.Data = pathGeometry;
        }

        /// <summary>
        /// Hiding the control also stops polling through the IsVisibleChanged handler.
        /// </summary>
        private void ControlsExitButtonClicked(object sender, MouseButtonEventArgs e)
        {
            Visibility = Visibility.Hidden;
            if (HasClosed != null)
            {
                HasClosed(this, new EventArgs());
            }
        }

        /// <summary>
        /// Wizard mode sends all object changes to the wizard instead of the assignment logic.
        /// </summary>
        private void WizardStartButtonClicked(object sender, MouseButtonEventArgs e)
        {
            _wizardMode = true;
            Wizard.Stage = WizardStage.Welcome;
            Wizard.Visibility = Visibility.Visible;
            Maingrid.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Keeps the main grid and the wizard from showing together, and ends wizard mode when the
        /// wizard closes.
        /// </summary>
        private void WizardOnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            Maingrid.Visibility = Wizard.Visibility == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
            _wizardMode = Wizard.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// LOCK is written with ToString, which uses "." because of the separator set in the
        /// constructor.
        /// </summary>
        private void WheelDegreesChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_readingsettings)
            {
                return;
            }
            ControlsIni.IniWriteValue("STEER", "LOCK", e.NewValue.ToString());
        }

        /// <summary>
        /// Ends any pending assignment but keeps the saved file name shown for 5 seconds.
        /// </summary>
        private void ControllerConfigList_OnConfigFileSaved(object sender, FileSystemEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Name))
            {
                ExitAssignmentMode(cleartext: false);
                ControllerData.Text = e.Name;
                TimedControllerDataTextClear(5.0, e.Name);
            }
        }

        private void Border_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            ((Border)sender).Focus();
        }

        /// <summary>
        /// Clears the status text after the delay only if it still shows msg, so a newer message is
        /// not erased; the timer stops after its first tick.
        /// </summary>
        private void TimedControllerDataTextClear(double time, string msg)
        {
            var t = new DispatcherTimer {Interval = TimeSpan.FromSeconds(time)};
            t.Tick += (s, a) => {
                          if (ControllerData.Text == msg)
                          {
                              ControllerData.Text = String.Empty;
                          }
                          t.Stop();
                      };
            t.Start();
        }

        /// <summary>
        /// Reloads the whole screen after controls.ini has been replaced: resets all boxes, selects
        /// the saved tab, then reloads assignments and settings.
        /// </summary>
        private void ControllerConfigList_OnSaveFileLoaded(object sender, FileSystemEventArgs e)
        {
            // Resetting boxes and selecting the tab would otherwise write back to the ini through
            // the selection and property handlers.
            _loadingsavefile = true;
            foreach (ControllerAssignmentBox a in _assignmentBoxes)
            {
                a.Reset(false);
            }
            var input = ControlsIni.IniReadValue("HEADER", "INPUT_METHOD");
            foreach (TabItem tabcontrol in ControllerTypes.Items)
            {
                if (tabcontrol.Tag.ToString() == input)
                {
                    tabcontrol.IsSelected = true;
                }
            }
            // Cleared before SetAssignmentBoxes, which sets and clears the flag itself around each
            // matched controller.
            _loadingsavefile = false;
            SetAssignmentBoxes(true);
            ReadSettingsFromIniFile(true);
            ExitAssignmentMode(false);
            // An empty name, as sent by WizardSave, leaves the status text as it is.
            if (!string.IsNullOrEmpty(e.Name))
            {
                ControllerData.Text = e.Name;
                TimedControllerDataTextClear(5.0, e.Name);
            }
        }

        /// <summary>
        /// Saves the chosen input method, then moves the shared keyboard boxes and their labels
        /// into the grid of the selected tab.
        /// </summary>
        private void ControllerTypesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var tabSelected = ((TabItem) ((TabControl) sender).SelectedItem).Tag.ToString();
            btnWizard.IsEnabled = tabSelected == "WHEEL" && _devices.Count > 0;
            // The wizard button state is updated even during loading; only the ini write and the
            // panel move are skipped.
            if (_loadingsavefile)
            {
                return;
            }
            ControlsIni.IniWriteValue("HEADER", "INPUT_METHOD", tabSelected);

                var parent = (Grid) KeyboardAssignmentBoxes.Parent;
                // A WPF element can have only one parent, so both panels are removed from their
                // current grid before being added to another.
                var grandparent = (Grid) VisualTreeHelper.GetParent(KeyboardAssignmentBoxes);

                // The removal uses the visual parent of the box panel for both panels, so the
                // labels are expected to sit in the same grid.
                if (grandparent != null)
                {
                    grandparent.Children.Remove(KeyboardAssignmentBoxes);
                    grandparent.Children.Remove(SecondaryAssignmentLabels);
                }

                switch (tabSelected)
                {
                    case "WHEEL":
                        WheelAssignmentGrid.Children.Add(KeyboardAssignmentBoxes);
                        WheelAssignmentGrid.Children.Add(SecondaryAssignmentLabels);
                        break;
                    case "KEYBOARD":
                        KeyboardAssignmentGrid.Children.Add(KeyboardAssignmentBoxes);
                        KeyboardAssignmentGrid.Children.Add(SecondaryAssignmentLabels);
                        break;
                    case "X360":
                        XboxAssignmentGrid.Children.Add(KeyboardAssignmentBoxes);
                        XboxAssignmentGrid.Children.Add(SecondaryAssignmentLabels);
                        break;
                }
            

            // The keyboard tab puts the boxes in column 1, the wheel and pad tabs in column 2.
            KeyboardAssignmentBoxes.SetValue(Grid.ColumnProperty, (tabSelected == "KEYBOARD" ? 1 : 2));
        }

        /// <summary>
        /// Acquires the joystick and polls it once on success; a failure is logged with its
        /// description and returns false.
        /// </summary>
        private bool Acquire(Joystick newdevice)
        {
            var success = false;
            var r = newdevice.Acquire();
            if (r.IsSuccess)
            {
                newdevice.Poll();
                success = true;
                System.Diagnostics.Trace.WriteLine(newdevice.Information.InstanceName + " acquired successfully");
            } 
            if (r.IsFailure)
            {
                System.Diagnostics.Trace.WriteLine("DirectInput:: " + newdevice.Information.InstanceName + "  " + r.Description);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Each device is unacquired in its own try, so one failure does not stop the rest.
        /// </summary>
        private void ReleaseDevices()
        {
            foreach (Joystick device in _devices)
            {
                try
                {
                    device.Unacquire();
                    System.Diagnostics.Trace.WriteLine("Device released: " + device.Information.InstanceName);
                }
                catch (Exception)
                {
                    System.Diagnostics.Trace.WriteLine("Device previously released: " + device.Information.InstanceName);
                }
            }
        }

        /// <summary>
        /// Re-enumerates the attached DirectInput game controllers. When the count differs from the
        /// known list, it opens, configures and acquires new ones, adds a panel control for each,
        /// and renumbers those it already had. It then reloads assignments and rewrites the
        /// controller log.
        /// </summary>
        private void GetDevices()
        {
            _xboxpad.Update();

            // This counter is only logged and reset here; no other action follows from it.
            if (_deviceErrorCount > 10)
            {
                System.Diagnostics.Trace.WriteLine("Controller error threshold reached.");
                _deviceErrorCount = 0;
            }
            // The cooperative level needs a window handle, so nothing is enumerated before the
            // Loaded handler has found the window.
            if (_parentWindow == null)
            {
                return;
            }
            string deviceInfo = "";
            try
            {
                // The DirectInput instance is replaced on each call before GetDevices is called on
                // it.
                _di.Dispose();
                _di = new DirectInput();
                _gameControllerList = _di.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);
            }
            catch(Exception err)
            {
                System.Diagnostics.Trace.WriteLine("DirectInput threw an exception");
                System.Diagnostics.Trace.WriteLine(err.Message);
                _deviceErrorCount++;
                return;
            }
            // An equal count skips the whole rebuild, even if one device was replaced by another.
            if (_devices.Count != _gameControllerList.Count)
            {
                // i is the position given to each device. Devices that cannot be opened, or new
                // ones that cannot be acquired, are skipped without using up a position.
                var i = 0;

                foreach (DeviceInstance instance in _gameControllerList)
                {
                    var instanceGuid = instance.InstanceGuid;
                    var forceFeedbackDriverGuid = instance.ForceFeedbackDriverGuid;

                    Joystick newdevice;
                    try
                    {
                        newdevice = new Joystick(_di, instanceGuid);
                    }
                    catch (Exception err)
                    {
                        System.Diagnostics.Trace.WriteLine("Unable to communicated with " + instance.InstanceName);
                        System.Diagnostics.Trace.WriteLine(err.Message);
                        continue;
                    }
                    Device alreadyFound = _devices.Find(dv => dv.Information.InstanceGuid == instanceGuid);
                    GameControllerControl control =
                        _gameControllers.Find(g => g.Device.Information.InstanceGuid == instanceGuid);
                    // Only new devices get a device file, settings, acquisition and a panel
                    // control; the extra Joystick for a known device is disposed at once.
                    if (alreadyFound == null)
                    {
                        var controllerFile = _storefolder + instanceGuid + ".ini";
                        var assignmentIni = new IniFile(controllerFile);
                        // Records name and product GUID in the device file, which is named after
                        // the instance GUID.
                        assignmentIni.IniWriteValue ("CONTROLLER", "NAME", newdevice.Information.InstanceName);
                        assignmentIni.IniWriteValue ("CONTROLLER", "PRODUCT", newdevice.Information.ProductGuid.ToString());

                        try
                        {
                            // Background and non-exclusive access lets the device be read while
                            // the window is not active and shared with other programs.
                            newdevice.SetCooperativeLevel(
                                new System.Windows.Interop.WindowInteropHelper(_parentWindow).Handle,
                                CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                            
                            newdevice.Properties.AxisMode = DeviceAxisMode.Absolute;
                            var success = Acquire(newdevice);
                            if (!success)
                            {
                                newdevice.SetCooperativeLevel(
                                    new System.Windows.Interop.WindowInteropHelper(_parentWindow).Handle,
                                    CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                                System.Diagnostics.Trace.WriteLine(newdevice.Information.InstanceName + " attempt in background mode");
                                success = Acquire(newdevice);
                            }
                            // A device that still cannot be acquired is disposed and left out,
                            // without a position or a panel entry.
                            if (!success)
                            { 
                                newdevice.Dispose();
                                continue;
                            }
                        }
                        catch (DirectInputNotFoundException ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex.Message);
                            newdevice.Dispose();
                            continue;
                        }
                        catch (DirectInputException ex)
                        {
                            System.Diagnostics.Trace.WriteLine(ex.Message);
                            newdevice.Dispose();
                            continue;
                        }
                        _devices.Add(newdevice);
                        // The panel control carries the position index, which SetAssignmentBoxes
                        // compares with the saved CONn number.
                        var d = new GameControllerControl(newdevice) { Index = i };

                        d.ObjectChanged += ObjectChanged;
                        
                        DevicePanel.Children.Add(d);
                        _gameControllers.Add(d);

                        Trace.WriteLine("Adding " + d.Device.Information.InstanceName + " (" +
                                        d.Device.Information.InstanceGuid + ") at " + d.Index + " (" +
                                        d.Device.Information.Type + ")");

                        // Collects a text report for the log file; only devices added in this pass
                        // appear in it.
                        deviceInfo += "CON" + i + "=" + newdevice.Information.InstanceName + "\n";
                        deviceInfo += "FFB: " + newdevice.Information.ForceFeedbackDriverGuid + "\n";
                        deviceInfo += "Instance GUID: " + newdevice.Information.InstanceGuid + "\n";
                        deviceInfo += "Product GUID: " + newdevice.Information.ProductGuid + "\n";
                        deviceInfo += d.DoiReport;
                    }
                    else
                    {
                        newdevice.Dispose();
                    }
                    // An existing panel control moves to the new position; for example, when the
                    // device before it disappears, index 2 becomes 1.
                    if (control != null)
                    {
                        control.Index = i;
                        Trace.WriteLine("Relocating " + control.Device.Information.InstanceName + " to " + control.Index);
                    }
                    i += 1;
                }
                // Assignments are matched again against the new positions without showing
                // messages, and the log is overwritten each time.
                SetAssignmentBoxes(false);
                File.WriteAllText(AppFolder.UserLogsDir + "launcher_controllers.log", deviceInfo);
            }
        }

        /// <summary>
        /// Loads every device file from the store folder into _knownControllers, keyed by the GUID
        /// taken from the file name.
        /// </summary>
        private void GetKnownControllers()
        {
            foreach(var confg in Directory.GetFiles(_storefolder, "*.ini"))
            {
                var controllerFile = new IniFile(confg);
                var base64 = confg.Replace(_storefolder, "").Replace(".ini", "");
                // A file whose name is not a GUID makes the Guid constructor throw
                // FormatException.
                var deconvert = new Guid(base64);

                var categories = controllerFile.GetCategories();

                var cmap = new Dictionary<string, Dictionary<string, string>>();
                foreach (var c in categories)
                {
                    var assignments = new Dictionary<string, string>();
                    var keys = controllerFile.GetKeys(c);
                    foreach (var k in keys)
                    {
                        assignments[k] = controllerFile.IniReadValue(c, k);
                    }
                    cmap[c] = assignments;
                }

                _knownControllers[deconvert] = cmap;
            }
        }

        /// <summary>
        /// Finds the caption for a box: the label at the same child index in labelssource as the
        /// box has in its StackPanel, or else the box's AssignedLabel.
        /// </summary>
        private string FindLabelText(ControllerAssignmentBox found, StackPanel labelssource)
        {
            var parent = found.Parent;
            string labeltext = null;
            if (parent is StackPanel)
            {
                // For example, the fourth box in its panel (index 3) takes the fourth label; a box
                // outside a StackPanel uses only AssignedLabel.
                var cindex = ((StackPanel)found.Parent).Children.IndexOf(found);
                if (labelssource.Children.Count > cindex)
                {
                    var label = (ControllerAssignmentLabel)labelssource.Children[cindex];
                    labeltext = label.Text;
                }
            }
            if (!string.IsNullOrEmpty(found.AssignedLabel) && labeltext == null)
            {
                labeltext = found.AssignedLabel;
            }
            return labeltext;
        }

        /// <summary>
        /// Timer tick, every 50 ms. It reads the pad, re-enumerates devices every 40 ticks, handles
        /// pad-button detection, updates pad activity markers, then polls each joystick and passes
        /// its state to its panel control.
        /// </summary>
        private void PollDevices(object sender, EventArgs e)
        {
            _xboxpad.Update();

            // Reset before GetDevices so the next re-enumeration is again 40 counted ticks later.
            if (_ticks == 40)
            {
                _ticks = 0;
                GetDevices();
            }
            
            // Pad detection needs a connected pad, the pad tab selected and an armed box that
            // expects a pad button.
            if (_xboxpad.Connected && XboxTab.IsSelected && _detectMode &&
                _expectingBox.DeviceObjectTypeExpected == DeviceObjectType.XboxButton)
            {
                var xboxbuttons = _xboxpad.Controller.GetState().Gamepad.Buttons;
                if (xboxbuttons != GamepadButtonFlags.None)
                {
                    // Only the first pressed flag is used: "A, B" becomes "A". It is then
                    // translated by VKMap into a value and an optional display name separated by a
                    // comma.
                    var button = xboxbuttons.ToString().Replace(" ", "").Split(',')[0].ToUpper();

                    button = _xboxpad.VKMap(button);
                    // Holding a button repeats it every tick; the same button is ignored until it
                    // is released, unless a duplicate warning is counting attempts.
                    if (prevxboxbutton == button && attemptcount == 0)
                    {
                        return;
                    }
                    prevxboxbutton = button;
                    var buttonParse = button.Split(',');
                    button = buttonParse[0];
                    var buttonFriendlyName = (buttonParse.Length > 1) ? buttonParse[1] : buttonParse[0];

                    // Same two-step duplicate check as for keys: another X360 box with the value,
                    // or an XBOXBUTTON box in another section.
                    ControllerAssignmentBox found =
                        _assignmentBoxes.Find(d => d.IniSection == "X360" && d.IniValue == button && d.IniKey != _expectingBox.IniKey) ??
                        _assignmentBoxes.Find(d => d.IniSection != _expectingBox.IniSection && d.IniValue == button && d.IniKey == "XBOXBUTTON");

                    if (found != null)
                    {
                        bool changeOccurred = false;
                        string labeltext = FindLabelText(found, SecondaryAssignmentLabels);

                        ControllerData.Text = buttonFriendlyName + " is already assigned";
                        ControllerData.Text += (!string.IsNullOrEmpty(labeltext) ? " to \"" + labeltext + "\"" : "");
                        ControllerData.Text += "\n\n";
                        ControllerData.Text += l18n["Press again to re-assign."];
                        // Releases add to attemptcount, so starting from 0 the button must be
                        // released three times and pressed a fourth time before the other box is
                        // cleared.
                        if (attemptcount > 2)
                        {
                            attemptcount = 0;
                            // let the user re-assign this button
                            found.Reset(true);
                            changeOccurred = true;
                        }
                        if (!changeOccurred)
                        {
                            return;
                        }
                    }
                    // Pad buttons bypass SetMapping and go straight into controls.ini, with no JOY
                    // or device file entry.
                    ControlsIni.IniWriteValue(_expectingBox.IniSection, _expectingBox.IniKey, button);
                    _expectingBox.Highlight = false;
                    _expectingBox.DeviceObject = buttonFriendlyName;
                    _expectingBox.DeviceName = "Xbox";
                    _expectingBox.IniValue = button;
                    DisableDetection();
                }
                else
                {
                    // Counts a release only after a press was seen, then clears prevxboxbutton so
                    // the next press is handled again.
                    if (prevxboxbutton != String.Empty)
                    {
                        attemptcount++;
                    }
                    prevxboxbutton = String.Empty;
                }
            }


            // XBOX BUTTONS
            if (_xboxpad.Connected && XboxTab.IsSelected && !_detectMode)
            {
                // Outside detect mode, pad boxes show a marker of 128 while their stored value is
                // among the pressed buttons and 0 otherwise.
                var xboxbuttons = _xboxpad.Controller.GetState().Gamepad.Buttons;

                if (xboxbuttons != GamepadButtonFlags.None)
                {
                    var activebuttons = xboxbuttons.ToString().Replace(" ", "").Split(',');

                    for (var i = 0; i < activebuttons.Length; i++)
                    {
                        var button = activebuttons[i];
                        var mapped = _xboxpad.VKMap(button);
                        var splitbutton = mapped.Split(',');

                        mapped = splitbutton[0];

                        activebuttons[i] = mapped;
                    }

                    // The flag names are mapped the same way as during detection, so they compare
                    // equal to the stored IniValue.
                    _assignmentBoxes.FindAll(d => (d.IniSection == "X360" || (d.IniKey == "XBOXBUTTON")))
                        .ForEach(box => box.UpdateActivityMarker(activebuttons.Contains(box.IniValue) ? 128 : 0));
                }
                else
                {
                    _assignmentBoxes.FindAll(d => (d.IniSection == "X360" || (d.IniKey == "XBOXBUTTON")))
                        .ForEach(box => box.UpdateActivityMarker(0));
                }
            }

            // Removing a device changes _devices, which would break this foreach, so each removal
            // below returns at once and the other devices are polled on the next tick.
            foreach (Joystick device in _devices)
            {
                try
                {
                    var p = device.Poll();

                    // A failed poll tries one re-acquire with the same cooperative level; if that
                    // fails too, the device is dropped.
                    if (p.IsFailure)
                    {
                        device.SetCooperativeLevel(
                                new System.Windows.Interop.WindowInteropHelper(_parentWindow).Handle,
                                CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                        var acquire = device.Acquire();
                        if (acquire.IsFailure)
                        {
                            RemoveDevice(device);
                            return;
                        }
                    }

                    JoystickState joystate = device.GetCurrentState();

                    // Any successful read ends the retry run, so only exceptions in a row count
                    // toward the 40 limit.
                    _retryticks = 0;

                    // Every child of DevicePanel is cast to GameControllerControl, so the panel
                    // must hold only those controls.
                    foreach (GameControllerControl label in DevicePanel.Children)
                    {
                        if (label.Device.Information.InstanceGuid == device.Information.InstanceGuid)
                        {
                            label.UpdateState(joystate);
                        }
                    }
                }
                catch (DirectInputException)
                {
                    // Below 40 exceptions in a row it tries to re-acquire and ends the tick; at 40
                    // the device is removed. At 50 ms a tick, that is about 2 seconds of errors.
                    _retryticks++;
                    if (_retryticks < 40)
                    {
                        try
                        {
                            device.SetCooperativeLevel(
                            new System.Windows.Interop.WindowInteropHelper(_parentWindow).Handle,
                            CooperativeLevel.Background | CooperativeLevel.NonExclusive);
                            device.Acquire();
                        }
                        catch (DirectInputException)
                        {
                            System.Diagnostics.Trace.WriteLine(device.Information.InstanceName + " disconnected");
                            RemoveDevice(device);
                        }
                        return;
                    }
                    RemoveDevice(device);
                    return;
                }
            }
            // Only reached when no device returned early, so a tick that ends in an error does not
            // count toward re-enumeration.
            _ticks++;
        }

        /// <summary>
        /// Drops a device: removes its panel control, marks its boxes "Disconnected", closes the
        /// gap in the position numbers, disposes the joystick and reloads assignments.
        /// </summary>
        private void RemoveDevice(Joystick device, bool showmessage = true)
        {
            
            // If no panel control matches, this new element is the one removed, which changes
            // nothing.
            UIElement ui = new UIElement();
            foreach(UIElement d in DevicePanel.Children)
            {
                var t = (GameControllerControl)d;
                if (t.Device.Information.InstanceGuid == device.Information.InstanceGuid)
                {
                    ui = d;
                }
            }
            DevicePanel.Children.Remove(ui);

            foreach (ControllerAssignmentBox assignmentbox in _assignmentBoxes)
            {
                // Boxes are matched by the stored device GUID and lose their object link, but keep
                // their section and key for a later reconnect.
                if (assignmentbox.DeviceGuid == device.Information.InstanceGuid)
                {
                    // Reset this box
                    assignmentbox.DeviceObject = "Disconnected";
                    assignmentbox.AssignedDeviceObject = null;
                }
            }
            var found = _gameControllers.Find(g => g.Device == device);
            if (found != null)
            {
                _gameControllers.Remove(found);
            }

            // Indices left as [0, 2, 3] become [0, 1, 2]: 2-1 = 1 > 0 becomes 1, then 3-1 = 2 > 1
            // becomes 2. Each call closes a gap of one.
            var lastval = -1;
            foreach (GameControllerControl g in _gameControllers)
            {
                if (g.Index - 1 > lastval)
                {
                    g.Index = g.Index - 1;
                    Trace.WriteLine("Relocating " + g.Device.Information.InstanceName + " to position " + g.Index);
                }
                lastval = g.Index;
            }

            // The joystick leaves the list before disposal, so later polls do not touch it.
            _devices.Remove(device);
            device.Dispose();
            SetAssignmentBoxes(showmessage);
        }

        /// <summary>
        /// After 3 seconds, renders the control at 96 dpi into launcher_controllers.jpg in the logs
        /// folder, JPEG quality 75; the timer runs once.
        /// </summary>
        private void RenderToJpeg()
        {
            var shottimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(3)};
            shottimer.Tick += (s, e) => {

            var renderBmp = new RenderTargetBitmap((int) ActualWidth,(int) ActualHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            renderBmp.Render(this);

            var encoder = new JpegBitmapEncoder {QualityLevel = 75};
            encoder.Frames.Add(BitmapFrame.Create(renderBmp));
            // Store snapshot in file
            using(Stream stm = File.Create(AppFolder.UserLogsDir + "\\launcher_controllers.jpg"))
            {
                encoder.Save(stm);
            }
            shottimer.Stop();
            };
            shottimer.Start();
        }

        /// <summary>
        /// Each assignment box registers itself with this handler; _assignmentBoxes holds only
        /// boxes that have raised it.
        /// </summary>
        private void AssignmentBoxRegister(object sender, RoutedEventArgs e)
        {
            _assignmentBoxes.Add((ControllerAssignmentBox) sender);
        }

        /// <summary>
        /// Fills pad boxes from the ini: X360-section boxes one by one with errors logged, then
        /// XBOXBUTTON boxes in other sections without that protection.
        /// </summary>
        private void LoadXboxAssignments()
        {
            List<ControllerAssignmentBox> xboxboxes =
                _assignmentBoxes.FindAll(d => d.IniSection == "X360");
            foreach (ControllerAssignmentBox ab in xboxboxes)
            {
                try
                {
                     setXboxAssignmentFromIni(ab);
                }
                catch(Exception)
                {
                    Trace.WriteLine("Could not assign a xbox value to " + ab.IniSection + "/" + ab.IniKey);
                }
            }

            // An exception from one of these XBOXBUTTON boxes is not caught here and stops the
            // loop.
            xboxboxes = _assignmentBoxes.FindAll(d => (d.IniKey == "XBOXBUTTON"));
            foreach (ControllerAssignmentBox ab in xboxboxes)
            {
                setXboxAssignmentFromIni(ab);
            }
        }

        /// <summary>
        /// Same as the pad version for keys: KEYBOARD-section boxes with errors logged, then KEY
        /// boxes in other sections without error handling.
        /// </summary>
        private void LoadKeyboardAssignments()
        {
            List<ControllerAssignmentBox> keyboardBoxes =
                _assignmentBoxes.FindAll(d => d.IniSection == "KEYBOARD");
            foreach (ControllerAssignmentBox ab in keyboardBoxes)
            {
                try
                {
                    setKeyboardAssignmentFromIni(ab);
                }
                catch(Exception)
                {
                    Trace.WriteLine("Could not assign a keyboard value to " + ab.IniSection + "/" + ab.IniKey);
                }
            }
            keyboardBoxes = _assignmentBoxes.FindAll(d => (d.IniKey == "KEY"));
            foreach(ControllerAssignmentBox ab in keyboardBoxes)
            {
                setKeyboardAssignmentFromIni(ab);
            }
        }

        /// <summary>
        /// Skips blank or "-1" values. Otherwise VKMapInv turns the stored value into a value and
        /// an optional display name, and the box shows that name.
        /// </summary>
        private void setXboxAssignmentFromIni(ControllerAssignmentBox ab)
        {
            string value = ControlsIni.IniReadValue(ab.IniSection, ab.IniKey).Trim();
            if (value == "-1" || value == "")
            {
                return;
            }
            // Without a comma in the result, the first part is both the value and the display
            // name.
            var kbt = _xboxpad.VKMapInv(value).Split(',');
            value = kbt[0];
            var displayname = (kbt.Length > 1) ? kbt[1] : kbt[0];
            ab.DeviceObject = displayname;
            ab.DeviceName = "Xbox";
            ab.IniValue = value;
        }

        /// <summary>
        /// Rebuilds a key box from its stored hex code, named the same way as in
        /// ControllerSetupKeyDown.
        /// </summary>
        private void setKeyboardAssignmentFromIni(ControllerAssignmentBox ab)
        {
            string value = ControlsIni.IniReadValue(ab.IniSection, ab.IniKey).Trim();
            if (value == "-1" || value == "")
            {
                return;
            }
            // "0x41" becomes "41" and parses as hex to 65; if parsing fails, TryParse leaves 0.
            var vkk = value.Replace("0x", "");
            var foundkey = 0;
            int.TryParse(vkk, NumberStyles.HexNumber, CultureInfo.CreateSpecificCulture("en-US"), out foundkey);

            var avkkey = KeyInterop.KeyFromVirtualKey(foundkey);
            // Map type 2 gives the character, used as the name for Oem keys as when the key was
            // assigned.
            var ch = MapVirtualKey((uint)foundkey, 2u);
            var chkeyname = Convert.ToChar(ch).ToString();
            var keyname = avkkey.ToString();
            if (avkkey >= Key.D0 && avkkey <= Key.D9)
            {
                keyname = keyname.TrimStart('D');
            }
            ab.DeviceObject = (keyname.Contains("Oem") ? chkeyname : keyname);
            ab.DeviceName = "Keyboard";
            ab.IniValue = value;
        }

        /// <summary>
        /// The scroller follows the box height, and the inner view stays 20 units shorter.
        /// </summary>
        private void DeviceScrollerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DeviceScroller.Height = DeviceBox.ActualHeight;
            DeviceView.Height = DeviceBox.ActualHeight - 20;
        }

        /// <summary>
        /// Ends detect mode and clears the armed box and its expected section, key and type.
        /// Callers must set _detectMode again before _expectingBox is read.
        /// </summary>
        private void DisableDetection(bool cleartext = true)
        {
            _detectMode = false;
            _expectedType = DeviceObjectType.None;
            if (cleartext)
            {
                ControllerData.Text = "";
            }
            _expectingBox = null;
            _expectedMappingSection = "";
            _expectedMappingKey = "";
        }

        /// <summary>
        /// Turns combining off first, so the callback writes separate MIN values and unlocks the
        /// sliders before the mapping is cleared.
        /// </summary>
        public void ResetThrottleBrakes(Object sender, EventArgs e)
        {
            CombinedThrottle = false; //unbind axis
            ResetAssignment(sender, e);
        }

        /// <summary>
        /// Marks a box's key as "-1". For joystick boxes outside SHIFTER it also clears the section
        /// JOY. Key and pad boxes keep it, since they never set it.
        /// </summary>
        public void ResetAssignment(Object sender, EventArgs e)
        {
            var ab = (ControllerAssignmentBox)sender;
            ControlsIni.IniWriteValue(ab.IniSection, ab.IniKey, "-1");
            // The shifter shares one JOY for all gears, so it may be cleared only when no gear is
            // mapped any more.
            if (ab.IniSection != "SHIFTER")
            {
                if (ab.DeviceObjectTypeExpected != DeviceObjectType.Key &&
                    ab.DeviceObjectTypeExpected != DeviceObjectType.XboxButton &&
                    ab.DeviceObjectTypeExpected != DeviceObjectType.XboxAxis)
                {
                    ControlsIni.IniWriteValue(ab.IniSection, "JOY", "-1");
                }
            }
            else
            {
                // For example, GEAR_2 still set to "5" makes the method return at once with JOY
                // kept; only when every GEAR_ key is "-1" is JOY reset for an axis or button box.
                var shifterAssignments = ControlsIni.GetKeys("SHIFTER");
                var shifterJoy = false;
                foreach (var assignment in shifterAssignments)
                {
                    if (!assignment.Contains("GEAR_"))
                    {
                        continue;
                    }
                    shifterJoy = ControlsIni.IniReadValue("SHIFTER", assignment) != "-1";
                    if (shifterJoy)
                    {
                        return;
                    }
                }
                if (!shifterJoy)
                {
                    if (ab.DeviceObjectTypeExpected == DeviceObjectType.Axis ||
                        ab.DeviceObjectTypeExpected == DeviceObjectType.Button)
                    {
                        ControlsIni.IniWriteValue("SHIFTER", "JOY", "-1");
                    }
                }
            }
        }

        /// <summary>
        /// Last mapped pad value seen during detection, kept with its display part; empty means no
        /// button was held on the last tick.
        /// </summary>
        private String prevxboxbutton = "";

        /// <summary>
        /// Disposes every joystick still in the list, then the DirectInput instance.
        /// </summary>
        public void Dispose()
        {
            foreach (Joystick device in _devices)
            {
                device.Dispose();
            }
            _di.Dispose();
        }
    }
}
