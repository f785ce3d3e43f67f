/*
 * WPF value converters that turn a bool into one of two values of type T, with the Visibility
 * variants built on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AC.Launcher.Utility {
    public class BooleanConverter<T> : IValueConverter {
        T _True;
        T _False;
        public BooleanConverter(T trueValue, T falseValue) {
            this.True = trueValue;
            this.False = falseValue;
        }
        public T True { get { return _True; } set { _True = value; } }
        public T False { get { return _False; } set { _False = value; } }
        /// <summary>
        /// Any input that is not a bool, including null, gives False.
        /// </summary>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture) { return (value is bool && (bool)value) ? True : False; }
        /// <summary>
        /// Returns true only for a T equal to True. With the inverse variant, Hidden gives true,
        /// while Visible and Collapsed give false.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { return (value is T) && EqualityComparer<T>.Default.Equals((T)value, True); }
    }
    public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility> {
        public BooleanToVisibilityConverter()
            : base(Visibility.Visible, Visibility.Collapsed) {
        }
    }
    public sealed class InverseBooleanToVisibilityConverter : BooleanConverter<Visibility> {
        /// <summary>
        /// True maps to Hidden rather than Collapsed, so the hidden element still keeps its layout
        /// space.
        /// </summary>
        public InverseBooleanToVisibilityConverter()
            : base(Visibility.Hidden, Visibility.Visible) {
        }
    }
}
