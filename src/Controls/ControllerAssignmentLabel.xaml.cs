/*
 * Label control whose Text dependency property defaults to "Control Name", while InnerText reads
 * and writes the ControlName element's text directly.
 */
using System.Windows;

namespace AC.Launcher.Controls
{
    /// <summary>
    /// Interaction logic for ControllerAssignmentLabel.xaml
    /// </summary>
    public partial class ControllerAssignmentLabel
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(ControllerAssignmentLabel), new PropertyMetadata("Control Name"));

        public ControllerAssignmentLabel()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Writes the element itself rather than setting TextProperty, so the value of Text is left
        /// unchanged.
        /// </summary>
        public string InnerText
        {
            get { return ControlName.Text; }
            set { ControlName.Text = value; }
        }
    }
}
