/*
 * Shows one controller binding as a WPF control: a device name, the device object text, an
 * activity gutter with a dot or bar, and a delete button. The box counts as assigned either
 * through AssignedDeviceObject or through IniValue. The setters for both call OnBoxAssigned, so
 * the "click to assign" prompt follows IsAssigned. Setting Highlight to true saves the object
 * text, raises Highlighted and switches to the waiting-for-input view. UpdateActivityMarker turns
 * raw input values into marker positions. Reset detaches the box from its device object's
 * AssignedTo list, clears its state and raises BoxReset unless the caller turns that off.
 */
namespace AC.Launcher.Controls
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using AC.Launcher.Utility;

    /// <summary>
    ///     Interaction logic for ControllerAssignmentBox.xaml
    /// </summary>
    public partial class ControllerAssignmentBox : UserControl
    {
        /// <summary>
        /// Fetches the localized string table from the running App on each access; OnRender uses it
        /// for the "unavailable" prompt.
        /// </summary>
        public LanguageDictionary l18n
        {
            get
            {
                return ((App)Application.Current).LangDict;
            }
        }
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        #region Dependency Properties

        public static readonly DependencyProperty ActivityMarkerHalfProperty =
            DependencyProperty.Register("ActivityMarkerHalf", typeof (bool), typeof (ControllerAssignmentBox));

        public static readonly DependencyProperty InvertedProperty =
            DependencyProperty.Register("Inverted", typeof (bool), typeof (ControllerAssignmentBox));

        public static readonly DependencyProperty ShowDeviceNameProperty =
            DependencyProperty.Register("ShowDeviceName", typeof (bool), typeof (ControllerAssignmentBox),
                                        new PropertyMetadata(true));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(ControllerAssignmentBox), new PropertyMetadata(""));
        public static readonly DependencyProperty ExpectKeyInputProperty =
            DependencyProperty.Register("ExpectKeyInput", typeof(bool), typeof(ControllerAssignmentBox), new PropertyMetadata(false));
        public static readonly DependencyProperty AssignedLabelProperty =
            DependencyProperty.Register("AssignedLabel", typeof(string), typeof(ControllerAssignmentBox), new PropertyMetadata(""));

        #endregion

        #region Variables and Properties

        private ControllerObjectControl _assigneddeviceobject;
        /// <summary>
        /// Last value stored by UpdateActivityMarker once past its unassigned check; the
        /// parameterless overload replays it.
        /// </summary>
        private int _currentMarkerValue = 32767;
        private string _deviceobjectext = ""; // used to store the object string value while box is in highlighted state

        public ControllerAssignmentBox()
        {
            InitializeComponent();
        }

        public string AssignedLabel
        {
            get { return (string)GetValue(AssignedLabelProperty); }
            set { SetValue(AssignedLabelProperty, value); }
        }

        /// <summary>
        /// Starts empty; for types other than Axis and Button, IsAssigned treats both empty and
        /// "-1" as unassigned.
        /// </summary>
        private string _inivalue = "";

        /// <summary>
        /// A disabled box gets a "No" cursor, the localized "unavailable" prompt and half opacity
        /// each time it renders.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (!IsEnabled)
            {
                Cursor = Cursors.No;
                ClickToAssign.Text = l18n["unavailable"];
                Opacity = 0.5;
            }
            base.OnRender(drawingContext);
        }

        public bool ExpectKeyInput
        {
            get { return (bool)GetValue(ExpectKeyInputProperty); }
            set { SetValue(ExpectKeyInputProperty, value); }
        }

        public bool ShowDeviceName
        {
            get { return (bool) GetValue(ShowDeviceNameProperty); }
            set { SetValue(ShowDeviceNameProperty, value); }
        }

        /// <summary>
        /// With no device object, the box is assigned when a device name is present. With a device
        /// object, Axis and Button are always assigned, and other types depend on IniValue. For
        /// example, an XboxButton box holding a device object and IniValue "-1" reports false.
        /// </summary>
        public bool IsAssigned
        {
            get
            {
                if (AssignedDeviceObject == null)
                {
                    return DeviceName.Length > 0;
                }

                switch (DeviceObjectTypeExpected)
                {
                    case DeviceObjectType.Axis:
                    case DeviceObjectType.Button:
                        return AssignedDeviceObject != null;

                    default:
                        return !String.IsNullOrEmpty(IniValue) && IniValue != "-1";
                }
            }
        }

        public ActivityIndicatorType IndicatorType { get; set; }

        public Guid DeviceGuid { get; set; }

        public string DeviceName
        {
            get { return DeviceNameBox.Text; }
            set { DeviceNameBox.Text = value; }
        }

        /// <summary>
        /// The text is grey only when it is exactly "click to assign"; any other text, including
        /// "", is white.
        /// </summary>
        public string DeviceObject
        {
            get { return DeviceObjectBox.Text; }
            set
            {
                DeviceObjectBox.Foreground = (value == "click to assign" ? new SolidColorBrush(Color.FromArgb(255, 192, 192, 192)) : Brushes.White);
                DeviceObjectBox.Text = value;
            }
        }

        public string DeviceObjectOrder { get; set; }

        public int DeviceObjectIndex { get; set; }

        public bool ActivityMarkerHalf
        {
            get { return (bool) GetValue(ActivityMarkerHalfProperty); }
            set { SetValue(ActivityMarkerHalfProperty, value); }
        }

        public bool Inverted
        {
            get { return (bool) GetValue(InvertedProperty); }
            set { SetValue(InvertedProperty, value); }
        }

        public bool Highlight
        {
            // Compares by reference against the shared Brushes.Black instance; the setter assigns
            // that same instance when un-highlighting.
            get { return MainBorder.Background != Brushes.Black; }
            set
            {
                if (value)
                {
                    _deviceobjectext = DeviceObjectBox.Text; // save the object string
                    // Highlighted is raised before the view switches to the waiting state.
                    OnHighlighted(new EventArgs());
                    ClickToAssign.Visibility = Visibility.Hidden;
                    WaitingForInput.Visibility = Visibility.Visible;
                    ActivityGutter.Visibility = Visibility.Hidden;
                    DeviceObjectBox.Visibility = Visibility.Hidden;
                }
                else
                {
                    // Brings the click-to-assign prompt back only if the box is still unassigned.
                    OnBoxAssigned();
                    WaitingForInput.Visibility = Visibility.Hidden;
                    DeviceObjectBox.Visibility = Visibility.Visible;
                }
                // The delete button is hidden in both states; on mouse enter it is shown again
                // only when the box is not highlighted.
                BtnDelete.Visibility = Visibility.Hidden;
                MainBorder.Background = value
                                            ? new SolidColorBrush(Color.FromArgb(255, 169, 0, 0))
                                            : Brushes.Black;
            }
        }

        public string IniSection { get; set; }

        public string IniKey { get; set; }

        public string IniValue
        {
            get { return _inivalue; }
            set
            {
                // The value is stored before OnBoxAssigned runs, because IsAssigned may read it.
                _inivalue = value;
                OnBoxAssigned();
            }
        }

        public DeviceObjectType DeviceObjectTypeExpected { get; set; }

        public ControllerObjectControl AssignedDeviceObject
        {
            get { return _assigneddeviceobject; }
            set
            {
                // The value is stored before OnBoxAssigned runs, because IsAssigned checks it
                // first.
                _assigneddeviceobject = value;
                OnBoxAssigned();
            }
        }

        public int DeviceIndex { get; set; }

        #endregion

        #region Events

        public event EventHandler Highlighted;

        /// <summary>
        /// Shows the delete button on hover when the box is not highlighted and either has a device
        /// name or reports assigned.
        /// </summary>
        private void UserControlMouseEnter(object sender, MouseEventArgs e)
        {
            if (DeviceName.Length > 0 && !Highlight)
            {
                BtnDelete.Visibility = Visibility.Visible;
            }
            else if (!Highlight && IsAssigned)
                BtnDelete.Visibility = Visibility.Visible;
        }

        private void UserControlMouseLeave(object sender, MouseEventArgs e)
        {
            // While highlighted, the button keeps whatever state the Highlight setter gave it.
            if (!Highlight)
                BtnDelete.Visibility = Visibility.Hidden;
        }

        protected void OnHighlighted(EventArgs e)
        {
            // Copies the delegate to a local first, so an unsubscribe between the null check and
            // the call cannot invoke null.
            var handler = Highlighted;
            if (handler != null) handler(this, e);
        }

        #endregion

        #region Functions

        public void UpdateActivityMarker()
        {
            UpdateActivityMarker(_currentMarkerValue);
        }

        public bool Activity { get; set; }

        /// <summary>
        /// Without a device object, both markers are hidden and nothing is stored. XboxButton is
        /// exempt from this, since it needs no device object.
        /// </summary>
        public void UpdateActivityMarker(int newvalue)
        {
            if (AssignedDeviceObject == null && DeviceObjectTypeExpected != DeviceObjectType.XboxButton)
            {
                ActivityDot.Visibility = Visibility.Hidden;
                ActivityBar.Visibility = Visibility.Hidden;
                return;
            }

            // The raw value is stored before the half-range shift below, so a replay shifts it
            // again correctly.
            _currentMarkerValue = newvalue;
            ActivityGutter.Visibility = Visibility.Visible;
            // For on/off objects, 128 means active: the bar fills the whole gutter and Activity is
            // set. Any other value hides the bar and clears Activity.
            if (DeviceObjectTypeExpected == DeviceObjectType.Button ||
                DeviceObjectTypeExpected == DeviceObjectType.POV ||
                DeviceObjectTypeExpected == DeviceObjectType.XboxButton)
            {
                ActivityBar.Margin = new Thickness(0, 0, 0, 0);
                ActivityBar.Visibility = newvalue == 128 ? Visibility.Visible : Visibility.Hidden;
                Activity = newvalue == 128;
            }
            if (DeviceObjectTypeExpected == DeviceObjectType.Axis)
            {
                // ActualWidth is 0 until layout has run, so every position then works out to 0.
                double width = ActivityGutter.ActualWidth;
                // Full scale is 65535, or 32767 in half mode. In half mode the value is shifted
                // down by 32767, so input 49151 becomes 16384.
                var fullScaleVal = ActivityMarkerHalf ? 32767 : 65535;
                newvalue = ActivityMarkerHalf ? newvalue - fullScaleVal : newvalue;

                double xPos;

                if (IndicatorType == ActivityIndicatorType.Dot)
                {
                    ActivityDot.Visibility = Visibility.Visible;
                    // The dot travels over the gutter width minus its own width. For example, with
                    // width 200, dot 10 and value 32767 at full scale, xPos = 32767*190/65535 ≈ 95
                    // either way round.
                    xPos = Inverted
                               ? (fullScaleVal - newvalue)*(width - ActivityDot.ActualWidth)/fullScaleVal
                               : newvalue*(width - ActivityDot.ActualWidth)/fullScaleVal;
                    ActivityDot.Margin = new Thickness(xPos, 0, 0, 0);
                }
                else
                {
                    // The bar is sized by its right margin. When not inverted, the margin is width
                    // - v*width/fullScale, so with width 200 in half mode and v = 16384 it is
                    // about 100. At full value the margin is 0 and the bar is full.
                    xPos = Inverted
                               ? newvalue*width/fullScaleVal
                               : width - newvalue*width/fullScaleVal;
                    // In half mode with inversion, the whole gutter width is added to the right
                    // margin.
                    xPos = ActivityMarkerHalf && Inverted ? (width + xPos) : xPos;
                    ActivityBar.Visibility = Visibility.Visible;
                    ActivityBar.Margin = new Thickness(0, 0, xPos, 0);
                }
            }
        }

        public void Reset(bool triggerboxreset = true)
        {
            // Clears the device identifiers to -1 and to Guid.Empty.
            DeviceIndex = -1;
            DeviceGuid = new Guid();
            DeviceObjectIndex = -1;
            if (AssignedDeviceObject != null)
            {
                try
                {
                    // Drops boxes sharing this device object that no longer report assigned. The
                    // loop runs over a copy, so removing from the list does not end it.
                    foreach (ControllerAssignmentBox aBox in AssignedDeviceObject.AssignedTo.ToArray())
                    {
                        // While this box still holds its device object, an Axis or Button box
                        // counts as assigned here. It is then removed on the next step instead.
                        if (!aBox.IsAssigned)
                            AssignedDeviceObject.AssignedTo.Remove(aBox);
                    }
                }
                catch (InvalidOperationException)
                {
                    Trace.WriteLine("Error removing assigned control " + AssignedDeviceObject.ParentDeviceName);
                }
                // This box is removed from the list even when it still reports assigned.
                AssignedDeviceObject.AssignedTo.Remove(this);
                // Going through the property setter also refreshes the prompt.
                AssignedDeviceObject = null;
            }
            ActivityGutter.Visibility = Visibility.Hidden;
            DeviceName = "";
            // An empty object text gets the white foreground, not the grey one.
            DeviceObject = "";
            // "-1" is the unassigned marker that IsAssigned checks for IniValue-based types.
            IniValue = "-1";
            ClickToAssign.Visibility = Visibility.Visible;
            // Passing false resets the box without notifying BoxReset subscribers.
            if (triggerboxreset)
                OnReset(this, new EventArgs());
        }

        private void OnBoxAssigned()
        {
            // Called by every setter that can change IsAssigned, and by un-highlighting.
            ClickToAssign.Visibility = IsAssigned ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Raised by Reset with this box as sender, unless triggerboxreset is false.
        /// </summary>
        public event EventHandler BoxReset;
        public event EventHandler BoxAssigned;

        private void OnReset(object sender, EventArgs e)
        {
            var handler = BoxReset;
            if (handler != null) handler(sender, e);
        }

        #endregion

        #region Form Event Handlers and Supporting

        private void BtnDeleteMouseDown(object sender, MouseButtonEventArgs e)
        {
            Reset();
            // Marking the event handled stops the mouse-down from bubbling to the box's parent
            // elements after the reset.
            e.Handled = true;
        }

        #endregion
    }
}
