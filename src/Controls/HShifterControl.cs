using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// An H-pattern gate drawn with plain shapes, its knob in the slot of the gear engaged: 0 is
    /// neutral, 1 to 7 the gears (odd at the top, even at the bottom, two to a column), 8 reverse
    /// (bottom of the fourth column).
    /// </summary>
    public class HShifterControl : UserControl
    {
        private const double Column = 40, Row = 60;
        private readonly Ellipse _knob = new Ellipse { Width = 24, Height = 24, Fill = Brushes.Red };
        private readonly TextBlock _label = new TextBlock { Foreground = Brushes.White, FontSize = 18 };

        public HShifterControl()
        {
            var gate = new Canvas { Width = 4 * Column, Height = 2 * Row + 24 };
            gate.Children.Add(new Rectangle { Width = 3 * Column + 4, Height = 4, Fill = Brushes.Gray, Margin = new Thickness(10, Row + 10, 0, 0) });
            for (var c = 0; c < 4; c++)
                gate.Children.Add(new Rectangle { Width = 4, Height = 2 * Row, Fill = Brushes.Gray, Margin = new Thickness(10 + c * Column, 12, 0, 0) });
            gate.Children.Add(_knob);
            var panel = new StackPanel();
            panel.Children.Add(gate);
            panel.Children.Add(_label);
            Content = panel;
            ShiftTo(0);
        }

        public void ShiftTo(int gear)
        {
            var column = gear == 8 ? 3 : gear > 0 ? (gear - 1) / 2 : 1.5;
            var row = gear == 0 ? 1 : gear == 8 || gear % 2 == 0 ? 2 : 0;
            Canvas.SetLeft(_knob, column * Column);
            Canvas.SetTop(_knob, row * Row);
            _label.Text = gear == 0 ? "N" : gear == 8 ? "R" : gear.ToString();
        }
    }
}
