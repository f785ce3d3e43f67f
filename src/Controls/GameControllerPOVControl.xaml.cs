/*
 * A hat-switch indicator: it lights one of nine border cells for the current angle, draws the rest
 * with ACRedBrush, and raises ValueChanged when the value changes.
 */
using System.Windows.Controls;


namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for GameControllerPOVControl.xaml
    /// </summary>
    public partial class GameControllerPOVControl : ControllerObjectControl
    {
        public GameControllerPOVControl(string label)
        {
            InitializeComponent();
            // Starts at -1, the centred value, with the centre cell already white to match. So a
            // first Press(-1) changes nothing and raises no event.
            CurrentValue = -1;
            povC.Background = System.Windows.Media.Brushes.White;

            ControlType = DeviceObjectType.POV;
        }

        /// <summary>
        /// Repeated values return early, so the cells are redrawn and the event raised only on a
        /// change.
        /// </summary>
        public void Press(int newvalue)
        {
            if (CurrentValue == newvalue)
                return;

            // angles[k] lights pov[k]; for example 9000 lights povE. A value not in the table
            // gives lit = -1, which leaves every border red.
            int[] angles = {-1, 0, 4500, 9000, 13500, 18000, 22500, 27000, 31500 };
            Border[] pov = {povC, povN, povNE, povE, povSE, povS, povSW, povW, povNW };

            int lit = System.Array.IndexOf(angles, newvalue);

            for (int i=0; i<angles.Length; i++)
                pov[i].Background = i==lit? System.Windows.Media.Brushes.White : ACRedBrush;

            if (CurrentValue != newvalue)
            {
                OnValueChanged(new ControllerEventArgs()
                {
                    OldValue = CurrentValue,
                    NewValue = newvalue,
                    ObjectType = DeviceObjectType.POV,
                    ObjectName = Name,
                    Initialized = false,
                    DeviceObjectIndex = Index
                });

                // Updated after the event is raised, so a handler that reads CurrentValue still
                // sees the old value.
                CurrentValue = newvalue;
            }
        }

    }
}
