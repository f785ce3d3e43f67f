using System;
using System.Windows.Controls;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Picks a range on 0..100: one thumb for the lower end and one for the upper end, which never
    /// pass each other. ValueChanged is raised whenever either end moves, also when set from code.
    /// </summary>
    public class RangeSlider : UserControl
    {
        private readonly Slider _lower = new Slider { Minimum = 0, Maximum = 100, Value = 0 };
        private readonly Slider _upper = new Slider { Minimum = 0, Maximum = 100, Value = 100 };

        public event EventHandler ValueChanged;

        public RangeSlider()
        {
            var panel = new StackPanel();
            panel.Children.Add(_upper);
            panel.Children.Add(_lower);
            Content = panel;
            _lower.ValueChanged += (s, e) =>
            {
                if (_lower.Value > _upper.Value) _lower.Value = _upper.Value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            };
            _upper.ValueChanged += (s, e) =>
            {
                if (_upper.Value < _lower.Value) _upper.Value = _lower.Value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public double LowerValue
        {
            get { return _lower.Value; }
            set { _lower.Value = value; }
        }

        public double UpperValue
        {
            get { return _upper.Value; }
            set { _upper.Value = value; }
        }
    }
}
