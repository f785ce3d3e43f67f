/*
 * Fills a string dictionary from the STRINGS section of the ini file named after App.Language. It
 * then raises a change notification so indexer bindings re-read. Lookups fall back to the
 * requested text when no entry exists and cache it under a derived key. The constructor already
 * calls Refresh, so App.Language and AppFolder.LauncherLocalesDir must be usable at construction.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace AC.Launcher.Utility
{
    public class LanguageDictionary : Dictionary<string, string>, INotifyPropertyChanged
    {
        private bool _writemode = false;
        private IniFile _langini;

        public LanguageDictionary()
        {
            Refresh();
            Trace.WriteLine("Locale Dictionary Initialized");
        }

        public void Refresh(string language)
        {
            Trace.WriteLine("Locale Dictionary Refresh");
            App.Language = language;
            Refresh();
        }

        public void Refresh()
        {
            Trace.WriteLine("Locale Dictionary Refresh");
            if (string.IsNullOrEmpty(App.Language)) App.Language = "en";
            // Plain concatenation, so LauncherLocalesDir must end with a separator; the default
            // gives LauncherLocalesDir + "en.ini".
            var langpath = AppFolder.LauncherLocalesDir + App.Language + ".ini";
            _langini = new IniFile(langpath);
            // Keys in the file overwrite existing entries, but entries missing from the new file
            // stay.
            foreach (var key in _langini.GetKeys("STRINGS"))
            {
                this[key] = _langini.IniReadValue("STRINGS", key);
            }
            // "Item[]" is the property name WPF uses for indexer changes, so every indexer binding
            // refreshes.
            OnPropertyChanged("Item[]");
        }

        /// <summary>
        /// Hides the base indexer, so access through a Dictionary reference bypasses this key
        /// handling.
        /// </summary>
        public new string this[string inkey]
        {
            get
            {
                var s = inkey.Split('$');
                var txt = s[0];
                // "Play$BTN_PLAY" gives text "Play" and key "BTN_PLAY"; "Start Game" gives key
                // "START_GAME".
                var key = s.Length > 1 ? s[1] : txt.Replace(" ", "_").ToUpperInvariant().Trim();
                if (!ContainsKey(key))
                {
                    if (_writemode) _langini.IniWriteValue("STRINGS", key, txt);
                    this[key] = txt;
                    // Literal backslash-n sequences from the ini become real line breaks.
                    return txt.Replace("\\n", "\n");
                }
                return base[key].Replace("\\n", "\n");
            }
            set
            {
                // Stores under the key exactly as given, without splitting on '$'.
                base[inkey] = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
