using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Web.Configuration;
using MySql.Data.MySqlClient;
using Xunit;

namespace LordaVel.Tests
{
    /// <summary>
    /// Opens the database through the project's own ConfigReader and fnMySqlConnection, makes
    /// the folders of the test configuration, and empties the tables the tests write to, at the
    /// start and again at the end.
    /// </summary>
    public class DbFixture : IDisposable
    {
        private static readonly string[] lstTables = {
            "keysdata", "user_master", "domains", "r_domain_keys", "r_retail_users_keys", "temporary_hold", "token_transactions",
            "authenticate_failures", "corp_license", "license_keys", "individual_license", "configurations", "corporate_configurations",
            "onsite_configuration", "service_accounts", "quatefenring", "quatefen_audits", "event_tracking", "domain_keys",
            "domain_keys_old", "purchase_transactions", "paypal_notifications" };

        public MySqlConnection Connection { get; private set; }

        public DbFixture()
        {
            KeepTheTestConfiguration();
            foreach (string strKey in new[] { "individualfolder", "corporateadminfolder", "keysbasefolder", "smsfolder", "logfolder" })
            {
                Directory.CreateDirectory(ConfigReader.ConfigReader.fnReadWebConfigData(strKey));
            }
            Directory.CreateDirectory("/tmp/lordavel/mail/");
            Connection = KSupportFunctions.fnMySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
            Connection.Open();
            Clean();
        }

        /// <summary>
        /// Under Mono, the first SOAP call of a process (the hybrid proxy's) makes System.Web put
        /// its own configuration system in place, which outside a web site does not read this
        /// test assembly's config. Letting that happen now and putting the original back keeps the
        /// settings readable for the rest of the run; the web host is not affected.
        /// </summary>
        private static void KeepTheTestConfiguration()
        {
            FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            object original = field.GetValue(null);
            typeof(WebConfigurationManager).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            field.SetValue(null, original);
        }

        public void Exec(string strSql)
        {
            new MySqlCommand(strSql, Connection).ExecuteNonQuery();
        }

        public object Scalar(string strSql)
        {
            return new MySqlCommand(strSql, Connection).ExecuteScalar();
        }

        private void Clean()
        {
            foreach (string strTable in lstTables)
            {
                Exec("DELETE FROM " + strTable);
            }
        }

        public void Dispose()
        {
            Clean();
            Connection.Close();
        }
    }

    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture>
    {
    }
}
