using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AC.Launcher.Utility
{
    public static class UIHelper
    {
        /// <summary>
        /// Depth-first and lazy: the tree is walked only while the result is enumerated. A match is
        /// returned without searching below it, so a T nested inside another T is never yielded.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T)
                {
                    yield return (T) child;
                }
                else
                {
                    foreach (var subchild in FindVisualChildren<T>(child))
                    {
                        yield return subchild;
                    }
                }
            }
        }
    }
}
