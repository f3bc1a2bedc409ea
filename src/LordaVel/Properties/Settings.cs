/*
 * Holds the library's one application-scoped setting, the hybrid server's web service address. It
 * is read through a single shared Settings instance, which looks the entry up by name in
 * configuration and falls back to the declared default when the entry is absent.
 */
namespace LordaVel.Properties
{
    /// <summary>
    /// The library's application settings, read from the host's applicationSettings section
    /// (LordaVel.Properties.Settings), with a default that points at this machine.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Created once when the class loads and wrapped by ApplicationSettingsBase.Synchronized,
        /// so every caller of Default shares this one instance through a synchronized wrapper.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("http://127.0.0.1:8080/stubs/HybridTools/HybridTools.asmx")]
        public string LordaVel_Hybrid_HybridTools
        {
            get
            {
                return ((string)(this["LordaVel_Hybrid_HybridTools"]));
            }
        }
    }
}
