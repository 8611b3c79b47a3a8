/*
 * Keeps Axon's per-user settings in one shared instance reached through Default. Each property
 * reads and writes its value through the ApplicationSettingsBase indexer, keyed by the property's
 * own name. Until a value is stored, the indexer hands back the DefaultSettingValue text converted
 * to the property's type.
 */
using System.Configuration;

namespace Axon.Properties
{
    /// <summary>
    /// The user settings the program reads and writes; Save() keeps them in the user's
    /// configuration file for the next start.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one instance so that threads reading and writing through Default
        /// share it under a lock.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MainWindowPlacement
        {
            // The indexer key must match the property name exactly, or ApplicationSettingsBase
            // throws SettingsPropertyNotFoundException; the cast assumes the stored value still
            // has the property's type.
            get { return (string)this["MainWindowPlacement"]; }
            set { this["MainWindowPlacement"] = value; }
        }

        /// <summary>
        /// The default text "True" is converted to the bool true, so the property reads true until
        /// the program stores false and calls Save().
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool FirstRun
        {
            get { return (bool)this["FirstRun"]; }
            set { this["FirstRun"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Material1STLfilepath
        {
            get { return (string)this["Material1STLfilepath"]; }
            set { this["Material1STLfilepath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Material2STLfilepath
        {
            get { return (string)this["Material2STLfilepath"]; }
            set { this["Material2STLfilepath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Material3STLfilepath
        {
            get { return (string)this["Material3STLfilepath"]; }
            set { this["Material3STLfilepath"] = value; }
        }

        /// <summary>
        /// Starts as "Default" until the user picks another build style profile and the setting is
        /// saved.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Default")]
        public string SelectedBuildStyleProfileName
        {
            get { return (string)this["SelectedBuildStyleProfileName"]; }
            set { this["SelectedBuildStyleProfileName"] = value; }
        }
    }
}
