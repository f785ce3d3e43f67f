/*
 * Holds the launcher's per-user settings: one synchronized instance, reached through Default,
 * reads and writes values by key through the ApplicationSettingsBase indexer, which loads stored
 * values or falls back to declared defaults.
 */
namespace AC.Launcher
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class LauncherSettings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that threads sharing it through Default serialize
        /// their reads and writes.
        /// </summary>
        private static LauncherSettings defaultInstance = ((LauncherSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new LauncherSettings())));

        public static LauncherSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MainWindowPlacement
        {
            get
            {
                // The key string must match the property name, or the indexer throws
                // SettingsPropertyNotFoundException; with nothing saved this returns the empty
                // default.
                return ((string)(this["MainWindowPlacement"]));
            }
            set
            {
                this["MainWindowPlacement"] = value;
            }
        }

        private void SettingChangingEventHandler(object sender, System.Configuration.SettingChangingEventArgs e)
        {
        }

        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
