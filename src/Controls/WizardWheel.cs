using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// The wizard's steering wheel, drawn with plain shapes: a rim with a top marker that turns, and
    /// an arc glow that shows how far the steering axis has been detected.
    /// </summary>
    public class WizardWheel : UserControl
    {
        private readonly RotateTransform _rotation = new RotateTransform(0, 100, 100);
        private readonly Ellipse _glow = new Ellipse { Width = 216, Height = 216, Stroke = Brushes.Orange, StrokeThickness = 8, Opacity = 0 };

        public WizardWheel()
        {
            var wheel = new Grid { Width = 200, Height = 200, RenderTransform = _rotation };
            wheel.Children.Add(new Ellipse { Stroke = Brushes.White, StrokeThickness = 14 });
            wheel.Children.Add(new Rectangle { Width = 8, Height = 24, Fill = Brushes.Red, VerticalAlignment = VerticalAlignment.Top });
            wheel.Children.Add(new Rectangle { Height = 10, Fill = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            var root = new Grid();
            root.Children.Add(_glow);
            root.Children.Add(wheel);
            Content = root;
        }

        /// <summary>Turns the wheel to degrees (negative is left) in msec; 0 turns it at once.</summary>
        public void RotateTo(int degrees, int msec = 0)
        {
            _rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(degrees, TimeSpan.FromMilliseconds(msec)));
        }

        /// <summary>Turns the wheel left and right by degrees, msec each way, until RotateTo.</summary>
        public void SeeSaw(int degrees, int msec)
        {
            _rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(-degrees, degrees, TimeSpan.FromMilliseconds(msec))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            });
        }

        /// <summary>Shows the glow at alpha (0..255, at most maxAlpha) while on; hides it when off.</summary>
        public void DisplayActivity(bool on, int maxAlpha, int alpha)
        {
            _glow.Opacity = on ? Math.Max(0, Math.Min(alpha, maxAlpha)) / 255d : 0;
        }
    }
}
