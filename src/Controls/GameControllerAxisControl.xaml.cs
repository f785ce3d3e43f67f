/*
 * Shows one controller axis as a marker sliding along a gutter. Move compares each new value with
 * CurrentValue: a change raises the value-changed event, flashes the gutter orange and slides the
 * marker to a left margin proportional to the value. A repeated value fades the gutter back to
 * ACRed, so a steady axis settles into red. Indicate separately fades the gutter border to white
 * or transparent, and _indicating remembers the last state so repeated calls do nothing.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for GameControllerAxisControl.xaml
    /// </summary>
    public partial class GameControllerAxisControl : ControllerObjectControl
    {
        /// <summary>
        /// Last state passed to Indicate; it starts false, so a first Indicate(false) starts no
        /// animation.
        /// </summary>
        private bool _indicating = false;
        public GameControllerAxisControl(string axisnumber)
        {
            this.InitializeComponent();
            // This is the same margin Move computes for a value of 32768 (32768 ×
            // 0.0026855878538186 ≈ 88.0013), so the marker starts where that value would put it.
            Marker.Margin = new Thickness(88.00134279392789, 0, 0, 0);
            AxisNumber.Content = axisnumber;
            ControlType = DeviceObjectType.Axis;
        }
        public void Move(int newvalue)
        {
            Storyboard moveStory = new Storyboard();
            ColorAnimation gutterHighlight = new ColorAnimation();

            if (CurrentValue == newvalue)
            {
                // The fade starts only when the color differs, so repeated identical values do not
                // restart it; the cast assumes the gutter background is a SolidColorBrush.
                if (((SolidColorBrush)Gutter.Background).Color != this.ACRed)
                {
                    gutterHighlight.To = this.ACRed;
                    gutterHighlight.Duration = TimeSpan.FromSeconds(0.25);

                    Storyboard.SetTarget(gutterHighlight, Gutter);
                    Storyboard.SetTargetProperty(gutterHighlight, new PropertyPath("Background.Color"));
                    moveStory.Children.Add(gutterHighlight);
                    moveStory.Begin();
                }
            }
            else
            {
                if (CurrentValue != newvalue)
                {
                    // Raised before CurrentValue is updated so that OldValue carries the previous
                    // reading.
                    OnValueChanged(new ControllerEventArgs() { NewValue = newvalue, OldValue = CurrentValue, ObjectType = DeviceObjectType.Axis, ObjectName = this.Name, DeviceObjectIndex = this.Index });
                    gutterHighlight.To = Color.FromArgb(255, 255, 128, 0);
                    gutterHighlight.Duration = TimeSpan.FromSeconds(0.5);
                    CurrentValue = newvalue;
                }
                Storyboard.SetTarget(gutterHighlight, Gutter);
                Storyboard.SetTargetProperty(gutterHighlight, new PropertyPath("Background.Color"));

                ThicknessAnimation markMoveAnimation = new ThicknessAnimation();
                // The margin scales linearly with the value: 0 gives 0, 32768 gives about 88.0 and
                // 65535 gives about 176.0.
                markMoveAnimation.To = new Thickness(newvalue * 0.0026855878538186, 0, 0, 0);
                markMoveAnimation.BeginTime = TimeSpan.FromSeconds(0.0);
                markMoveAnimation.Duration = TimeSpan.FromSeconds(0.05);
                Storyboard.SetTarget(markMoveAnimation, Marker);
                Storyboard.SetTargetProperty(markMoveAnimation, new PropertyPath(FrameworkElement.MarginProperty));

                moveStory.Children.Add(markMoveAnimation);
                moveStory.Children.Add(gutterHighlight);
                moveStory.Begin();
            }
        }
        public override void Indicate(bool active)
        {
            if (_indicating != active)
            {
                Storyboard moveStory = new Storyboard();
                ColorAnimation gutterHighlight = new ColorAnimation();
                gutterHighlight.To = active ? Colors.White : Colors.Transparent;
                gutterHighlight.Duration = TimeSpan.FromSeconds(0.25);

                Storyboard.SetTarget(gutterHighlight, Gutter);
                Storyboard.SetTargetProperty(gutterHighlight, new PropertyPath("BorderBrush.Color"));
                moveStory.Children.Add(gutterHighlight);
                moveStory.Begin();
                _indicating = active;
            }
        }
    }
}
