using System.Windows.Controls;

namespace AC.Launcher {
    /// <summary>
    /// Interaction logic for ControlSetupButton.xaml
    /// </summary>
    public partial class ControlSetupButton : UserControl {
        public ControlSetupButton() {
            // Builds LayoutRoot and btnWizard from the XAML; both are null before this call.
            InitializeComponent();
        }
    }
}
