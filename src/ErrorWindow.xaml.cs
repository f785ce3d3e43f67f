/*
 * Shows a message in a window, hiding the text while it changes and then forcing layout.
 */
namespace AC.Launcher {
	using System.Windows;

	public partial class ErrorWindow : Window {

		public ErrorWindow () {
			InitializeComponent();
		}

		public void ShowMessage (string message) {
			Message.Visibility = Visibility.Hidden;
			Message.Text = message;
			Message.Visibility = Visibility.Visible;
			Message.UpdateLayout();
		}
	}
}
