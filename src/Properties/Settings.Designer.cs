namespace QuameZa.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\NC\\search\\ajaxindex\\listings.txt")]
        public string Incomming_Listings {
            get {
                return ((string)(this["Incomming_Listings"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\NC\\search\\ajaxindex\\states_listings_full_active")]
        public string INDEX_DIR {
            get {
                return ((string)(this["INDEX_DIR"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\NC\\search\\ajaxindex\\states_listings_full_inactive")]
        public string INDEX_DIRinactive {
            get {
                return ((string)(this["INDEX_DIRinactive"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\NC\\search\\ajaxindex\\states_listings_full_agents")]
        public string INDEX_DIRagents {
            get {
                return ((string)(this["INDEX_DIRagents"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\NC\\search\\ajaxindex\\states_listings_full_offices_1")]
        public string INDEX_DIRoffices {
            get {
                return ((string)(this["INDEX_DIRoffices"]));
            }
        }
    }
}
