using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for GameControllerButtonControl.xaml
    /// </summary>
    public partial class GameControllerButtonControl : ControllerObjectControl
    {
        /// <summary>
        /// Only this constructor sets ControlType to Button.
        /// </summary>
        public GameControllerButtonControl()
        {
            InitializeComponent();
            ControlType = DeviceObjectType.Button;
        }

        public GameControllerButtonControl(string label)
        {
            InitializeComponent();
            ButtonNumber.Content = label;
        }

        /// <summary>
        /// A value of 128 is drawn as pressed and any other value as released. The control starts
        /// red with a white number and ends white with a red number while pressed.
        /// </summary>
        public void Press(int pressed)
        {
            // Repeated polls with the same value return here, so there is no animation and no
            // ValueChanged event unless the state changes.
            if (pressed == CurrentValue) return;

            System.Windows.Media.Animation.ColorAnimation BackgroundForeground = new System.Windows.Media.Animation.ColorAnimation();
            System.Windows.Media.Animation.ColorAnimation ButtonNumberForeground = new System.Windows.Media.Animation.ColorAnimation();

            //set colors
            Brush NewBackground = this.ACRedBrush;
            // Both brushes are reset before the animations start, so each press or release fades
            // from red and white, whatever the last animation left behind.
            Brush NewForeground = Brushes.White;
            //update interface immediately
            ButtonNumber.Foreground = NewForeground;
            ActivityBackground.Background = NewBackground;

            //Fade out of old color into new color
            //Make us pressed in faster, slower back if we are released
            if (pressed == 128)
            {
                BackgroundForeground.To = Colors.White;
                ButtonNumberForeground.To = this.ACRed;
                // On press the number turns red at once (0 s) while the background fades to white
                // over 0.1 s.
                BackgroundForeground.Duration = TimeSpan.FromSeconds(0.1);
                ButtonNumberForeground.Duration = TimeSpan.FromSeconds(0.0);
            }
            else
            {
                BackgroundForeground.To = this.ACRed;
                ButtonNumberForeground.To = Colors.White;
                //set the animation time
                //fade released colors out slower (like lifting a finger vs. pressing a button)
                BackgroundForeground.Duration = TimeSpan.FromSeconds(0.1);
                ButtonNumberForeground.Duration = TimeSpan.FromSeconds(0.25);
            }

            // The property paths go through the brushes assigned above, so the animations change
            // the Color of those brushes.
            System.Windows.Media.Animation.Storyboard.SetTarget(BackgroundForeground, this.ActivityBackground);
            System.Windows.Media.Animation.Storyboard.SetTarget(ButtonNumberForeground, this.ButtonNumber);

            System.Windows.Media.Animation.Storyboard.SetTargetProperty(BackgroundForeground, new PropertyPath("Background.Color"));
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(ButtonNumberForeground, new PropertyPath("Foreground.Color"));

            System.Windows.Media.Animation.Storyboard storyboard = new System.Windows.Media.Animation.Storyboard();
            storyboard.Children.Add(BackgroundForeground);
            storyboard.Children.Add(ButtonNumberForeground);
            storyboard.Begin();

            // Raised before CurrentValue is updated below, so OldValue holds the previous state.
            this.OnValueChanged(new ControllerEventArgs
            {
                OldValue = CurrentValue
                , NewValue = pressed
                , ObjectType = DeviceObjectType.Button
                , ObjectName = this.Name
                , DeviceObjectIndex = Index
            });

            this.CurrentValue = pressed;
        }

    }
}
