/*
 * View model that exposes a text for bindings and a design-time dictionary as l18n. In the
 * designer the text is fixed, and at runtime it is the stored value.
 */
using System.ComponentModel;

namespace AC.Launcher.Utility
{
    public class MyViewModel : INotifyPropertyChanged
    {
        DesignTimeDictionary LDict = new DesignTimeDictionary();

        public MyViewModel()
        {
            MyText = "Runtime-Text";
        }

        public DesignTimeDictionary l18n
        {
            get { return LDict; }
        }

        private string m_myText;
        public string MyText
        {
            get
            {
                // In design mode the stored value is ignored, even after a set.
                if (Designer.IsDesignMode)
                {
                    return "Design-Text";
                }
                return m_myText;
            }
            set
            {
                m_myText = value;
                // Raised after storing so bindings re-read through the getter.
                OnPropertyChanged("MyText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
