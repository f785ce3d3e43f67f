/*
 * Shows one controller button whose colors animate on press and release. Press ignores a value
 * equal to CurrentValue. Otherwise it resets the label to white and the background to ACRedBrush,
 * then animates to the pressed look (white background, red label) when the value is exactly 0x80,
 * or back from that look for any other value. It then raises the value-changed event and stores
 * the value.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for GameControllerButtonControl.xaml
    /// </summary>
    public partial class GameControllerButtonControl : ControllerObjectControl
    {
        /// <summary>
        /// Leaves ButtonNumber's content untouched; only the other constructor sets a label.
        /// </summary>
        public GameControllerButtonControl()
        {
            this.InitializeComponent();
            ControlType = DeviceObjectType.Button;
        }
        public GameControllerButtonControl(string label)
        {
            this.InitializeComponent();
            ButtonNumber.Content = label;
            ControlType = DeviceObjectType.Button;
        }

        public void Press(int pressed)
        {
            // Repeated reports of the same state return here, so neither the animation nor the
            // event fires twice.
            if (pressed == CurrentValue) return;

            ColorAnimation backgroundswap = new ColorAnimation();
            ColorAnimation labelcolorswap = new ColorAnimation();

            Brush backgroundColor = ACRedBrush;
            Brush activityColor = Brushes.White;

            this.ButtonNumber.Foreground = activityColor;
            this.ActivityBackground.Background = backgroundColor;

            // Only 0x80 counts as pressed; 0 or any other value takes the release path.
            if (pressed == 0x80)
            {
                backgroundswap.To = Colors.White;
                labelcolorswap.To = ACRed;
                backgroundswap.Duration = TimeSpan.FromSeconds(0.1);
                // Zero duration makes the label switch to red at once while the background fades
                // over 0.1 s.
                labelcolorswap.Duration = TimeSpan.FromSeconds(0.0);
            }
            else
            {
                // The release fades from the pressed look back to the colors set above.
                backgroundswap.From = Colors.White;
                labelcolorswap.From = ACRed;
                backgroundswap.To = ACRed;
                labelcolorswap.To = Colors.White;
                backgroundswap.Duration = TimeSpan.FromSeconds(0.1);
                labelcolorswap.Duration = TimeSpan.FromSeconds(0.25);
            }

            Storyboard.SetTarget(backgroundswap, ActivityBackground);
            Storyboard.SetTarget(labelcolorswap, ButtonNumber);

            Storyboard.SetTargetProperty(backgroundswap, new PropertyPath("Background.Color"));
            Storyboard.SetTargetProperty(labelcolorswap, new PropertyPath("Foreground.Color"));

            Storyboard pressStory = new Storyboard();
            pressStory.Children.Add(backgroundswap);
            pressStory.Children.Add(labelcolorswap);
            pressStory.Begin();

            // Raised after the animation starts and before CurrentValue changes, so OldValue is
            // the previous state.
            OnValueChanged(new ControllerEventArgs() { OldValue = CurrentValue, NewValue = pressed, ObjectType = DeviceObjectType.Button, ObjectName = this.Name, DeviceObjectIndex = this.Index });
            this.CurrentValue = pressed;
        }

    }
}
