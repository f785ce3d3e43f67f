/*
 * Base WPF control for one controller input object that tracks its value, raises ValueChanged and
 * keeps linked assignment boxes' activity markers current. OnValueChanged records the first value
 * it sees, timestamps the event, adds absolute movement to ValueInPeriod and clears that sum every
 * 20 changes before notifying subscribers. Assign and Indicate are empty virtual hooks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AC.Launcher.Controls
{
    public class ControllerObjectControl : UserControl
    {
        public ControllerObjectControl()
        {
        }
        public delegate void ControllerEventHandler(object sender, ControllerEventArgs e);


        private short _ticks = 0;

        protected Color ACRed = Color.FromArgb(255, 189, 0, 0);
        protected SolidColorBrush ACRedBrush = new SolidColorBrush(Color.FromArgb(255, 189, 0, 0));
        public bool AutoCenter { get; set; }
        public int CurrentValue { get; set; }
        public int ValueInPeriod { get; set; }
        public Guid DeviceInstanceGuid { get; set; }
        public GameControllerControl ParentDevice { get; set; }
        public int FirstValue { get; set; }
        public int Index { get; set; }
        public bool IsDoiInitialized { get; private set; }

        public DeviceObjectType ControlType { get; set; }
        public event ControllerEventHandler ValueChanged;

        /// <summary>
        /// Pushes newvalue to each box's activity marker. A box that no longer points at this
        /// control is removed and the method returns at once, so boxes after it miss this update;
        /// returning right after Remove also stops enumerating the changed list.
        /// </summary>
        public void UpdateAssignmentBoxes(int newvalue)
        {
            if (AssignedTo != null)
            {
                foreach (ControllerAssignmentBox box in AssignedTo)
                {
                    if (box.AssignedDeviceObject == null || !box.AssignedDeviceObject.Equals(this))
                    {
                        AssignedTo.Remove(box);
                        return;
                    }
                    box.UpdateActivityMarker(newvalue);
                }
            }
        }

        public List<ControllerAssignmentBox> AssignedTo = new List<ControllerAssignmentBox>();

        public virtual void Assign()
        {

        }

        public virtual void Indicate(bool active)
        {
        }


        public int BeldelixAxisOrder
        {
            get
            {
                return _beldelixAxisOrder;
            }
            set
            {
                // Setting -1 hides the control and any other value shows it; the field's -1
                // default never passes through here, so it does not hide the control alone.
                Visibility = value == -1 ? Visibility.Hidden : Visibility.Visible;
                _beldelixAxisOrder = value;
      
            }
        }




        /// <summary>
        /// Reads -1 without a parent device, and writes are dropped in that case.
        /// </summary>
        public int ParentDeviceIndex
        {
            get
            {
                if (ParentDevice == null) return -1;
                return ParentDevice.Index;
            }
            set
            {
                if (ParentDevice != null)
                    ParentDevice.Index = value;
            }
        }

        public Guid ParentDeviceGuid { get; set; }
        public Guid ParentProductGuid { get; set; }

        public string ParentDeviceName { get; set; }

        private int _beldelixAxisOrder = -1;

        public short LargeTicks
        {
            get
            {
                return _largeticks;
            }
        }
        /// <summary>
        /// Counts changes up to a cap of 3.
        /// </summary>
        public short Ticks
        {
            get
            {
                return _ticks;
            }
        }

        private short _largeticks = 0;

        protected virtual void OnValueChanged(ControllerEventArgs e)
        {
            // The first change sets FirstValue and marks its event args as the initializing one.
            if (!IsDoiInitialized)
            {
                FirstValue = e.NewValue;
                e.Initialized = true;
                IsDoiInitialized = true;
            }
            e.Timestamp = DateTime.Now;
            if (_ticks < 3) _ticks++;
            // Example: old 100, new 40 adds 60.
            int movement = Math.Abs(e.NewValue - e.OldValue);
            ValueInPeriod += movement;
            _largeticks++;
            // The 20th change's movement is added and then cleared, so ValueInPeriod sums at most
            // 19 changes.
            if (_largeticks == 20)
            {
                ValueInPeriod = 0;
                _largeticks = 0;
            }
            if (ValueChanged != null)
                ValueChanged(this, e);
        }
    }

}
