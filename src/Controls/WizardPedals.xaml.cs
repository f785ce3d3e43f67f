/*
 * Shows pedal input in the wizard by swapping two images per pedal: a normal one and a pressed
 * one. For each pedal, its two images are set to opposite visibility. Hidden keeps each image's
 * layout space, so swapping images does not shift the layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace AC.Launcher.Controls {
    /// <summary>
    /// Interaction logic for WizardPedals.xaml
    /// </summary>
    public partial class WizardPedals : UserControl {
        public WizardPedals() {
            InitializeComponent();
        }

        public void PressPedal(WizardPedal pedal, bool pressed=true) {
            switch (pedal) {
                // None ignores pressed and resets all three pedals to the unpressed image.
                case WizardPedal.None: {
                        gas.Visibility = Visibility.Visible;
                        gas_pressed.Visibility = Visibility.Hidden;
                        brake.Visibility = Visibility.Visible;
                        brake_pressed.Visibility = Visibility.Hidden;
                        clutch.Visibility = Visibility.Visible;
                        clutch_pressed.Visibility = Visibility.Hidden;
                        break;
                    }
                // Each pedal case changes only its own pair, so several pedals can show as pressed
                // together. Passing pressed=false restores that pedal alone, and any value with no
                // case changes nothing.
                case WizardPedal.Accelerator: {
                        gas.Visibility = (pressed) ? Visibility.Hidden : Visibility.Visible;
                        gas_pressed.Visibility = (pressed) ? Visibility.Visible : Visibility.Hidden;
                        break;
                    }
                case WizardPedal.Brake: {
                      brake.Visibility = (pressed) ? Visibility.Hidden : Visibility.Visible;
                      brake_pressed.Visibility = (pressed) ? Visibility.Visible : Visibility.Hidden;
                      break;        
                  }case WizardPedal.Clutch: {
                      clutch.Visibility = (pressed) ? Visibility.Hidden : Visibility.Visible;
                      clutch_pressed.Visibility = (pressed) ? Visibility.Visible : Visibility.Hidden;
                      break;        
                  }

            }
        }
    }
}
