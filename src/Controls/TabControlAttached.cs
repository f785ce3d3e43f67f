/*
 * Blocks the Left and Right arrow keys on any TabControl whose attached IsLeftRightDisabled value
 * is true. The change callback hooks PreviewKeyDown and Unloaded. When the control is unloaded, it
 * drops those two handlers and waits on Loaded, which puts them back. An unloaded control
 * therefore holds only a Loaded handler.
 */
namespace AC.Launcher.Controls {
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;

	public class TabControlAttached : DependencyObject {
		public static readonly DependencyProperty IsLeftRightDisabledProperty =
				DependencyProperty.RegisterAttached("IsLeftRightDisabled", typeof(bool), typeof(MainWindow),
				new UIPropertyMetadata(false,
						(DependencyObject s, DependencyPropertyChangedEventArgs e) => {
							var target = s as TabControl;
							if (target != null) {
								if ((bool)e.NewValue) {
									target.PreviewKeyDown += targetTabControl_PreviewKeyDown;
									target.Unloaded += targetTabControl_Unloaded;
								} else if ((bool)e.OldValue) {
									target.PreviewKeyDown -= targetTabControl_PreviewKeyDown;
									target.Unloaded -= targetTabControl_Unloaded;
									// Loaded is removed too, because turning the flag off while
									// the control is unloaded leaves only that handler attached.
									target.Loaded -= targetTabControl_Loaded;
								}
							}
						}
				)
		);
		public static bool GetIsLeftRightDisabled(DependencyObject obj) {
			return (bool)obj.GetValue(IsLeftRightDisabledProperty);
		}
		public static void SetIsLeftRightDisabled(DependencyObject obj, bool value) {
			obj.SetValue(IsLeftRightDisabledProperty, value);
		}

		static void targetTabControl_Unloaded(object sender, RoutedEventArgs e) {
			var target = sender as TabControl;
			target.PreviewKeyDown -= targetTabControl_PreviewKeyDown;
			target.Unloaded -= targetTabControl_Unloaded;
			target.Loaded += targetTabControl_Loaded;
		}

		/// <summary>
		/// A tab control that is loaded again after an unload takes its handlers back.
		/// </summary>
		static void targetTabControl_Loaded(object sender, RoutedEventArgs e) {
			var target = sender as TabControl;
			target.Loaded -= targetTabControl_Loaded;
			target.PreviewKeyDown += targetTabControl_PreviewKeyDown;
			target.Unloaded += targetTabControl_Unloaded;
		}

		static void targetTabControl_PreviewKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Left || e.Key == Key.Right) {
				// Marking the event handled while it tunnels keeps the TabControl's own key
				// handling from acting on the arrows.
				e.Handled = true;
			}
		}

	}

}
