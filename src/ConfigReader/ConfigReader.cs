using System.Configuration;

namespace ConfigReader
{
    /// <summary>
    /// Reads settings from the host's configuration file: the site's Web.config, or the
    /// app.config of the program that loads this library.
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>
        /// The connection string of that name, or null when there is none.
        /// </summary>
        public static string fnReadConnectionString(string strName)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[strName];
            return settings == null ? null : settings.ConnectionString;
        }

        /// <summary>
        /// The appSettings value of that key, or null when the key is missing.
        /// </summary>
        public static string fnReadWebConfigData(string strKey)
        {
            return ConfigurationManager.AppSettings[strKey];
        }
    }
}
