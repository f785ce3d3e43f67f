using System.Windows.Controls;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for ControllerAssignmentLabel.xaml
    /// </summary>
    public partial class ControllerAssignmentLabel : UserControl
    {
        public ControllerAssignmentLabel()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return ControlName.Text; }
            set { ControlName.Text = value; }
        }
    }
}
