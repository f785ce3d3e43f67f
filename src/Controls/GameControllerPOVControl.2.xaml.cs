using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for GameControllerPOVControl.xaml
    /// </summary>
    public partial class GameControllerPOVControl : ControllerObjectControl
    {
        /// <summary>
        /// Every POV control starts at -1, the centre cell, so an idle first reading of -1 lights
        /// povC and raises no event.
        /// </summary>
        public GameControllerPOVControl(string label)
        {
            InitializeComponent();
            this.CurrentValue = -1; //POV starts in the center by default so we may see no change notifications
            this.povC.Background = Brushes.White; //and set us as such
            ControlType = DeviceObjectType.POV;
        }

        public void Press(int newvalue)
        {
            if (this.CurrentValue == newvalue) return;

            // Values and borders are paired by index: -1 lights povC, 0 lights povN, 9000 lights
            // povE.
            int[] pov_values = { -1, 0, 4500, 9000, 13500, 18000, 22500, 27000, 31500 };
            Border[] pov_borders = { povC, povN, povNE, povE, povSE, povS, povSW, povW, povNW };
            // An unlisted value gives -1, which matches no index, so all nine cells turn red.
            int lastit = Array.IndexOf(pov_values, newvalue);

            for (int i = 0; i < pov_values.Length; i++)
            {
                pov_borders[i].Background = (i == lastit) ? Brushes.White : this.ACRedBrush;
            }

            if (this.CurrentValue != newvalue)
            {
                OnValueChanged(new ControllerEventArgs {
                    OldValue = CurrentValue
                    , NewValue = newvalue
                    , ObjectType = DeviceObjectType.POV
                    , ObjectName = this.Name
                    , Initialized = false
                    , DeviceObjectIndex = Index
                });
                // Updated after the event so that handlers see the old value in OldValue.
                this.CurrentValue = newvalue;

            
            }

        }


    }
}
