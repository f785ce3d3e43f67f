/*
 * Builds a two-arrow shifter display in code: a StackPanel holding an up triangle, a gray bar and
 * a down triangle, with state shown only by the arrows' opacity. Every public method ends in
 * Light, so the last call alone decides what is shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// A sequential shifter drawn with plain shapes: an up arrow and a down arrow. Indicate* marks the
    /// direction to try (dimly); Shift* and ShiftTo (1 up, 2 down) light the direction shifted.
    /// </summary>
    public class SequentialControl : UserControl
    {
        /// <summary>
        /// Opacity levels: 0.3 for an arrow at rest, 0.6 for a hinted one, and 1 for the arrow
        /// shifted.
        /// </summary>
        private const double Dim = 0.3, Hint = 0.6;
        /// <summary>
        /// Points lie in a 40x30 box, with the apex at top middle for up; the down arrow is its
        /// mirror image.
        /// </summary>
        private readonly Polygon _up = Arrow("0,30 20,0 40,30");
        private readonly Polygon _down = Arrow("0,0 20,30 40,0");

        public SequentialControl()
        {
            var panel = new StackPanel();
            panel.Children.Add(_up);
            panel.Children.Add(new Rectangle { Width = 12, Height = 60, Fill = Brushes.Gray, Margin = new Thickness(0, 6, 0, 6) });
            panel.Children.Add(_down);
            Content = panel;
            // Both arrows start dimmed.
            IndicateNone();
        }

        private static Polygon Arrow(string points)
        {
            return new Polygon { Points = PointCollection.Parse(points), Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        }

        private void Light(double up, double down)
        {
            _up.Opacity = up;
            _down.Opacity = down;
        }

        public void ShiftTo(int direction)
        {
            // Any other value, such as 0, dims both arrows, as IndicateNone does.
            Light(direction == 1 ? 1 : Dim, direction == 2 ? 1 : Dim);
        }

        public void ShiftUp()
        {
            ShiftTo(1);
        }

        public void ShiftDown()
        {
            ShiftTo(2);
        }

        public void IndicateUp()
        {
            Light(Hint, Dim);
        }

        public void IndicateDown()
        {
            Light(Dim, Hint);
        }

        public void IndicateNone()
        {
            Light(Dim, Dim);
        }
    }
}
