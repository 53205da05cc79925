using System;
using System.Configuration;

namespace DialogueStar.Properties
{
    /// <summary>
    /// The user's settings: the source and export folders last chosen in the export dialog.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings m_default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return m_default; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public String SourceDirectory
        {
            get { return (String)this["SourceDirectory"]; }
            set { this["SourceDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public String ExportDirectory
        {
            get { return (String)this["ExportDirectory"]; }
            set { this["ExportDirectory"] = value; }
        }
    } // Settings
} // DialogueStar.Properties {Namespace}
