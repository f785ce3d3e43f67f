/*
 * A dictionary whose indexer reads never look up stored values: they return the key itself up to
 * its first '$', with each literal backslash-n turned into a newline.
 */
using System.Collections.Generic;
using System.ComponentModel;


namespace AC.Launcher.Utility
{
    public class DesignTimeDictionary : Dictionary<string, string>, INotifyPropertyChanged
    {
        new public string this[string inkey]
        {
            get
            {
                // For example "Title$x" gives "Title", and a key without '$' comes back whole.
                return inkey.Split('$')[0].Replace("\\n", "\n");
            }
            set
            {
                base[inkey] = value;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
