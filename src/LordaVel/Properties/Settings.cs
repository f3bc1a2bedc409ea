using System.Configuration;

namespace LordaVel.Properties
{
    /// <summary>
    /// The library's application settings, read from the host's applicationSettings section
    /// (LordaVel.Properties.Settings), with a default that points at this machine. The section is
    /// read directly, the same way in a web site and in any other host.
    /// </summary>
    internal sealed class Settings
    {
        private static readonly Settings defaultInstance = new Settings();

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        public string LordaVel_Hybrid_HybridTools
        {
            get
            {
                ClientSettingsSection section = ConfigurationManager.GetSection("applicationSettings/LordaVel.Properties.Settings") as ClientSettingsSection;
                SettingElement setting = section == null ? null : section.Settings.Get("LordaVel_Hybrid_HybridTools");
                return setting == null ? "http://127.0.0.1:8080/stubs/HybridTools/HybridTools.asmx" : setting.Value.ValueXml.InnerText;
            }
        }
    }
}
