using System;
using System.Collections.Generic;
using System.IO;
using MySql.Data.MySqlClient;
using KHelperFunctions;
using KSecure;
using JALNOFENAuth;
using LordaVel.Hybrid;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// A new connection for the connection string, not opened.
        /// </summary>
        public static MySqlConnection fnMySqlConnection(string strConnectionString)
        {
            return new MySqlConnection(strConnectionString);
        }

        /// <summary>
        /// The user_master_id of a live token, -1 when the token is unknown or expired.
        /// </summary>
        public static long fnCheckTokenValidity(string strToken, MySqlConnection connection)
        {
            return KAuth.fnGetUserMasterIDFromToken(strToken, connection);
        }

        internal static int fnGetUserTypeFromToken(string strToken, MySqlConnection connection)
        {
            return KAuth.fnGetUserTypeFromUserId(KAuth.fnGetUserMasterIDFromToken(strToken, connection), connection);
        }

        /// <summary>
        /// The emails of the user's own identities; never null.
        /// </summary>
        internal static List<string> fnListOfKeysEmailsFromUserID(long nUserMasterID, MySqlConnection connection)
        {
            List<string> lstEmails = new List<string>();
            MySqlCommand command = new MySqlCommand("SELECT keysdata.email FROM r_retail_users_keys, keysdata WHERE r_retail_users_keys.keys_id=keysdata.keys_id AND keysdata.deleted=false AND r_retail_users_keys.user_master_id=@user_master_id", connection);
            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    lstEmails.Add(reader["email"].ToString());
                }
            }
            return lstEmails;
        }

        internal static long fnGetKeysIDForEmailAddress(string strEmail, MySqlConnection connection)
        {
            MySqlCommand command = new MySqlCommand("SELECT keys_id FROM keysdata WHERE email=@email AND deleted=false", connection);
            command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
            object result = command.ExecuteScalar();
            return result == null ? -1 : Convert.ToInt64(result);
        }

        internal static string fnGetloginIDFromUserID(long nUserMasterID, MySqlConnection connection)
        {
            MySqlCommand command = new MySqlCommand("SELECT loginid FROM user_master WHERE user_master_id=@user_master_id", connection);
            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
            object result = command.ExecuteScalar();
            return result == null ? "" : result.ToString();
        }

        /// <summary>
        /// The user_master_id that owns the identity, -1 when there is none.
        /// </summary>
        internal static long fnGetUserMasterIDFromEmail(string strEmail, MySqlConnection connection)
        {
            long nKeysID = fnGetKeysIDForEmailAddress(strEmail, connection);
            return nKeysID == -1 ? -1 : fnGetUserMasterIDForKeysID(nKeysID, connection);
        }

        /// <summary>
        /// The service_accounts row of one of the user's identities, -1 when there is none.
        /// </summary>
        internal static long fnGetServiceAccountsID(long nUserMasterID, MySqlConnection connection)
        {
            MySqlCommand command = new MySqlCommand("SELECT service_accounts.service_accounts_id FROM service_accounts, r_retail_users_keys WHERE service_accounts.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=@user_master_id", connection);
            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
            object result = command.ExecuteScalar();
            return result == null ? -1 : Convert.ToInt64(result);
        }

        /// <summary>
        /// The service-account identities of the corporate account that strEmail belongs to (a
        /// domain identity or the administrator placeholder), each with its public key and Owner
        /// false; never null.
        /// </summary>
        internal static List<ServiceAccountDetailsHybrid> fnGetServiceAccountEmails(string strEmail, MySqlConnection connection)
        {
            List<ServiceAccountDetailsHybrid> lstAccounts = new List<ServiceAccountDetailsHybrid>();
            long nCorporateID = fnGetCorporateUserIDFromEmail(strEmail, connection);
            MySqlCommand command = new MySqlCommand("SELECT keysdata.email FROM service_accounts, keysdata WHERE service_accounts.keys_id=keysdata.keys_id AND keysdata.deleted=false AND service_accounts.user_master_id=@user_master_id", connection);
            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateID;
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    lstAccounts.Add(new ServiceAccountDetailsHybrid { strEmail = reader["email"].ToString(), Owner = false });
                }
            }
            foreach (ServiceAccountDetailsHybrid account in lstAccounts)
            {
                account.strPublicKey = fnGetPublicKeyForEmailAddress(account.strEmail, connection);
            }
            return lstAccounts;
        }

        /// <summary>
        /// For a user who may switch role (a service account, or a user with a role account), the
        /// role button and the AttributeFlags with ROLE_SWITCH_ALLOWED that go first in
        /// login_data; "" for everyone else.
        /// </summary>
        internal static string fnGetAdditionalLoginDetails(long nUserMasterID, MySqlConnection connection)
        {
            MySqlCommand command = new MySqlCommand("SELECT role_access_id FROM user_master WHERE user_master_id=@user_master_id", connection);
            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
            object roleAccessID = command.ExecuteScalar();
            bool bHasRole = roleAccessID != null && Convert.ToInt64(roleAccessID) != -1;
            if (!bHasRole && fnGetServiceAccountsID(nUserMasterID, connection) == -1)
            {
                return "";
            }
            Attributes attributes = new Attributes(0);
            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED);
            return "<rolebutton>Switch role</rolebutton><AttributeFlags>" + attributes.AttributeValue + "</AttributeFlags>";
        }

        /// <summary>
        /// Inserts a user_master row inside the caller's transaction and gives back its id. The
        /// password is stored as its SHA512 hash ("" stays "", the mark of a key-based account).
        /// A non-empty strKeysIDToLink is linked to the user in r_retail_users_keys. The user's
        /// configuration row is created too. Arguments 16, 18, 20 and 22 have no column and are
        /// not stored.
        /// </summary>
        internal static bool fnUserMaster_Insert(out string strUserMasterID, MySqlConnection connection, ref MySqlTransaction transaction,
            string strLoginID, string strPassword, string strName, string strCompanyName, bool bChangePassword,
            string strAddress1, string strAddress2, string strCity, string strState, string strPostcode, string strCountry,
            string strTref, string strIP, string strUnused16, string strEmail1, string strUnused18, int nUserType,
            string strUnused20, long nOwnerID, string strUnused22, bool bIsHybrid, string strKeysIDToLink)
        {
            strUserMasterID = "";
            MySqlCommand command = new MySqlCommand("INSERT INTO user_master (loginid, pass, name, company_name, changepassword, address1, address2, city, state, postcode, country, tref, ip, email1, user_type, owner_id, ishybrid, deleted, created, modified) "
                + "VALUES (@loginid, @pass, @name, @company_name, @changepassword, @address1, @address2, @city, @state, @postcode, @country, @tref, @ip, @email1, @user_type, @owner_id, @ishybrid, false, UTC_TIMESTAMP(), UTC_TIMESTAMP());SELECT LAST_INSERT_ID()", connection, transaction);
            command.Parameters.AddWithValue("@loginid", strLoginID);
            command.Parameters.AddWithValue("@pass", string.IsNullOrEmpty(strPassword) ? "" : SimpleHash.ComputeHash(strPassword, "SHA512", false));
            command.Parameters.AddWithValue("@name", strName);
            command.Parameters.AddWithValue("@company_name", strCompanyName);
            command.Parameters.AddWithValue("@changepassword", bChangePassword);
            command.Parameters.AddWithValue("@address1", strAddress1);
            command.Parameters.AddWithValue("@address2", strAddress2);
            command.Parameters.AddWithValue("@city", strCity);
            command.Parameters.AddWithValue("@state", strState);
            command.Parameters.AddWithValue("@postcode", strPostcode);
            command.Parameters.AddWithValue("@country", strCountry);
            command.Parameters.AddWithValue("@tref", strTref);
            command.Parameters.AddWithValue("@ip", strIP);
            command.Parameters.AddWithValue("@email1", strEmail1);
            command.Parameters.AddWithValue("@user_type", nUserType);
            command.Parameters.AddWithValue("@owner_id", nOwnerID);
            command.Parameters.AddWithValue("@ishybrid", bIsHybrid);
            strUserMasterID = Convert.ToString(command.ExecuteScalar());

            if (!string.IsNullOrEmpty(strKeysIDToLink))
            {
                command = new MySqlCommand("INSERT INTO r_retail_users_keys (keys_id, user_master_id) VALUES (@keys_id, @user_master_id)", connection, transaction);
                command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysIDToLink);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(strUserMasterID);
                command.ExecuteNonQuery();
            }

            string strError = "";
            return KConfiguration.fnUserCreateConfiguration(ref strError, strUserMasterID, connection);
        }

        /// <summary>
        /// The geofencing notice address and template of the domain, "" when neither is set.
        /// With a null connection it opens and closes its own.
        /// </summary>
        internal static string fnGetGeoFencingEmailAndTemplate(long nDomainID, MySqlConnection connection)
        {
            return fnGetDomainSettings(nDomainID, connection, "geofencing_email", "geofencing_template");
        }

        /// <summary>
        /// The domain's template for secured mail, "" when it is not set.
        /// </summary>
        internal static string fnGetStandardQuatefenSecuredEmailTemplate(long nDomainID, MySqlConnection connection)
        {
            return fnGetDomainSettings(nDomainID, connection, "secured_email_template");
        }

        private static string fnGetDomainSettings(long nDomainID, MySqlConnection connection, params string[] lstColumns)
        {
            bool bLocalConnection = connection == null;
            if (bLocalConnection)
            {
                connection = fnMySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                connection.Open();
            }
            try
            {
                KParameterXmlGenerator generator = new KParameterXmlGenerator();
                MySqlCommand command = new MySqlCommand("SELECT " + string.Join(", ", lstColumns) + " FROM domains WHERE domain_id=@domain_id", connection);
                command.Parameters.Add("@domain_id", MySqlDbType.Int64).Value = nDomainID;
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        foreach (string strColumn in lstColumns)
                        {
                            if (!string.IsNullOrEmpty(reader[strColumn].ToString()))
                            {
                                generator.fnAddParameter(strColumn, reader[strColumn].ToString());
                            }
                        }
                    }
                }
                return generator.fnGetXml("");
            }
            finally
            {
                if (bLocalConnection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// A key file's text as stored, or "" when it is missing. In GXK mode the name's .gxk is
        /// opened for strIdentityEmail with that identity's plain private key, and the payload
        /// comes back Symm-encrypted with that identity's password; a hybrid marker comes back
        /// as it is. When there is no .gxk, the administrator's legacy copy is returned as stored.
        /// </summary>
        internal static string fnReadKeyFileData(string strFolder, string strFileName, bool bGXK = false, string strIdentityEmail = null, string strIdentityPrivateKey = null, string strIdentityPassword = null)
        {
            if (bGXK)
            {
                string strGXKPath = Path.Combine(strFolder, Path.GetFileNameWithoutExtension(strFileName) + ".gxk");
                if (File.Exists(strGXKPath))
                {
                    string strContent = File.ReadAllText(strGXKPath);
                    if (strContent.StartsWith(Constants.PRIVATEKEYSIGNATURE_START))
                    {
                        return strContent;
                    }
                    string strPayload = GXKHandler.KAdminGXKManager.fnOpenGXK(strContent, strIdentityEmail, strIdentityPrivateKey);
                    return strPayload == "" ? "" : Symm.Encrypt(strPayload, strIdentityPassword);
                }
            }
            return KeyManager.KeyHandler.fnReadPrivateKeyFromStore(strFolder, strFileName);
        }

        /// <summary>
        /// The S/MIME keys of the email's identities as smimekey elements (file name and stored
        /// data), "" when there are none. With bUser the user's copies are read from the
        /// individual folder, and keys still waiting to be secured by the user are left out;
        /// otherwise the administrator's copies. Leaves no reader open on the connection.
        /// </summary>
        private static string fnGetSMIMEKeys(string strEmail, MySqlConnection connection, bool bUser)
        {
            List<string> lstFiles = new List<string>();
            MySqlCommand command = new MySqlCommand("SELECT quatefenring.keyfilename FROM quatefenring, keysdata WHERE quatefenring.keys_id=keysdata.keys_id AND keysdata.email=@email AND keysdata.deleted=false AND "
                + (bUser ? "quatefenring.user_needs_to_secure_key=false" : "quatefenring.admin_needs_to_secure_key=false"), connection);
            command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
            using (MySqlDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    lstFiles.Add(reader["keyfilename"].ToString());
                }
            }
            string strFolder = ConfigReader.ConfigReader.fnReadWebConfigData(bUser ? "individualfolder" : "corporateadminfolder");
            string strKeys = "";
            foreach (string strFile in lstFiles)
            {
                KParameterXmlGenerator generator = new KParameterXmlGenerator();
                generator.fnAddParameter("keyfilename", strFile);
                generator.fnAddParameter("keydata", fnReadKeyFileData(strFolder, strFile));
                strKeys += generator.fnGetXml("smimekey");
            }
            return strKeys;
        }
    }
}
