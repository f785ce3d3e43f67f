using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using AC.Launcher.Utility;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for ControllerAssignmentBox.xaml
    /// </summary>
    public partial class ControllerAssignmentBox
    {
        /// <summary>
        /// Specifies whether this ControllerAssignmentBox
        /// is checking for key presses rather than controller input
        /// </summary>
        public bool ExpectKeyInput
        {
            get { return (bool)GetValue(ExpectKeyInputProperty); }
            set { SetValue(ExpectKeyInputProperty, value); }
        }
        public static readonly DependencyProperty ActivityMarkerHalfProperty = DependencyProperty.Register("ActivityMarkerHalf", typeof(bool), typeof(ControllerAssignmentBox));
        public static readonly DependencyProperty InvertedProperty = DependencyProperty.Register("Inverted", typeof(bool), typeof(ControllerAssignmentBox));
        public static readonly DependencyProperty ShowDeviceNameProperty = DependencyProperty.Register("ShowDeviceName", typeof(bool), typeof(ControllerAssignmentBox), new PropertyMetadata(true));
        public static readonly DependencyProperty ExpectKeyInputProperty = DependencyProperty.Register("ExpectKeyInput", typeof(bool), typeof(ControllerAssignmentBox), new PropertyMetadata(false));

        private string _deviceobjectext = "";

        public ControllerAssignmentBox()
        {
            InitializeComponent();
        }

        public bool ShowDeviceName
        {
            get { return (bool)GetValue(ShowDeviceNameProperty); }
            set { SetValue(ShowDeviceNameProperty, value); }
        }

        /// <summary>
        /// Returns true if this box is in use
        /// </summary>
        public bool IsAssigned
        {
            get { return AssignedDeviceObject != null; }
        }

        public ActivityIndicatorType IndicatorType { get; set; }
        public Guid DeviceGuid { get; set; }
        public string DeviceName
        {
            get { return DeviceNameBox.Text; }
            set { DeviceNameBox.Text = value; }
        }
        public string DeviceObject
        {
            get { return DeviceObjectBox.Text; }
            set
            {
                DeviceObjectBox.Foreground = (value != "click to assign" ? Brushes.White : new SolidColorBrush(Color.FromArgb(255, 192, 192, 192)));
                DeviceObjectBox.Text = value;
            }
        }
        public string DeviceObjectOrder { get; set; }
        public int DeviceObjectIndex { get; set; }

        /// <summary>
        /// Indicates where the activity level should be centered on the visual indicator.
        /// False = middle, True = end
        /// </summary>
        public bool ActivityMarkerHalf
        {
            get { return (bool)GetValue(ActivityMarkerHalfProperty); }
            set { SetValue(ActivityMarkerHalfProperty, value); }
        }
        public bool Inverted
        {
            get { return (bool)GetValue(InvertedProperty); }
            set { SetValue(InvertedProperty, value); }
        }
        public bool Highlight
        {
            get { return MainBorder.Background != Brushes.Black; }
            set
            {
                if (value)
                {
                    _deviceobjectext = DeviceObjectBox.Text;
                    OnHighlighted(new EventArgs());
                    ActivityGutter.Visibility = Visibility.Hidden;
                }
                DeviceObjectBox.Text = value ? "waiting for input" : _deviceobjectext;
                BtnDelete.Visibility = Visibility.Hidden;
                MainBorder.Background = (value ? new SolidColorBrush(Color.FromArgb(255, 169, 00, 00)) : Brushes.Black);
            }
        }
        public string IniSection { get; set; }
        public string IniKey { get; set; }
        public string IniValue { get; set; }
        public DeviceObjectType DeviceObjectTypeExpected { get; set; }
        public ControllerObjectControl AssignedDeviceObject { get; set; }
        public int DeviceIndex { get; set; }

        // Event that fires when this box is
        // being set for new input
        public event EventHandler Highlighted;
        private void UserControlMouseEnter(object sender, MouseEventArgs e)
        {
            if (!Highlight && DeviceObjectBox.Text != "click to assign" && !ExpectKeyInput)
            BtnDelete.Visibility = Visibility.Visible;
        }
        private void UserControlMouseLeave(object sender, MouseEventArgs e)
        {
            if (!Highlight)
                BtnDelete.Visibility = Visibility.Hidden;
        }
        protected void OnHighlighted(EventArgs e)
        {
            if (Highlighted != null) Highlighted(this, e);
        }
        // Visualises the current joystick motion
        int _currentMarkerValue = 32767;
        public void UpdateActivityMarker()
        {
            UpdateActivityMarker(_currentMarkerValue);
        }

        public void UpdateActivityMarker(int newvalue)
        {
            if (AssignedDeviceObject == null)
            {
                ActivityDot.Visibility = Visibility.Hidden;
                ActivityBar.Visibility = Visibility.Hidden;
                return;
            }
            _currentMarkerValue = newvalue;
            ActivityGutter.Visibility = Visibility.Visible;

            if (DeviceObjectTypeExpected == DeviceObjectType.Button || DeviceObjectTypeExpected == DeviceObjectType.POV)
            {
                ActivityBar.Margin = new Thickness(0, 0, 0, 0);
                ActivityBar.Visibility = (newvalue == 128 ? Visibility.Visible : Visibility.Hidden);
            }

            if (DeviceObjectTypeExpected != DeviceObjectType.Axis) return;

            var width = ActivityGutter.ActualWidth;
            var halfvalue = (ActivityMarkerHalf ? 32767 : 65535);
            newvalue = (ActivityMarkerHalf ? newvalue - halfvalue : newvalue);
            
            if (IndicatorType == ActivityIndicatorType.Dot)
            {
                ActivityDot.Visibility = Visibility.Visible;
                var adjustedvalue = (Inverted ? (halfvalue - newvalue) * (width - ActivityDot.ActualWidth) / halfvalue : newvalue * (width - ActivityDot.ActualWidth) / halfvalue);
                ActivityDot.Margin = new Thickness(adjustedvalue, 0, 0, 0);
                return;
            }

            var adjustement = (Inverted ? newvalue * width / halfvalue : width - newvalue * width / halfvalue);
            adjustement = (ActivityMarkerHalf && Inverted ? width + adjustement : adjustement);
            ActivityBar.Visibility = Visibility.Visible;
            ActivityBar.Margin = new Thickness(0, 0, adjustement, 0);
        }

        public void Reset(bool triggerboxreset = true)
        {
            DeviceIndex = -1;
            DeviceGuid = new Guid();
            DeviceObjectIndex = -1;

            if (AssignedDeviceObject != null)
            {
                foreach (ControllerAssignmentBox box in AssignedDeviceObject.AssignedTo)
                {
                    if (!box.IsAssigned)
                        AssignedDeviceObject.AssignedTo.Remove(box);
                }
                AssignedDeviceObject.AssignedTo.Remove(this);
                AssignedDeviceObject = null;
            }
            ActivityGutter.Visibility = Visibility.Hidden;
            DeviceName = "";
            DeviceObject = "click to assign";

            //trigger a box reset
            if (triggerboxreset) OnReset(this, new EventArgs());
        }

        public event EventHandler BoxReset;


        private void OnReset(object sender, EventArgs e)
        {
            if (BoxReset != null) BoxReset(sender,e);
        }

        private void BtnDeleteMouseDown(object sender, MouseButtonEventArgs e)
        {
            Reset();
            e.Handled = true;
        }

    }
}
