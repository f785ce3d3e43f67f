/*
 * Provides a wizard button control that exposes the App's language dictionary, an IsActive flag
 * for the markup to use, and Indicate, which bounces the inner button vertically. Each Indicate
 * call builds a fresh TranslateTransform, attaches it to TheButton and animates its Y offset. A
 * flag blocks overlapping starts until the animation's Completed event clears it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using AC.Launcher.Utility;

namespace AC.Launcher.Controls {
    /// <summary>
    /// Interaction logic for WizardButton.xaml
    /// </summary>
    public partial class WizardButton : UserControl {
        /// <summary>
        /// Casts Application.Current to App, so this throws outside that application type.
        /// </summary>
        public LanguageDictionary l18n {
            get { return ((App)Application.Current).LangDict; }
        }

        public WizardButton() {
            InitializeComponent();
		}
		
		public bool IsActive {
			get { return (bool)GetValue(IsActiveProperty); }
			set { SetValue(IsActiveProperty, value); }
		}

        /// <summary>
        /// Defaults to false and registers no change callback.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool), typeof(WizardButton), new PropertyMetadata(false));

        /// <summary>
        /// While true, every Indicate call returns at once, including calls with indicate set to
        /// false.
        /// </summary>
        bool animationinprogress = false;
        public void Indicate(bool indicate=true, int repeat=1, int msec=500) {            
            if (animationinprogress) return;
            
            var translation = new TranslateTransform();            
            translation.BeginAnimation(TranslateTransform.YProperty, null, HandoffBehavior.SnapshotAndReplace);

            if (indicate) {
                TheButton.RenderTransform = translation;

                // With AutoReverse, each repeat goes down 45 units and back, so repeat=1 and
                // msec=500 take 1000 ms and repeat=3 takes 3000 ms.
                var animation = new DoubleAnimation(0, 45, new Duration(System.TimeSpan.FromMilliseconds(msec))) {
                    RepeatBehavior = new RepeatBehavior(repeat),
                    AutoReverse = true,                    
                };

                animation.Completed += (object sender, System.EventArgs args) => {
                    animationinprogress = false;
                };

                translation.BeginAnimation(TranslateTransform.YProperty, animation, HandoffBehavior.SnapshotAndReplace);
                
                animationinprogress = true;
            } else {
                translation.BeginAnimation(TranslateTransform.YProperty, null, HandoffBehavior.SnapshotAndReplace);
            }
        }
    }
}
