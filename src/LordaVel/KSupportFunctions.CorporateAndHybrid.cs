/*
 * Looks up, in a MySQL database, which owning account (the user_master row that owns a domain) a
 * user, key set or email belongs to, and whether that account is hybrid. It then uses those
 * answers to move key files to a remote server and to apply password rules. Most lookups follow
 * one chain: user_master_id to keys_id through r_retail_users_keys, keys_id to domain through
 * r_domain_keys, and domain to its owner through domains. Each method runs its commands one at a
 * time and closes each reader before the next command on the same connection, since a MySQL
 * connection allows only one open reader. Missing rows come back as -1, false or an empty string;
 * most methods log and swallow exceptions, but fnGetUserMasterIDForKeysID and
 * fnGetCorporateAccountName rethrow them.
 */
using System;
using System.Web.Services;
using System.Reflection;
using System.Security.Cryptography;
using System.Timers;
using System.Security.Principal;
using MySql.Data.MySqlClient;
using System.Web;
using System.IO;
using System.Linq;
using System.Data.Common;
using System.Security;
using System.Security.Permissions;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Maps a keys_id to the user_master_id linked to it in r_retail_users_keys and returns -1
        /// when no row matches; when several rows match, only the first one read counts. The local
        /// variable holds that user_master_id value. Exceptions are rethrown to the caller, not
        /// logged here.
        /// </summary>
        private static long fnGetUserMasterIDForKeysID(long nKeysID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            //get r_retail_users_keys
            long nRetailUserKeyID = -1;
            MySqlDataReader datareader = null;
            string strSql = "";
            MySqlCommand command = null;
            try
            {
                strSql = "SELECT r_retail_users_keys.user_master_id FROM r_retail_users_keys WHERE keys_id=@keys_id";
                command = new MySqlCommand(strSql, connection);
                command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                datareader = command.ExecuteReader();
                if (datareader.Read())
                {
                    nRetailUserKeyID = Convert.ToInt64(datareader["user_master_id"].ToString());
                }
                // The reader is closed inside the try so the connection is free for the caller's
                // next command; the finally block then only acts when an exception came before
                // this point, and setting null stops a second Close.
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace; the finally block still runs first
                // and closes any open reader.
                throw;
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            return nRetailUserKeyID;
        }

        /// <summary>
        /// Reads the key file names of one undeleted keysdata row, loads the public key, the
        /// private key and the optional corporate key material from the configured folders, and
        /// sends them Base64-encoded to the server at strHybridURL. Only after the remote store
        /// succeeds are the local private key files overwritten with a marker text and
        /// keysdata.modified stamped. Returns true on success, or when the keys already carry the
        /// marker; otherwise false with strError set or the failure logged.
        /// </summary>
        internal static bool fnMoveKeysToHybridServer(long nKeysID, string strHybridURL, MySql.Data.MySqlClient.MySqlConnection connection, out string strError)
        {
            strError = "";
            bool blnRet = false;
            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            try
            {
                // Both folder paths come from web configuration: the corporate folder holds the
                // .gxk file and an optional encryption key copy, and the individual folder holds
                // the plain key files.
                string strGxkDir = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                string strIndiDir = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
                string encryptionfile = "";
                string decryptionfile = "";

                //GET ALL INFO FROM KEYS_ID
                strSql = "SELECT * FROM keysdata where keys_id=@keys_id and deleted=false";
                command = new MySqlCommand(strSql, connection);
                command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                datareader = command.ExecuteReader();
                // When no undeleted row exists, both file names stay empty and the method ends in
                // the error branch further down, after only building paths.
                if (datareader.Read())
                {
                    string strEmail = datareader["email"].ToString();
                    encryptionfile = datareader["encryptionkey"].ToString();
                    decryptionfile = datareader["decryptionkey"].ToString();
                }
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }

                string strEncryptionKeyPath = Path.Combine(strIndiDir, encryptionfile);
                string strDecryptionKeyPath = Path.Combine(strIndiDir, decryptionfile);
                // The corporate private key file shares the decryption file's name with ".txt"
                // replaced by ".gxk", inside the corporate folder; for example "k1.txt" becomes
                // "k1.gxk".
                string strCorporateGXKPath = Path.Combine(strGxkDir, decryptionfile.Replace(".txt", ".gxk"));
                string strCorporateEncryptionKeyPath = Path.Combine(strGxkDir, encryptionfile);
                // When the corporate folder has no copy of the encryption key, the copy in the
                // individual folder is read in its place.
                if (!File.Exists(strCorporateEncryptionKeyPath))
                {
                    strCorporateEncryptionKeyPath = strEncryptionKeyPath;
                }
                // Both file names must be non-empty to go on; otherwise strError is set and false
                // is returned.
                if (!string.IsNullOrEmpty(encryptionfile) && !string.IsNullOrEmpty(decryptionfile))
                {
                    string strPublicKey = "";
                    string strPrivateKey = "";
                    string strEncryptKey = "";

                    byte[] bytesEncryptKeys = null;

                    // A missing public or private key file makes StreamReader throw; the outer
                    // catch logs it and the method returns false with the exception message in
                    // strError.
                    using (StreamReader srPublic = new StreamReader(strEncryptionKeyPath))
                    {
                        strPublicKey = srPublic.ReadToEnd();
                    }
                    using (StreamReader srPrivate = new StreamReader(strDecryptionKeyPath))
                    {
                        strPrivateKey = srPrivate.ReadToEnd();
                    }

                    // The .gxk file is optional; when it exists its raw bytes are sent together
                    // with the text of the corporate encryption key.
                    if (File.Exists(strCorporateGXKPath))
                    {
                        bytesEncryptKeys = System.IO.File.ReadAllBytes(strCorporateGXKPath);
                        using (StreamReader srEncrypt = new StreamReader(strCorporateEncryptionKeyPath))
                        {
                            strEncryptKey = srEncrypt.ReadToEnd();
                        }
                    }
                    else
                    {
                        // With no .gxk file, bytesEncryptKeys stays null and the encryption key
                        // text becomes a single space, and both values are still passed to the
                        // remote call.
                        strEncryptKey = " ";
                    }

                    // A private key or corporate key text that already starts with the signature
                    // start means the keys were moved earlier; that branch logs a message and
                    // returns true without calling the server, so a repeated call does not resend
                    // anything.
                    if (!strPrivateKey.StartsWith(KSecure.Constants.PRIVATEKEYSIGNATURE_START)
                        && !strEncryptKey.StartsWith(KSecure.Constants.PRIVATEKEYSIGNATURE_START))
                    {
                        string strHybridEncryptKeys = KHelperFunctions.KHelper.fnConvertToBase64(bytesEncryptKeys);
                        // The private key, public key and encryption key text are Base64-encoded
                        // here. The remote call fills this method's strError through its own out
                        // parameter, so a remote failure message reaches the caller unchanged.
                        if (WebServiceCaller.fnStoreKeys(encryptionfile, decryptionfile,
                             KHelperFunctions.KHelper.fnConvertToBase64(strPrivateKey),
                             KHelperFunctions.KHelper.fnConvertToBase64(strPublicKey),
                             strHybridEncryptKeys,
                             KHelperFunctions.KHelper.fnConvertToBase64(strEncryptKey), out strError, strHybridURL))
                        {
                            // The private key file is overwritten with the signature start, the
                            // decryption file name and the signature end; for "k1.txt" the file
                            // then holds start + "k1.txt" + end, which is what the check above
                            // later recognises.
                            strPrivateKey = KSecure.Constants.PRIVATEKEYSIGNATURE_START + decryptionfile + KSecure.Constants.PRIVATEKEYSIGNATURE_END;
                            string strCorpPvtKey = KSecure.Constants.PRIVATEKEYSIGNATURE_START + decryptionfile + KSecure.Constants.PRIVATEKEYSIGNATURE_END;
                            using (StreamWriter swPrivate = new StreamWriter(strDecryptionKeyPath))
                            {
                                swPrivate.Write(strPrivateKey);
                            }
                            if (!string.IsNullOrEmpty(decryptionfile))
                            {
                                // StreamWriter creates the .gxk file when it did not exist before,
                                // so after a successful move the corporate folder always holds a
                                // marker file with the same content as the private key file.
                                using (StreamWriter swPvt = new StreamWriter(strCorporateGXKPath))
                                {
                                    swPvt.Write(strCorpPvtKey);
                                }
                            }

                            // Stamps the row with the current UTC time once the remote store and
                            // the local rewrites have completed.
                            strSql = "UPDATE keysdata SET modified=@modified WHERE keys_id=@keys_id";
                            command = new MySqlCommand(strSql, connection);
                            command.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                            command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                            command.ExecuteNonQuery();
                            blnRet = true;
                        }
                        else
                        {
                            // The remote store failed: its error text is wrapped in an exception
                            // only for logging, blnRet stays false, and the local key files are
                            // left as they were.
                            Exception ex1 = new Exception(strError);
                            KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
                        }
                    }
                    else
                    {
                        // Logged with a null exception and a message, and treated as success.
                        string strMsg = "The keys for keys id:" + nKeysID.ToString() + " is already moved to hybrid server";
                        KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strMsg);
                        blnRet = true;
                    }
                }
                else
                {
                    strError = "Cannot get decryption or encryption filenames for keys_id:" + nKeysID.ToString();
                    Exception ex = new Exception("Cannot get decryption or encryption filenames for keys_id:" + nKeysID.ToString());
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
                }
            }
            catch (Exception ex1)
            {
                // Any exception raised after the remote store succeeded lands here as well, so the
                // keys can already be stored remotely while the local files or modified stamp are
                // not yet updated.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
                strError = ex1.Message;
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }

            return blnRet;
        }

        /// <summary>
        /// Decides whether a user falls under a hybrid account and reports that account's id
        /// through nCorporateID. A user whose undeleted row has user_type 3 counts as its own
        /// account: its ishybrid flag is used and nCorporateID is nUserID. Any other user is traced
        /// through its first keys_id to the domain owner via fnGetCorporateUserID, and the owner's
        /// ishybrid counts only if the owner also has user_type 3. Exceptions are logged and give
        /// false, with nCorporateID left at whatever was set before the failure.
        /// </summary>
        internal static bool fnIsHybridUser(long nUserID, MySql.Data.MySqlClient.MySqlConnection connection, out long nCorporateID)
        {
            bool isHybrid = false;

            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            // -1 means no owning account was found; it is set before the try so the out parameter
            // has a value on every return path, including the catch.
            nCorporateID = -1;
            try
            {
                bool blnCorporateUserExists = false;
                strSql = "SELECT ishybrid,user_type FROM user_master where user_master_id=@user_master_id and deleted=false";
                command = new MySqlCommand(strSql, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                datareader = command.ExecuteReader();
                if (datareader.Read())
                {
                    int nUsertype = Convert.ToInt32(datareader["user_type"].ToString());
                    if (nUsertype == 3)
                    {
                        // The flag is parsed from its string form, so a value Convert.ToBoolean
                        // cannot read throws, is logged, and the method returns false.
                        isHybrid = Convert.ToBoolean(datareader["ishybrid"].ToString());
                        nCorporateID = nUserID;
                        blnCorporateUserExists = true;
                    }
                }
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }

                // Also reached when the user row is deleted or missing, not only when it exists
                // with another user_type.
                if (!blnCorporateUserExists)
                {
                    string strKeysID = "";
                    strSql = "SELECT keys_id FROM r_retail_users_keys WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(strSql, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                    datareader = command.ExecuteReader();
                    if (datareader.Read())
                    {
                        strKeysID = datareader["keys_id"].ToString();
                    }
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                    if (!string.IsNullOrEmpty(strKeysID))
                    {
                        // When the key has no domain link, nCorporateID becomes -1, the next query
                        // finds no row, and the method returns false with -1.
                        nCorporateID = fnGetCorporateUserID(strKeysID, connection);
                        strSql = "SELECT ishybrid,user_type FROM user_master where user_master_id=@user_master_id and deleted=false";
                        command = new MySqlCommand(strSql, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateID;
                        datareader = command.ExecuteReader();
                        if (datareader.Read())
                        {
                            int nUsertype = Convert.ToInt32(datareader["user_type"].ToString());
                            // A domain owner whose user_type is not 3 leaves isHybrid false, yet
                            // nCorporateID still holds that owner's id.
                            if (nUsertype == 3)
                            {
                                isHybrid = Convert.ToBoolean(datareader["ishybrid"].ToString());
                            }
                        }
                        if (datareader != null)
                        {
                            datareader.Close();
                            datareader = null;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            return isHybrid;
        }

        /// <summary>
        /// Joins r_domain_keys to domains to find the user_master_id that owns the domain linked to
        /// a keys_id. Returns -1 when there is no link, and also on any error, which is logged
        /// rather than thrown.
        /// </summary>
        internal static long fnGetCorporateUserID(string strKeysID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            long user_master_id = -1;
            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            try
            {
                strSql = "SELECT domains.user_master_id FROM domains, r_domain_keys WHERE domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=@keys_id";
                command = new MySqlCommand(strSql, connection);
                command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = strKeysID;
                datareader = command.ExecuteReader();
                if (datareader.Read())
                {
                    user_master_id = Convert.ToInt64(datareader["user_master_id"].ToString());
                }
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            catch (Exception ex1)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }

            return user_master_id;
        }

        /// <summary>
        /// Tries three ways in order to find the owning account for an email: parse an id from an
        /// address with the "_admin_no_email" suffix, look up the email in keysdata and follow it
        /// to its domain's owner, and finally match the email's domain against domains. The first
        /// way that does not give -1 wins.
        /// </summary>
        internal static long fnGetCorporateUserIDFromEmail(string strEmail, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            long user_master_id = -1;
            // The text before the first underscore is the account id; for "42_admin_no_email@..."
            // the prefix "42" becomes 42. This Contains check is case-sensitive, and this branch
            // has no catch, so a non-numeric prefix makes Convert.ToInt64 throw to the caller.
            if (strEmail.Contains("_admin_no_email@quatefen.com"))
            {
                int nLoc = strEmail.IndexOf("_");
                string s = strEmail.Substring(0, nLoc);
                user_master_id = Convert.ToInt64(s);
            }
            else
            {
                MySqlDataReader datareader = null;
                MySqlCommand command = null;
                string strSql = "";
                try
                {
                    //get domain user_master_id
                    strSql = "SELECT domains.user_master_id FROM domains, r_domain_keys, keysdata WHERE r_domain_keys.keys_id=keysdata.keys_id AND domains.domain_id=r_domain_keys.domain_id AND keysdata.email=@email";
                    // Matches the email exactly in keysdata, then follows r_domain_keys to
                    // domains; only the first row read counts.
                    command = new MySqlCommand(strSql, connection);
                    command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
                    datareader = command.ExecuteReader();
                    if (datareader.Read())
                    {
                        user_master_id = Convert.ToInt64(datareader["user_master_id"].ToString());
                    }
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                }
                catch (Exception ex1)
                {
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
                }
                finally
                {
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                }
            }
            // Reached when neither step above found an owner, including when a lookup failed and
            // was logged; the domain taken from the email is then matched on its own.
            if (user_master_id == -1)
            {
                string strDomain = fnExtractDomainFromEmail(strEmail);
                user_master_id = fnGetCorporateUserIDFromDomain(strDomain, connection);

            }
            return user_master_id;
        }

        /// <summary>
        /// Exact match on domains.domain with no deleted filter; returns the first owner read, or
        /// -1 when there is no match or on a logged error.
        /// </summary>
        private static long fnGetCorporateUserIDFromDomain(string strDomain, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            long user_master_id = -1;
            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            try
            {
                //get domain user_master_id 
                strSql = "SELECT user_master_id FROM domains  WHERE domain=@domain";
                command = new MySqlCommand(strSql, connection);
                command.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomain;
                datareader = command.ExecuteReader();
                if (datareader.Read())
                {
                    user_master_id = Convert.ToInt64(datareader["user_master_id"].ToString());
                }
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            catch (Exception ex1)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            return user_master_id;
        }

        /// <summary>
        /// When no connection is passed in, one is opened from "quatefendb" and closed in finally.
        /// A caller's connection is left open. A null or empty email gives false without any query.
        /// </summary>
        internal static bool fnIsHybridDomain(string email1, MySql.Data.MySqlClient.MySqlConnection connection = null)
        {
            bool isHybrid = false;

            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            // Set only after Open succeeds, so the finally block closes just a connection this
            // method opened itself.
            bool bLocalConnection = false;
            try
            {
                if (connection == null)
                {
                    string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");

                    connection = fnMySqlConnection(strConnection);
                    connection.Open();
                    bLocalConnection = true;
                }

                if (!string.IsNullOrEmpty(email1))
                {
                    // The domain is extracted before the branch but is used only by the non-admin
                    // path below.
                    string strDomain = fnExtractDomainFromEmail(email1);
                    // The address is lower-cased before the suffix test, so the suffix matches in
                    // any letter case. What remains after removing it must be a bare number, as
                    // "42" from "42_admin_no_email@..."; any other leftover text makes
                    // Convert.ToInt64 throw, which is logged and gives false.
                    if (email1.ToLower().EndsWith("_admin_no_email@quatefen.com"))
                    {
                        //get domain user_master_id 

                        string strUsermasterID = email1.ToLower().Replace("_admin_no_email@quatefen.com", "");
                        long user_master_id = Convert.ToInt64(strUsermasterID);
                        // Reads the flag straight from the account row, with no deleted filter
                        // here.
                        strSql = "SELECT user_master.ishybrid FROM user_master WHERE user_master_id=@user_master_id";
                        command = new MySqlCommand(strSql, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = user_master_id;
                        datareader = command.ExecuteReader();
                        if (datareader.Read())
                        {
                            isHybrid = Convert.ToBoolean(datareader["ishybrid"].ToString());
                        }
                        if (datareader != null)
                        {
                            datareader.Close();
                            datareader = null;
                        }
                    }
                    else
                    {
                        // The trimmed domain must match a non-deleted domains row; the ishybrid
                        // flag of that row's owner, from the first row read, is the result.
                        strDomain = strDomain.Trim();
                        //get domain user_master_id 
                        strSql = "SELECT user_master.ishybrid FROM user_master,domains WHERE domains.user_master_id=user_master.user_master_id AND domains.domain=@domain and domains.deleted=false";
                        command = new MySqlCommand(strSql, connection);
                        command.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomain;
                        datareader = command.ExecuteReader();
                        if (datareader.Read())
                        {
                            isHybrid = Convert.ToBoolean(datareader["ishybrid"].ToString());
                        }
                        if (datareader != null)
                        {
                            datareader.Close();
                            datareader = null;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                // Errors are logged and give false rather than reaching the caller.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
                if (bLocalConnection && connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }


            return isHybrid;
        }

        /// <summary>
        /// Reports whether a non-deleted domains row matches strDomain exactly and passes that
        /// row's owner through nExistingDomainCorporateID, or -1 when none matches. A null or empty
        /// domain returns false without a query, and errors are logged and also give false.
        /// </summary>
        internal static bool fnCheckIfDomainExists(string strDomain, MySql.Data.MySqlClient.MySqlConnection connection, out long nExistingDomainCorporateID)
        {
            bool blnDomainExists = false;
            nExistingDomainCorporateID = -1;
            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            try
            {
                if (!string.IsNullOrEmpty(strDomain))
                {
                    //get domain user_master_id 
                    strSql = "SELECT * FROM domains WHERE domains.domain=@domain and domains.deleted=false";
                    command = new MySqlCommand(strSql, connection);
                    command.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomain;
                    datareader = command.ExecuteReader();
                    if (datareader.Read())
                    {
                        blnDomainExists = true;
                        nExistingDomainCorporateID = Convert.ToInt64(datareader["user_master_id"].ToString());
                    }
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                }
            }
            catch (Exception ex1)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            return blnDomainExists;
        }

        /// <summary>
        /// Returns company_name for an undeleted account, or an empty string when no row matches; a
        /// NULL column also gives an empty string, since DBNull converts to "". Exceptions are
        /// rethrown after the reader is closed.
        /// </summary>
        internal static string fnGetCorporateAccountName(long nUserMasterID, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            string strCorporateName = "";
            MySqlDataReader datareader = null;
            try
            {


                string strSql = "SELECT company_name FROM user_master WHERE user_master_id=@user_master_id and deleted=false";
                MySqlCommand command = new MySqlCommand(strSql, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                datareader = command.ExecuteReader();
                if (datareader.Read())
                {
                    strCorporateName = datareader["company_name"].ToString();
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
            }
            return strCorporateName;
        }

        /// <summary>
        /// This function is meant to check a users password policy
        /// </summary>
        /// <param name="nUserID"></param>
        /// <param name="strPassword"></param>
        /// <param name="connection"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        internal static bool fnCheckPasswordPolicyForUserID(long nUserID, string strPassword, MySqlConnection connection, out string strError)
        {
            // The password is accepted unless a policy check actually runs and fails; a null or
            // empty password returns true without any query.
            bool blnReturn = true;
            strError = "";

            if (!string.IsNullOrEmpty(strPassword))
            {
                MySqlDataReader datareader = null;
                MySqlCommand command = null;
                string strSql = "";
                try
                {
                    //If user not hybrid we don't check password policy as password in hashed on client side, so return true
                    //if hybrid user, we check password policy
                    bool isHybrid = false;
                    int nUsertype = -1;
                    strSql = "SELECT ishybrid, user_type FROM user_master WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(strSql, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                    datareader = command.ExecuteReader();
                    if (datareader.Read())
                    {
                        isHybrid = Convert.ToBoolean(datareader["ishybrid"].ToString());
                        nUsertype = Convert.ToInt32(datareader["user_type"].ToString());
                    }
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                    if (isHybrid)
                    {
                        // Only user types 3 and 4 have a policy to check; hybrid users of any
                        // other type pass.
                        if (nUsertype == 3 || nUsertype == 4)
                        {
                            //get password policy configuration
                            //only corporate have this

                            //get corporate user_master_id
                            long nCorporateUserMasterID = -1;
                            //check if corporate or retail, if corporate directly get corporate configurations
                            if (nUsertype == 4)
                            {
                                //get keys_id
                                long nKeysID = -1;
                                // For type 4 the owner is found through the user's keys_id and
                                // that key's domain; if either link is missing, the owner stays -1
                                // and no check is made.
                                strSql = "SELECT keys_id FROM r_retail_users_keys WHERE user_master_id=@user_master_id";
                                command = new MySqlCommand(strSql, connection);
                                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                                datareader = command.ExecuteReader();
                                if (datareader.Read())
                                {
                                    nKeysID = Convert.ToInt64(datareader["keys_id"].ToString());
                                }
                                if (datareader != null)
                                {
                                    datareader.Close();
                                    datareader = null;
                                }
                                if (nKeysID != -1)
                                {
                                    long nDomainCorporateUserMasterID = -1;
                                    strSql = "SELECT domains.user_master_id, r_domain_keys.allow_personal_configuration FROM domains,r_domain_keys WHERE domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=@keys_id";
                                    command = new MySqlCommand(strSql, connection);
                                    command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                                    datareader = command.ExecuteReader();
                                    if (datareader.Read())
                                    {
                                        nDomainCorporateUserMasterID = Convert.ToInt64(datareader["user_master_id"].ToString());
                                    }
                                    if (datareader != null)
                                    {
                                        datareader.Close();
                                        datareader = null;
                                    }
                                    if (nDomainCorporateUserMasterID != -1)
                                    {
                                        nCorporateUserMasterID = nDomainCorporateUserMasterID;
                                    }
                                }
                            }
                            else
                            {
                                // A type 3 user is its own owner, so its own configuration row is
                                // used.
                                nCorporateUserMasterID = nUserID;
                            }
                            // With no owner found, blnReturn stays true and strError stays empty.
                            if (nCorporateUserMasterID != -1)
                            {
                                strSql = "SELECT * FROM corporate_configurations WHERE user_master_id=@user_master_id";
                                command = new MySqlCommand(strSql, connection);
                                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateUserMasterID;
                                datareader = command.ExecuteReader();
                                // When no corporate_configurations row exists, the password is
                                // checked against whatever values a new PasswordPolicy holds when
                                // constructed.
                                PasswordPolicy objPasswordPolicy = new PasswordPolicy();
                                if (datareader.Read())
                                {
                                    objPasswordPolicy.password_policy_minimum_length = Convert.ToInt32(datareader["password_policy_minimum_length"].ToString());
                                    objPasswordPolicy.password_policy_upper_case_length = Convert.ToInt32(datareader["password_policy_upper_case_length"].ToString());
                                    objPasswordPolicy.password_policy_lower_case_length = Convert.ToInt32(datareader["password_policy_lower_case_length"].ToString());
                                    objPasswordPolicy.password_policy_non_alpha_numeric_length = Convert.ToInt32(datareader["password_policy_non_alpha_numeric_length"].ToString());
                                    objPasswordPolicy.password_policy_numeric_length = Convert.ToInt32(datareader["password_policy_numeric_length"].ToString());
                                }
                                if (datareader != null)
                                {
                                    datareader.Close();
                                    datareader = null;
                                }
                                // The policy object's own error text is passed back, so the caller
                                // gets the reason the password failed.
                                blnReturn = objPasswordPolicy.IsValid(strPassword);
                                strError = objPasswordPolicy.strError;
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // A lookup failure is logged, and blnReturn keeps its current value, which is
                    // true unless IsValid had already returned false.
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
                }
                finally
                {
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                }
            }
            return blnReturn;
        }

        /// <summary>
        /// Reports whether an account is hybrid, judged by the presence of an onsite_configuration
        /// row rather than the ishybrid flag, and returns that row's manager_url. Users of the
        /// corporate type are checked against their own row; other users are followed through their
        /// first keys_id to the domain owner's row. Opens and closes its own connection from
        /// configuration. Any error is logged and gives false, with strError left empty.
        /// </summary>
        public static bool IsUserMasterIDHybrid(string user_master_id, string user_type, out string strManagerURL, out string strError)
        {
            bool blnIsHybrid = false;
            strError = "";
            strManagerURL = "";
            MySqlConnection connection = null;
            MySqlDataReader datareader = null;
            MySqlCommand command = null;
            string strSql = "";
            try
            {
                // Both ids arrive as strings and are parsed with Convert, so a non-numeric value
                // throws, is logged, and returns false.
                int nUserType = Convert.ToInt32(user_type);
                string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");

                connection = fnMySqlConnection(strConnection);
                connection.Open();
                // The configured manager URL, with its built-in default, is returned whenever no
                // onsite_configuration row is found; a row found below replaces it.
                strManagerURL = fnGetConfigurationValueFor("manager_url", "https://manager.vendor.example");
                if (nUserType == (int)KHelperFunctions.KHelper.KUserType.kCORPORATE_USER_TYPE)
                {
                    strSql = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(strSql, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(user_master_id);
                    datareader = command.ExecuteReader();
                    if (datareader.Read())
                    {
                        strManagerURL = datareader["manager_url"].ToString();
                        blnIsHybrid = true;
                    }
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                }
                else
                {
                    long nKeysID = -1;
                    strSql = "SELECT keys_id FROM r_retail_users_keys WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(strSql, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(user_master_id);
                    datareader = command.ExecuteReader();
                    if (datareader.Read())
                    {
                        nKeysID = Convert.ToInt64(datareader["keys_id"].ToString());
                    }
                    if (datareader != null)
                    {
                        datareader.Close();
                        datareader = null;
                    }
                    if (nKeysID != -1)
                    {
                        long nDomainUserMasterID = -1;
                        // Only the domain owner's id is used from this query; the first row read
                        // counts.
                        strSql = "SELECT domains.user_master_id, r_domain_keys.allow_personal_configuration FROM domains,r_domain_keys WHERE domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=@keys_id";
                        command = new MySqlCommand(strSql, connection);
                        command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                        datareader = command.ExecuteReader();
                        if (datareader.Read())
                        {
                            nDomainUserMasterID = Convert.ToInt64(datareader["user_master_id"].ToString());
                        }
                        if (datareader != null)
                        {
                            datareader.Close();
                            datareader = null;
                        }
                        if (nDomainUserMasterID != -1)
                        {
                            //for normal retail user
                            //get its hybrid corporate user
                            strSql = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
                            command = new MySqlCommand(strSql, connection);
                            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nDomainUserMasterID;
                            datareader = command.ExecuteReader();
                            if (datareader.Read())
                            {
                                strManagerURL = datareader["manager_url"].ToString();
                                blnIsHybrid = true;
                            }
                            if (datareader != null)
                            {
                                datareader.Close();
                                datareader = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                // Forces false even if a row had already been found before the failure.
                blnIsHybrid = false;
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex1, "");
            }
            finally
            {
                if (datareader != null)
                {
                    datareader.Close();
                    datareader = null;
                }
                // This method always opens its own connection, so it always closes it here.
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return blnIsHybrid;
        }
    }
}
