namespace VRKneeboard.Properties {

    /// <summary>
    /// User settings, kept per user and application version. ReloadLastProfile is on, so the
    /// profile that ConfigWindow saved as LastProfile is the one the next start loads.
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        /// <summary>
        /// The one shared instance. Synchronized wraps it so that its members can be called from
        /// several threads at once.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ReloadLastProfile {
            get {
                return ((bool)(this["ReloadLastProfile"]));
            }
            set {
                // A setter changes only the value in memory. It reaches the user's config file
                // only when Save is called on the instance.
                this["ReloadLastProfile"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastProfile {
            get {
                return ((string)(this["LastProfile"]));
            }
            set {
                this["LastProfile"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpdateSettings {
            get {
                return ((bool)(this["UpdateSettings"]));
            }
            set {
                this["UpdateSettings"] = value;
            }
        }
    }
}
