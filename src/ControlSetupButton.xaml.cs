using AC.Launcher.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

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
