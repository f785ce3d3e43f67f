/*
 * Provides a cached check for whether code runs inside a visual designer, and a typed search of a
 * WPF visual tree.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AC.Launcher.Utility
{
    public static class Designer
    {
        /// <summary>
        /// Reads the default metadata of IsInDesignModeProperty for FrameworkElement once, in the
        /// static constructor; a designer host overrides that default, so the cached value tells
        /// designer from runtime.
        /// </summary>
        static Designer()
        {
            var d = System.ComponentModel.DesignerProperties.IsInDesignModeProperty;
            isDesignMode = (bool)System.ComponentModel.DependencyPropertyDescriptor.FromProperty(d, typeof(FrameworkElement)).Metadata.DefaultValue;
        }

        private static bool isDesignMode;
        public static bool IsDesignMode => isDesignMode;
    }

    public static class UIHelper
    {
        /// <summary>
        /// Lazy depth-first search; a matching child is yielded without searching below it, so
        /// matches nested inside a match are not returned.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var t = child as T;
                if (t != null)
                    yield return t;
                else
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
            }
        }
    }
}
