using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AC.Launcher.Controls {
    /// <summary>
    /// Interaction logic for GameControllerAxisControl.xaml
    /// </summary>
    public partial class GameControllerAxisControl {
        private bool _indicating;

        public GameControllerAxisControl(String axisnumber) {
            InitializeComponent();

            // Starting margin puts the marker where Move would place it for a value near the
            // middle of the axis range.
            Marker.Margin = new Thickness(88.00134279392789, 0, 0, 0);
            AxisNumber.Content = axisnumber;
            ControlType = DeviceObjectType.Axis;
        }

        /// <summary>
        /// A repeated value only fades the gutter back to ACRed and returns, so no event is raised
        /// for it; a new value raises ValueChanged first, then flashes orange and moves the marker.
        /// </summary>
        public void Move(int newvalue) {
            var mysb = new Storyboard();
            var colorAnimation = new ColorAnimation();

            // surpress repeated events
            if (CurrentValue == newvalue) {
                // Fade to AC theme
                if (((SolidColorBrush)Gutter.Background).Color != ACRed) {
                    colorAnimation.To = ACRed;
                    colorAnimation.Duration = TimeSpan.FromSeconds(.25);

                    Storyboard.SetTarget(colorAnimation, Gutter);
                    Storyboard.SetTargetProperty(colorAnimation, new PropertyPath("Background.Color"));
                    mysb.Children.Add(colorAnimation);
                    mysb.Begin();
                }
                return;
            }

            if (CurrentValue != newvalue) {
                    //raise the event
                    OnValueChanged(new ControllerEventArgs()
                    {
                        NewValue = newvalue,
                        OldValue = CurrentValue,
                        ObjectType = DeviceObjectType.Axis,
                        ObjectName = Name,
                        DeviceObjectIndex = Index,
                    });
                // The orange flash is reset by the next repeated value, which fades the gutter
                // back to ACRed.
                colorAnimation.To = Color.FromArgb(255, 255, 128, 0);
                colorAnimation.Duration = TimeSpan.FromSeconds(.5);

                CurrentValue = newvalue;
            }

            //Move event raised, change the current value & animate these members 
            
            //gutter highlighting
            Storyboard.SetTarget(colorAnimation, Gutter);
            Storyboard.SetTargetProperty(colorAnimation, new PropertyPath("Background.Color"));

            //marker movement
            var translateAnimation = new ThicknessAnimation
            {
                To = new Thickness((double)newvalue * 0.0026855878538186, 0, 0, 0),
                BeginTime = TimeSpan.FromSeconds(0),
                Duration = TimeSpan.FromSeconds(.05)
            };
            Storyboard.SetTarget(translateAnimation, Marker);
            Storyboard.SetTargetProperty(translateAnimation, new PropertyPath(MarginProperty));
            mysb.Children.Add(translateAnimation);
            mysb.Children.Add(colorAnimation);
            mysb.Begin();
        }

        /// <summary>
        /// Animates the gutter border to white when active and transparent when not, doing nothing
        /// if the state has not changed, so rapid repeats do not restart the fade.
        /// </summary>
        public override void Indicate(bool active) {
            // surpress repeated events
            if (_indicating == active) {
                return;
            }
            Storyboard mysb = new Storyboard();
            ColorAnimation colorAnimation = new ColorAnimation {
                To = active ? Colors.White : Colors.Transparent,
                Duration = TimeSpan.FromSeconds(.25)
            };
            Storyboard.SetTarget(colorAnimation, Gutter);
            Storyboard.SetTargetProperty(colorAnimation, new PropertyPath("BorderBrush.Color"));
            mysb.Children.Add(colorAnimation);
            mysb.Begin();
            _indicating = active;
        }
    }
}
