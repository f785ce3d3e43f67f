/*
 * Walks a user through assigning and calibrating a steering wheel, pedals and shifter controls,
 * driven by controller events passed to WizardObjectChanged. Each event first updates a per-device
 * table of raw axis values and the live preview graphics. It then runs the branch for the current
 * Stage, which waits for enough axis travel or a button press before recording an assignment or a
 * calibration reading and advancing Stage. Assignments, the Min/Max pedal readings, WheelDegrees
 * and the invert flags are the shared state that later stages and the previews read, so the stages
 * depend on running in order. The back button runs whatever _backAction the current stage
 * installed, and both exit and save return all of this state to its starting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace AC.Launcher.Controls
{
    public partial class WizardControl : UserControl
    {
        /// <summary>
        /// Latest raw reading of each axis, indexed by the control's ParentDeviceIndex (0 to 63)
        /// and its Index (0 to 7). It is written on every axis event and read by the stage logic
        /// and the previews.
        /// </summary>
        readonly int[,] _axis = new int[64,8];

        /// <summary>
        /// Maps a role name such as "Steering", "PedalThrottle", "GearUp" or "Gear3" to the control
        /// assigned to it. Whether a key is present is how the stages tell that a role is done.
        /// ResetAssignment matches keys by substring, so role names that share text are cleared
        /// together.
        /// </summary>
        public Dictionary<string, ControllerObjectControl> Assignments = new Dictionary<string, ControllerObjectControl>();

        /// <summary>
        /// Raised by the save button before the wizard resets, so a handler still sees the
        /// collected assignments and calibration.
        /// </summary>
        public EventHandler WizardSave;

        /// <summary>
        /// Full lock-to-lock rotation worked out in the SteeringDegreesSet stage. 0 means it has
        /// not been measured yet, and a negative result also sets InvertSteering.
        /// </summary>
        public int WheelDegrees { get; set; }
        public bool InvertSteering { get; set;}
        public bool InvertThrottle { get; set;}
        public bool InvertBrake { get; set;}
        public bool InvertClutch { get; set;}
        /// <summary>
        /// Raw axis readings captured while the pedal is held down (Max) and after it is released
        /// (Min). -65535 marks a reading not yet taken, and UpdateAxisIndicators checks for it
        /// before drawing that pedal.
        /// </summary>
        public int MaxThrottle { get; set; }
        public int MinThrottle { get; set; }
        public int MaxBrake { get; set; }
        public int MinBrake { get; set; }
        public int MaxClutch { get; set; }
        public int MinClutch { get; set; }
        /// <summary>
        /// Maps the raw Max/Min readings into -1..1 through RemapAxisRanges. A reading still at the
        /// -65535 marker comes out as -3.
        /// </summary>
        public double MaxThrottleFloat
        {
            get { return RemapAxisRanges(MaxThrottle); }
        }
        public double MinThrottleFloat
        {
            get { return RemapAxisRanges(MinThrottle); }
        }
        public double MaxBrakeFloat
        {
            get { return RemapAxisRanges(MaxBrake); }
        }
        public double MinBrakeFloat
        {
            get { return RemapAxisRanges(MinBrake); }
        }
        public double MaxClutchFloat
        {
            get { return RemapAxisRanges(MaxClutch); }
        }
        public double MinClutchFloat
        {
            get { return RemapAxisRanges(MinClutch); }
        }
        /// <summary>
        /// True when the brake was found on the same axis as the throttle.
        /// </summary>
        public bool CombinePedals { get; set; }
        public bool HShifterActive { get; set; }
        /// <summary>
        /// Device index of the control assigned to first gear, or -1 when no H-shifter gear was
        /// set.
        /// </summary>
        public int HShifterControllerIndex { get; set; }
        /// <summary>
        /// Running sum of absolute changes on each axis, indexed the same way as _axis. Stages
        /// compare it against thresholds (5000, 10000, 15000) so that a small twitch never selects
        /// an axis. A fresh zeroed array replaces it on back, exit and save.
        /// </summary>
        private int[,] _axisMovement = new int[64,8];
        /// <summary>
        /// Current step of the wizard. GetPreviousStage and GetNextStage step through the enum by
        /// its declaration order.
        /// </summary>
        public WizardStage Stage { get; set; }
        /// <summary>
        /// Undo step installed by the stage that shows the back button; WizardBackButtonClicked
        /// runs it.
        /// </summary>
        private Action _backAction;

        /// <summary>
        /// Linear interpolation from one integer range onto another. The cast to double before
        /// multiplying keeps the fraction that integer division would drop.
        /// </summary>
        double remap(int value, int sourcelow, int sourcehigh, int targetlow, int targethigh)
        {
            return targetlow + ((double)(value - sourcelow) * (targethigh - targetlow) / (sourcehigh - sourcelow));
        }

        /// <summary>
        /// Maps a raw 0..65535 reading onto -1..1: 0 gives -1, 65535 gives 1, and 32767 gives about
        /// -0.0000153.
        /// </summary>
        public double RemapAxisRanges(int source)
        {
            double target = remap(source, 0, 65535, -1, 1);
            // A tiny positive result is raised to 0.0001. For 32768 the remap is 1/65535, about
            // 0.0000153, which becomes 0.0001; exactly 0 and negative values pass through
            // unchanged.
            if (target < 0.0001 && target > 0) target = 0.0001;
            return target;
        }

        /// <summary>
        /// Removes every assignment whose key contains the prefix anywhere. "Pedal" clears all
        /// three pedals, and "Gear" clears GearUp, GearDown and Gear1 to GearR alike.
        /// </summary>
        void ResetAssignment(string prefix)
        {
            // ToList copies the matches first, because removing entries from the dictionary while
            // enumerating it would throw.
            foreach (var p in Assignments.Where(p => p.Key.Contains(prefix)).ToList())
            {
                Assignments.Remove(p.Key);
            }
        }

        /// <summary>
        /// Closes the wizard without saving. It puts every calibration value, assignment and
        /// movement counter back to its starting value, so the next run begins at Welcome.
        /// </summary>
        void WizardExitButtonClicked(object sender, MouseButtonEventArgs e)
        {
            Visibility = Visibility.Hidden;
            Assignments = new Dictionary<string, ControllerObjectControl>();
            // The next run measures the wheel, the pedals and the shifter again.
            WheelDegrees = 0;
            InvertSteering = InvertThrottle = InvertBrake = InvertClutch = HShifterActive = false;
            // -65535 is the "not calibrated" marker tested in UpdateAxisIndicators.
            MinThrottle = MaxThrottle = MinBrake = MaxBrake = MinClutch = MaxClutch = -65535;
            HShifterControllerIndex = -1;
            _axisMovement = new int[64,8];
            Pedals.PressPedal(WizardPedal.None, false);
            Stage = WizardStage.Welcome;
            Welcome.IsSelected = true;
            TextRedoGears.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Clears all movement counters before running the stage's undo step, so whichever stage
        /// follows counts axis travel from zero again.
        /// </summary>
        void WizardBackButtonClicked(object sender, MouseButtonEventArgs e)
        {
            _axisMovement = new int[64,8];
            _backAction();
        }

        public WizardControl()
        {
            InitializeComponent();
            HShifterActive = false;
            HShifterControllerIndex = -1;
            // Each time the control is shown or hidden, the back button is hidden and the continue
            // indicator blinks six times at one-second intervals.
            IsVisibleChanged += (sender, args) =>
                                {
                                    TheBackButton(false);
                                    ContinueButton(true, repeat: 6, msec: 1000);
                                };
            // All pedal limits start at the -65535 marker, so no pedal preview is drawn before its
            // readings are taken.
            MinThrottle = -65535;
            MaxThrottle = -65535;
            MinBrake = -65535;
            MaxBrake = -65535;
            MaxClutch = -65535;
            MinClutch = -65535;
        }

        /// <summary>
        /// Shows or hides the continue button. indicate defaults to true, so the TheButton
        /// indicator is triggered even by calls that hide the button.
        /// </summary>
        private void ContinueButton(bool show, bool indicate = true, int repeat = 2, int msec = 500)
        {
            if (indicate) TheButton.Indicate(true, repeat, msec);
            ButtonContinue.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        private void TheBackButton(bool show)
        {
            BackButton.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }
        
        /// <summary>
        /// SetAxisValue, AxisValue and the AxisMovement overloads all address the two tables by the
        /// control's ParentDeviceIndex and Index.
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
        /// Adds increment to the axis's running travel and returns the new total, so a caller can
        /// accumulate and test in one step.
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
        /// Reports whether any role already uses a control with the same device, index and type.
        /// When nothing matches, FirstOrDefault yields a default pair whose Value is null, which
        /// gives false.
        /// </summary>
        private bool IsAssigned(ControllerObjectControl c)
        {
            try
            {
                return Assignments.FirstOrDefault(z => z.Value.Index == c.Index && z.Value.ParentDeviceIndex == c.ParentDeviceIndex && z.Value.ControlType == c.ControlType).Value != null;
            }
            catch (NullReferenceException)
            {
                // Entries set to null by UnassignGears make z.Value.Index throw during the scan;
                // that case is reported as not assigned.
                return false;
            }
        }

        /// <summary>
        /// Runs execute only when the role exists and its control matches compare by device, index
        /// and type.
        /// </summary>
        private void ExecuteIfAssignmentSame(ControllerObjectControl compare, string assignment, Action execute)
        {
            if (Assignments.ContainsKey(assignment))
            {
                if ( AreControlsSame(compare, Assignments[assignment])) execute();
            }
        }

        /// <summary>
        /// Mirrors gear buttons onto the final preview shifters. A press moves the sequential
        /// preview, or moves the H-shifter to the assigned gear with reverse shown as position 8.
        /// Releasing any H gear puts the preview back to position 0.
        /// </summary>
        private void UpdateButtonIndicator(ControllerObjectControl incoming, ControllerEventArgs e)
        {
            if (ButtonPressed(e))
            {
                ExecuteIfAssignmentSame(incoming, "GearUp", () => FinalSequential.ShiftUp());
                ExecuteIfAssignmentSame(incoming, "GearDown", () => FinalSequential.ShiftDown());
                ExecuteIfAssignmentSame(incoming, "Gear1", () => FinalShifter.ShiftTo(1));
                ExecuteIfAssignmentSame(incoming, "Gear2", () => FinalShifter.ShiftTo(2));
                ExecuteIfAssignmentSame(incoming, "Gear3", () => FinalShifter.ShiftTo(3));
                ExecuteIfAssignmentSame(incoming, "Gear4", () => FinalShifter.ShiftTo(4));
                ExecuteIfAssignmentSame(incoming, "Gear5", () => FinalShifter.ShiftTo(5));
                ExecuteIfAssignmentSame(incoming, "Gear6", () => FinalShifter.ShiftTo(6));
                ExecuteIfAssignmentSame(incoming, "Gear7", () => FinalShifter.ShiftTo(7));
                ExecuteIfAssignmentSame(incoming, "GearR", () => FinalShifter.ShiftTo(8));
            }

            if (ButtonReleased(e))
            {
                ExecuteIfAssignmentSame(incoming, "Gear1", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "Gear2", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "Gear3", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "Gear4", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "Gear5", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "Gear6", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "Gear7", () => FinalShifter.ShiftTo(0));
                ExecuteIfAssignmentSame(incoming, "GearR", () => FinalShifter.ShiftTo(0));
            }
        }

        /// <summary>
        /// Redraws the wheel and pedal previews from the latest raw values, skipping any part whose
        /// calibration is still missing.
        /// </summary>
        private void UpdateAxisIndicators()
        {
            double angle;
            int axisValue;
            if (Assignments.ContainsKey("Steering") && WheelDegrees != 0)
            {
                axisValue = AxisValue(Assignments["Steering"]);
                // Scales the offset from centre to degrees across the full range. With
                // WheelDegrees 900 and a reading of 65535, 900 * 32768 / 65535 is about 450, half
                // the lock.
                angle = (double)(Math.Abs(WheelDegrees) * (axisValue - 32767)) / 65535;
                if (InvertSteering) angle = -angle;
                FinalWheel.RotateTo((int)angle);
            }
            double pedalPct;
            // Min is only set in the release stage, so a pedal is drawn only after both of its
            // readings exist.
            if (Assignments.ContainsKey("PedalThrottle") && MinThrottle != -65535)
            {
                axisValue = AxisValue(Assignments["PedalThrottle"]);
                // Fraction of travel from the released reading: Min 0, Max 65535 and a reading of
                // 16384 give 0.25.
                pedalPct = (double)(axisValue - MinThrottle) / Math.Abs(MaxThrottle - MinThrottle);
                // For a reversed axis Min is above Max, so the fraction comes out negative and is
                // flipped. Min 65535, Max 0 and a reading of 16384 give -0.75, shown as 0.75.
                if (InvertThrottle) pedalPct = -pedalPct;
                PedalBars.SetThrottle(pedalPct);
                FinalPedals.SetThrottle(pedalPct);
            }
            if (Assignments.ContainsKey("PedalBrake") && MinBrake != -65535)
            {
                axisValue = AxisValue(Assignments["PedalBrake"]);
                pedalPct = (double)(axisValue - MinBrake) / Math.Abs(MaxBrake - MinBrake);
                if (InvertBrake) pedalPct = -pedalPct;
                PedalBars.SetBrake(pedalPct);
                FinalPedals.SetBrake(pedalPct);
            }
            if (Assignments.ContainsKey("PedalClutch") && MinClutch != -65535)
            {
                axisValue = AxisValue(Assignments["PedalClutch"]);
                pedalPct = (double)(axisValue - MinClutch) / Math.Abs(MaxClutch - MinClutch);
                if (InvertClutch) pedalPct = -pedalPct;
                PedalBars.SetClutch(pedalPct);
                FinalPedals.SetClutch(pedalPct);
            }
        }

        /// <summary>
        /// Steps back one enum value but stays at Welcome; BackInGears uses it.
        /// </summary>
        private WizardStage GetPreviousStage(WizardStage current)
        {
            if (current == WizardStage.Welcome) return current;
            else return current - 1;
        }

        /// <summary>
        /// Steps forward one enum value but stays at Completed.
        /// </summary>
        private WizardStage GetNextStage(WizardStage current)
        {
            if (current == WizardStage.Completed) return current;
            else return current + 1;
        }

        /// <summary>
        /// Handles every controller event. It stores axis readings and refreshes the previews
        /// first, so the stage logic below reads current values, then runs the branch for Stage. A
        /// return leaves the stage unchanged and waits for the next event. A break after setting
        /// Stage moves on, and the new stage's display code runs on the following event.
        /// </summary>
        public void WizardObjectChanged(ControllerObjectControl sender, ControllerEventArgs e)
        {
            int steering = 0, rotate;

            if (e.ObjectType == DeviceObjectType.Axis)
            {
                SetAxisValue(sender, e.NewValue);
                UpdateAxisIndicators();
            }

            if (e.ObjectType == DeviceObjectType.Button) UpdateButtonIndicator(sender, e);

            // steering stays 0 until a steering axis is assigned; the centring and degree stages
            // read it.
            if (Assignments.ContainsKey("Steering")) steering = AxisValue(Assignments["Steering"]);
            switch (Stage)
            {
                // Any button event, whether press or release, starts the steering steps.
                case WizardStage.Welcome:
                    TheBackButton(false);
                    ContinueButton(true, repeat: 2, msec: 500);
                    if (e.ObjectType == DeviceObjectType.Button)
                    {
                        Stage = WizardStage.SteeringMove;
                        TabSteering.IsSelected = true;
                        ContinueButton(false, repeat: 2, msec: 500);
                        SteeringWheel.SeeSaw(25, 1000);
                    }
                    break;

                case WizardStage.SteeringMove:

                    TextSteeringMove.IsSelected = true;

                    // Skips axis events from controls whose Ticks count is below 3.
                    if (e.ObjectType == DeviceObjectType.Axis && sender.Ticks < 3) return;

                    // First part: the first axis to build up more than 15000 units of total travel
                    // becomes the steering axis. After that, a button press moves on.
                    if (!Assignments.ContainsKey("Steering"))
                    {
                        if (!AxisMoved(e)) return;
                        AxisMovement(sender, Math.Abs(e.OldValue - e.NewValue));
                        if (AxisMovement(sender) > 5000)
                        {
                            // moving the wheel sufficient to be sure this isn't an accidental control movement, and determine the rotation direction
                            rotate = 180 * (e.NewValue - 32767) / 15000;
                            // Integer math, capped at 90 degrees either way. A reading of 40267
                            // gives 180 * 7500 / 15000 = 90.
                            if (rotate > 90) rotate = 90;
                            if (rotate < -90) rotate = -90;
                            SteeringWheel.RotateTo(rotate);
                        }
                        // Below 15000 the glow brightens with travel; for example, 7500 units
                        // gives 255 * 7500 / 15000 = 127.
                        if (AxisMovement(sender) < 15000)
                        {
                            // "assigning" the axis value until we goto the next section
                            SteeringWheel.DisplayActivity(true, 255, 255 * AxisMovement(sender) / 15000); // fade in the "arc glow" indicator
                            break;
                        }
                        SteeringWheel.RotateTo(0, 750); // hide the go left go right indicator
                        Assignments["Steering"] = sender;
                        SteeringWheel.DisplayActivity(false, 255, 0); // fade out the arc glow indicator
                        ContinueButton(true, repeat: 2, msec: 500);
                    }
                    else
                    {
                        // Once the axis is assigned, only a button press advances to centring.
                        if (!ButtonPressed(e)) return;
                        Stage = WizardStage.SteeringCenter;
                        TextSteeringCenter.IsSelected = true;
                        ContinueButton(false, repeat: 2, msec: 500);
                    }
                    break;

                // Waits until the steering reading is within 1500 of the 32767 centre. Only then
                // is the continue button shown and a press accepted.
                case WizardStage.SteeringCenter:

                    ContinueButton(false, repeat: 2, msec: 500);
                    if (Math.Abs(steering - 32767) > 1500) return;
                    SetAxisMovement(Assignments["Steering"], 0);
                    SteeringWheel.RotateTo(0, 750);
                    ContinueButton(true, repeat: 2, msec: 500);
                    if (!ButtonPressed(e)) return;
                    Stage = WizardStage.SteeringDegrees;
                    break;

                // The preview wheel is drawn turned 90 degrees. The user must turn the real wheel
                // at least 1000 units off centre before a press is accepted, and that position is
                // what SteeringDegreesSet measures.
                case WizardStage.SteeringDegrees:

                    TextSteeringDegrees.IsSelected = true;
                    SteeringWheel.RotateTo(90, 500);
                    ContinueButton(false, repeat: 2, msec: 500);

                    if (Math.Abs(steering - 32767) < 1000) return;
                    ContinueButton(true, repeat: 2, msec: 500);
                    if (!ButtonPressed(e)) return;
                    Stage = WizardStage.SteeringDegreesSet;
                    TextSteeringDegreesSet.IsSelected = true;
                    break;

                case WizardStage.SteeringDegreesSet:

                    // Computed only while WheelDegrees is 0, from the steering reading at that
                    // moment. It is reset to 0 when this stage sends the user back to re-measure.
                    if (WheelDegrees == 0)
                    {
                        // 5898150 is 90 * 65535. If an offset d from centre matches the 90 degrees
                        // shown, the full range is 90 * 65535 / d. A reading of 39320 gives d =
                        // 6553 and 900 degrees.
                        WheelDegrees = 5898150 / (steering - 32767);
                        // Small offsets give values over 1180 and are clamped with the sign kept.
                        // For example, d = 1000 gives 5898, which is stored as 1180.
                        if (Math.Abs(WheelDegrees) > 1180) WheelDegrees = WheelDegrees > 0 ? 1180 : -1180;
                        TextDegreesValue.Text = WheelDegrees.ToString().Replace("-", "") + "°";
                        ContinueButton(true, repeat: 2, msec: 500);
                        // A wheel that reads below centre when turned toward the shown 90 degrees
                        // yields a negative value, and steering is treated as inverted.
                        if (WheelDegrees < 0) InvertSteering = true;
                    }

                    // Live preview using the measured range. With 900 degrees and the 39320
                    // reading, 900 * 6553 / 65535 truncates to 89.
                    rotate = WheelDegrees * (steering - 32767) / 65535;
                    SteeringWheel.RotateTo(rotate);
                    if (AxisMoved(e))
                    {
                        // Travel of more than 10000 on any axis other than steering sends the user
                        // back to re-measure. WheelDegrees is cleared so the next pass recomputes
                        // it.
                        if (!AreControlsSame(Assignments["Steering"], sender))
                        {
                            AxisMovement(sender, Math.Abs(e.OldValue - e.NewValue));
                            if (AxisMovement(sender) > 10000)
                            {
                                Stage = WizardStage.SteeringDegrees;
                                TextSteeringDegrees.IsSelected = true;
                                WheelDegrees = 0;
                                break;
                            }
                        }
                    }
                    if (!ButtonPressed(e)) return;
                    Stage = WizardStage.PedalsThrottle; // start of pedals
                    break;

                // Dims all three pedal bars; each returns to full opacity once its press and
                // release readings are taken.
                case WizardStage.PedalsThrottle:

                    PedalBars.GroupThrottle.Opacity = 0.5;
                    PedalBars.GroupBrake.Opacity = 0.5;
                    PedalBars.GroupClutch.Opacity = 0.5;
                    ContinueButton(false, repeat: 2, msec: 500);
                    TabPedals.IsSelected = true;
                    TextThrottle.IsSelected = true;
                    Pedals.PressPedal(WizardPedal.Accelerator);
                    // The first unused axis to travel more than 15000 units becomes the throttle.
                    // Once it is assigned, a button press records the pressed reading and moves on
                    // to release.
                    if (!Assignments.ContainsKey("PedalThrottle"))
                    {
                        if (!AxisMoved(e)) return;
                        // An axis already used by another role, such as steering, is ignored here.
                        if (!IsAssigned(sender))
                        {
                            AxisMovement(sender, Math.Abs(e.OldValue-e.NewValue));
                            if (AxisMovement(sender) > 15000)
                            {
                                Assignments["PedalThrottle"] = sender;
                                ContinueButton(true, repeat: 2, msec: 500);
                            }
                        }
                    }
                    else
                    {
                        ContinueButton(true, repeat: 2, msec: 500);
                        if (!ButtonPressed(e)) return;
                        MaxThrottle = AxisValue(Assignments["PedalThrottle"]);
                        Stage = WizardStage.PedalsThrottleRelease;
                    }
                    break;

                // Zeroing the throttle travel on every event here lets the brake stage measure
                // fresh travel on the same axis, which it needs in order to detect combined
                // pedals.
                case WizardStage.PedalsThrottleRelease:

                    TextRelease.IsSelected = true;
                    Pedals.PressPedal(WizardPedal.Accelerator, false);
                    SetAxisMovement(Assignments["PedalThrottle"], 0);
                    if (!ButtonPressed(e)) return;
                    MinThrottle = AxisValue(Assignments["PedalThrottle"]);
                    // A released reading above the pressed one marks a reversed axis; for example,
                    // Max 0 and Min 65535 sets InvertThrottle.
                    if (MinThrottle > MaxThrottle) InvertThrottle = true;
                    PedalBars.GroupThrottle.Opacity = 1;
                    Stage = WizardStage.PedalsBrake;
                    break;

                case WizardStage.PedalsBrake:

                    ContinueButton(false, repeat: 2, msec: 500);
                    TextBrake.IsSelected = true;
                    // CombinePedals is worked out again from scratch until a brake is assigned.
                    if (!Assignments.ContainsKey("PedalBrake")) CombinePedals = false;
                    Pedals.PressPedal(WizardPedal.Brake);
                    if (!Assignments.ContainsKey("PedalBrake"))
                    {
                        if (!AxisMoved(e)) return;
                        // The throttle axis is accepted here even though it is already assigned,
                        // so one axis can serve as both pedals.
                        if (!IsAssigned(sender) || AreControlsSame(Assignments["PedalThrottle"], sender))
                        {
                            AxisMovement(sender, Math.Abs(e.OldValue - e.NewValue));
                            if (AxisMovement(sender) > 15000)
                            {
                                if (AreControlsSame(Assignments["PedalThrottle"], sender))
                                    CombinePedals = true;

                                if (CombinePedals)
                                {
                                    // On a combined axis whose throttle is reversed, the brake is
                                    // not assigned while the new value is at or below the
                                    // throttle's released reading.
                                    if (InvertThrottle && e.NewValue <= MinThrottle) return;
                                }
                                Assignments["PedalBrake"] = sender;
                                ContinueButton(true, repeat: 2, msec: 500);
                            }
                        }
                    }
                    else
                    {
                        ContinueButton(true, repeat: 2, msec: 500);
                        if (!ButtonPressed(e)) return;
                        MaxBrake = AxisValue(Assignments["PedalBrake"]);
                        Stage = WizardStage.PedalsBrakeRelease;
                    }
                    break;

                // Works like the throttle release: a press takes the released reading and flags a
                // reversed axis.
                case WizardStage.PedalsBrakeRelease:

                    TextRelease.IsSelected = true;
                    Pedals.PressPedal(WizardPedal.Brake, false);
                    if (!ButtonPressed(e)) return;
                    MinBrake = AxisValue(Assignments["PedalBrake"]);
                    if (MinBrake > MaxBrake) InvertBrake = true;
                    PedalBars.GroupBrake.Opacity = 1;
                    Stage = WizardStage.PedalsClutch;
                    break;

                case WizardStage.PedalsClutch:

                    ContinueButton(false, repeat: 2, msec: 500);
                    TextClutch.IsSelected = true;
                    Pedals.PressPedal(WizardPedal.Clutch);
                    if (!Assignments.ContainsKey("PedalClutch"))
                    {
                        if (!AxisMoved(e)) return;
                        // Checked before IsAssigned, so moving the throttle axis here skips the
                        // clutch entirely and leaves PedalClutch unset.
                        if (AreControlsSame(Assignments["PedalThrottle"], sender))
                        {
                            Stage = WizardStage.PedalsDone;// same axis as the throttle: no separate clutch pedal
                            break;
                        }
                        if (!IsAssigned(sender))
                        {
                            AxisMovement(sender, Math.Abs(e.OldValue - e.NewValue));
                            if (AxisMovement(sender) > 15000)
                            {
                                Assignments["PedalClutch"] = sender;
                                ContinueButton(true, repeat: 2, msec: 500);
                            }
                        }
                    }
                    else
                    {
                        ContinueButton(true, repeat: 2, msec: 500);
                        if (!ButtonPressed(e)) return;
                        MaxClutch = AxisValue(Assignments["PedalClutch"]);
                        Stage = WizardStage.PedalsClutchRelease;
                    }
                    break;

                case WizardStage.PedalsClutchRelease:

                    TextRelease.IsSelected = true;
                    Pedals.PressPedal(WizardPedal.Clutch, false);
                    if (!ButtonPressed(e)) return;
                    MinClutch = AxisValue(Assignments["PedalClutch"]);
                    if (MinClutch > MaxClutch) InvertClutch = true;
                    PedalBars.GroupClutch.Opacity = 1;
                    Stage = WizardStage.PedalsDone;
                    break;

                // Installs an undo that clears every key containing "Pedal" and restarts at the
                // throttle. The stored Min and Max readings stay until new ones are recorded.
                case WizardStage.PedalsDone:

                    TextPedalsDone.IsSelected = true;
                    TheBackButton(true);
                    _backAction = () =>
                    {
                        ResetAssignment("Pedal");
                        Stage = WizardStage.PedalsThrottle;
                        Pedals.PressPedal(WizardPedal.None);
                        Pedals.PressPedal(WizardPedal.Accelerator);
                        TextThrottle.IsSelected = true;
                        TheBackButton(false);
                        ContinueButton(false, repeat: 2, msec: 500);
                    };
                    ContinueButton(true, repeat: 2, msec: 500);
                    if (!ButtonPressed(e)) return;
                    Stage = WizardStage.GearsSequentialUp;
                    TheBackButton(false);
                    break;

                case WizardStage.GearsSequentialUp:

                    // Clears every key containing "Gear", including GearUp and GearDown, on each
                    // event here, so returning to this stage discards the whole gear set.
                    ResetAssignment("Gear");
                    ContinueButton(false, repeat: 2, msec: 500);
                    TheBackButton(false);

                    // show sequential shifter, hide the h-shifter
                    TheHShifter.Opacity = 0;
                    TheHShifter.ShiftTo(0);
                    TheSeqShifter.ShiftTo(1);
                    TheSeqShifter.Opacity = 1;
                    TheSeqShifter.IndicateUp();
                    TabGears.IsSelected = true;
                    TextSequentialUp.IsSelected = true;
                    if (!ButtonPressed(e)) return;
                    // A button already used by another role is refused, and the stage waits for
                    // another press.
                    if (!IsAssigned(sender))
                    {
                        Assignments["GearUp"] = sender;
                        TheSeqShifter.ShiftUp();
                    }
                    else return;
                    Stage = WizardStage.GearsSequentialDown;
                    break;

                case WizardStage.GearsSequentialDown:

                    // Only GearDown is cleared, so the GearUp from the previous stage survives.
                    ResetAssignment("GearDown");
                    TheBackButton(true);

                    TheHShifter.Opacity = 0;
                    TheHShifter.ShiftTo(0);
                    TheSeqShifter.Opacity = 1;
                    // Back undoes the downshift shown and returns to GearsSequentialUp through
                    // BackInGears.
                    _backAction = () =>
                    {
                        TheSeqShifter.ShiftDown();
                        TheSeqShifter.IndicateUp();
                        BackInGears();
                        TheBackButton(false);
                    };

                    TextSequentialDown.IsSelected = true;
                    TheSeqShifter.IndicateDown();
                    if (!ButtonPressed(e)) return;
                    if (!IsAssigned(sender))
                    {
                        Assignments["GearDown"] = sender;
                        TheSeqShifter.ShiftDown();
                    }
                    else return;
                    Stage = WizardStage.GearsHShifterActive;
                    break;

                case WizardStage.GearsHShifterActive:

                    TextHShifterActive.IsSelected = true;
                    FinalSequential.ShiftTo(1);
                    ResetAssignment("Gear1");
                    // The H gear stages after this one install no undo of their own, so back keeps
                    // stepping one stage at a time through BackInGears.
                    _backAction = BackInGears;
                    if (AxisMoved(e))
                    {
                        // Moving the throttle axis here ends the wizard without any H-shifter
                        // gears.
                        if (AreControlsSame(Assignments["PedalThrottle"], sender))
                        {
                            Stage = WizardStage.Completed;
                            TheSeqShifter.ShiftTo(2);
                            ContinueButton(false, repeat: 2, msec: 500);
                            TheBackButton(false);
                            break;
                        }
                    }

                    // Past the throttle check, the preview switches from the sequential shifter to
                    // the H-shifter showing first gear.
                    TheSeqShifter.Opacity = 0;
                    TheSeqShifter.IndicateNone();
                    TheHShifter.Opacity = 1;
                    TheHShifter.ShiftTo(1);
                    if (!ButtonPressed(e)) return;
                    // The first accepted gear also records which device the H-shifter is on.
                    if (HShifterValid(sender))
                    {
                        HShifterActive = true;
                        HShifterControllerIndex = sender.ParentDeviceIndex;
                        Assignments["Gear1"] = sender;
                    }
                    else return;
                    Stage = WizardStage.Gears2;
                    TheHShifter.ShiftTo(2);
                    TextGear2.IsSelected = true;
                    break;

                case WizardStage.Gears2:

                    TextGear2.IsSelected = true;
                    TheHShifter.ShiftTo(2);
                    ResetAssignment("Gear2");
                    if (!ButtonPressed(e)) return;
                    // Gears 2 to 6 follow the same pattern: a refused control leaves the stage
                    // waiting for another press.
                    if (HShifterValid(sender)) Assignments["Gear2"] = sender;
                    else return;
                    Stage = WizardStage.Gears3;
                    TheHShifter.ShiftTo(3);
                    TextGear3.IsSelected = true;
                    break;

                case WizardStage.Gears3:

                    TextGear3.IsSelected = true;
                    TheHShifter.ShiftTo(3);
                    ResetAssignment("Gear3");
                    if (!ButtonPressed(e)) return;
                    if (HShifterValid(sender)) Assignments["Gear3"] = sender;
                    else return;
                    Stage = WizardStage.Gears4;
                    TheHShifter.ShiftTo(4);
                    TextGear4.IsSelected = true;
                    break;

                case WizardStage.Gears4:

                    TextGear4.IsSelected = true;
                    TheHShifter.ShiftTo(4);
                    ResetAssignment("Gear4");
                    if (!ButtonPressed(e)) return;
                    if (HShifterValid(sender)) Assignments["Gear4"] = sender;
                    else return;
                    Stage = WizardStage.Gears5;
                    TheHShifter.ShiftTo(5);
                    TextGear5.IsSelected = true;
                    break;

                case WizardStage.Gears5:

                    TextGear5.IsSelected = true;
                    TheHShifter.ShiftTo(5);
                    ResetAssignment("Gear5");
                    if (!ButtonPressed(e)) return;
                    if (HShifterValid(sender)) Assignments["Gear5"] = sender;
                    else return;
                    Stage = WizardStage.Gears6;
                    TheHShifter.ShiftTo(6);
                    TextGear6.IsSelected = true;
                    break;

                case WizardStage.Gears6:

                    TextGear6.IsSelected = true;
                    TheHShifter.ShiftTo(6);
                    ResetAssignment("Gear6");
                    // GearR is cleared here and in Gears7, so stepping back from reverse discards
                    // it and hides the redo note.
                    ResetAssignment("GearR");
                    TextRedoGears.Visibility = Visibility.Hidden;
                    ContinueButton(false, repeat: 2, msec: 500);
                    if (!ButtonPressed(e)) return;
                    if (HShifterValid(sender)) Assignments["Gear6"] = sender;
                    else return;
                    Stage = WizardStage.Gears7;
                    TheHShifter.ShiftTo(7);
                    TextGear7.IsSelected = true;
                    break;

                case WizardStage.Gears7:

                    TextGear7.IsSelected = true;
                    TheHShifter.ShiftTo(7);
                    ResetAssignment("Gear7");
                    ResetAssignment("GearR");
                    TextRedoGears.Visibility = Visibility.Hidden;
                    ContinueButton(false, repeat: 2, msec: 500);
                    // An event from the throttle control here leaves Gear7 unset and moves
                    // straight to reverse.
                    if (AreControlsSame(Assignments["PedalThrottle"], sender))
                    {
                        Stage = WizardStage.GearsR;
                        TextGearR.IsSelected = true;
                        TheHShifter.ShiftTo(8);
                        break;
                    }
                    if (!ButtonPressed(e)) return;
                    if (HShifterValid(sender)) Assignments["Gear7"] = sender;
                    else return;
                    Stage = WizardStage.GearsR;
                    TextGearR.IsSelected = true;
                    TheHShifter.ShiftTo(8);
                    break;

                case WizardStage.GearsR:

                    TextGearR.IsSelected = true;
                    TheHShifter.ShiftTo(8);
                    FinalSequential.ShiftTo(1);

                    if (AreControlsSame(Assignments["PedalThrottle"], sender) && Assignments.ContainsKey("GearR")) // if they pressed the same pedal which is assigned to the throttle, they think this is a sequential shifter
                    {
                        // The null entries left by UnassignGears are removed by
                        // ResetAssignment("Gear") when GearsSequentialUp runs next.
                        UnassignGears();
                        TextRedoGears.Visibility = Visibility.Hidden;
                        Stage = WizardStage.GearsSequentialUp;
                        TextSequentialUp.IsSelected = true;
                        Assignments.Remove("GearR");
                        ContinueButton(false, repeat: 2, msec: 500);
                        break;
                    }
                    if (!ButtonPressed(e)) return;
                        
                    // The first press stores reverse if HShifterValid accepts it, and shows the
                    // redo note and continue button either way. A later press of any other control
                    // finishes the wizard, while pressing the reverse control again keeps waiting.
                    if (!Assignments.ContainsKey("GearR"))
                    {
                        if ( HShifterValid(sender) ) Assignments["GearR"] = sender;
                        TextRedoGears.Visibility = Visibility.Visible;
                        ContinueButton(true, repeat: 2, msec: 500);
                    }
                    else
                    {
                        if (!AreControlsSame(sender, Assignments["GearR"]))
                        {
                            Stage = WizardStage.Completed;
                            ContinueButton(false, repeat: 2, msec: 500);
                            TheBackButton(false);
                            break;
                        }
                    }
                    break;

                // Starter, GlanceLeft and GlanceRight each take the first button press not already
                // used by another role, then advance.
                case WizardStage.Starter:

                    ContinueButton(false, repeat: 2, msec: 500);
                    TabMisc.IsSelected = true;
                    TextStarter.IsSelected = true;
                    if (!ButtonPressed(e)) return;
                    if (!IsAssigned(sender)) Assignments["Starter"] = sender;
                    else return;
                    Stage = WizardStage.GlanceLeft;
                    TextGlanceLeft.IsSelected = true;
                    break;

                case WizardStage.GlanceLeft:

                    if (!ButtonPressed(e)) return;
                    if (!IsAssigned(sender)) Assignments["GlanceLeft"] = sender;
                    else return;
                    Stage = WizardStage.GlanceRight;
                    TextGlanceRight.IsSelected = true;
                    break;

                case WizardStage.GlanceRight:

                    if (!ButtonPressed(e)) return;
                    if (!IsAssigned(sender)) Assignments["GlanceRight"] = sender;
                    else return;
                    Stage = WizardStage.Completed;
                    TabDone.IsSelected = true;
                    TextCompleted.IsSelected = true;
                    break;

                case WizardStage.Completed:
                    TabDone.IsSelected = true;
                    TextCompleted.IsSelected = true;
                    // Dims the final shifter preview when no H-shifter gear was assigned.
                    if (!Assignments.ContainsKey("Gear1")) FinalShifter.Opacity = 0.25;
                    break;
            }
        }

        /// <summary>
        /// Steps the stage and the gear text tabs back together, then replays a dummy event so the
        /// earlier stage redraws.
        /// </summary>
        private void BackInGears()
        {
            Stage = GetPreviousStage(Stage);
            TabGearsText.SelectedIndex -= 1;
            // Back stays visible only while an earlier gear tab exists.
            TheBackButton(TabGearsText.SelectedIndex > 0);
            ContinueButton(false, repeat: 2, msec: 500);
            // The dummy has type None and indices of -1, so it matches no assignment. Its
            // ObjectType None passes neither ButtonPressed nor AxisMoved, so each stage stops at
            // its first input check.
            ControllerObjectControl newitem = new ControllerObjectControl {ParentDeviceIndex = -1, ControlType = DeviceObjectType.None, Index = -1};
            WizardObjectChanged(newitem, new ControllerEventArgs { ObjectType = DeviceObjectType.None });
        }

        /// <summary>
        /// Leaves the gear keys present with null values. AreControlsSame treats null as matching
        /// only null, and IsAssigned reports false when it meets them.
        /// </summary>
        private void UnassignGears()
        {
            Assignments["Gear1"] = null;
            Assignments["Gear2"] = null;
            Assignments["Gear3"] = null;
            Assignments["Gear4"] = null;
            Assignments["Gear5"] = null;
            Assignments["Gear6"] = null;
            Assignments["Gear7"] = null;
            Assignments["GearR"] = null;
        }

        /// <summary>
        /// A control can be used as an H gear if it is unassigned or is one of the sequential
        /// buttons, and is not already an H gear.
        /// </summary>
        private bool HShifterValid(ControllerObjectControl sender)
        {
            return (!IsAssigned(sender) || IsSequential(sender)) && !IsInHShifter(sender);
        }

        /// <summary>
        /// Compares with GearUp and GearDown; the indexer lookups need both keys to be present.
        /// </summary>
        private bool IsSequential(ControllerObjectControl sender)
        {
            return AreControlsSame(sender, Assignments["GearUp"]) || AreControlsSame(sender, Assignments["GearDown"]);
        }

        private bool IsInHShifter(ControllerObjectControl sender)
        {
            bool result;
            try
            {
                // The || chain stops at the first match, so gears are checked in order 1 to 7,
                // then R. When it reaches a gear key that is not present, the indexer throws and
                // the result is false.
                result = AreControlsSame(sender, Assignments["Gear1"]) || AreControlsSame(sender, Assignments["Gear2"]) || AreControlsSame(sender, Assignments["Gear3"]) || AreControlsSame(sender, Assignments["Gear4"]) || AreControlsSame(sender, Assignments["Gear5"]) || AreControlsSame(sender, Assignments["Gear6"]) || AreControlsSame(sender, Assignments["Gear7"]) || AreControlsSame(sender, Assignments["GearR"]);
            }
            catch ( KeyNotFoundException)
            {
                return false;
            }
            return result;
        }

        /// <summary>
        /// A press is a button event with value 128 and a release is value 0; other values count as
        /// neither.
        /// </summary>
        private bool ButtonPressed(ControllerEventArgs e)
        {
            return e.ObjectType == DeviceObjectType.Button && e.NewValue == 128;
        }

        private bool ButtonReleased(ControllerEventArgs e)
        {
            return e.ObjectType == DeviceObjectType.Button && e.NewValue == 0;
        }

        /// <summary>
        /// True for any axis event, however far the axis moved.
        /// </summary>
        private bool AxisMoved(ControllerEventArgs e)
        {
            return e.ObjectType == DeviceObjectType.Axis;
        }

        /// <summary>
        /// Two nulls count as the same, and a null never matches a control. Otherwise device, index
        /// and type must all match.
        /// </summary>
        private bool AreControlsSame(ControllerObjectControl a, ControllerObjectControl b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            return a.ParentDeviceIndex == b.ParentDeviceIndex && a.Index == b.Index && a.ControlType == b.ControlType;
        }

        /// <summary>
        /// Raises WizardSave before anything is cleared, then resets exactly as the exit button
        /// does. Assignments is replaced rather than cleared, so a handler that kept the old
        /// dictionary still has its entries.
        /// </summary>
        private void SaveButtonMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (WizardSave != null) WizardSave(this, new EventArgs());
            Visibility = Visibility.Hidden;
            Assignments = new Dictionary<string, ControllerObjectControl>();
            // The next run measures the wheel, the pedals and the shifter again.
            WheelDegrees = 0;
            InvertSteering = InvertThrottle = InvertBrake = InvertClutch = HShifterActive = false;
            MinThrottle = MaxThrottle = MinBrake = MaxBrake = MinClutch = MaxClutch = -65535;
            HShifterControllerIndex = -1;
            _axisMovement = new int[64,8];
            Pedals.PressPedal(WizardPedal.None, false);
            Stage = WizardStage.Welcome;
            Welcome.IsSelected = true;
            TextRedoGears.Visibility = Visibility.Hidden;
        }
    }
}
