/*
 * Handles sign-in. LOGIN calls fnLogin with the given login ID, retries once with an account found
 * through an e-mail in keysdata, wraps the outcome in an XML envelope, and keeps a per-ID failure
 * counter that blocks further tries after three. fnLogin finds the user in user_master and checks
 * the password in one of two ways: against a stored SHA512 hash, or by opening the user's keys,
 * either locally or through a remote hybrid service. It then issues a 40-character token and runs
 * key upkeep for corporate and individual accounts. fnLogin opens one MySQL connection from the
 * "quatefendb" connection string and hands it to the helpers, which leave it open; LOGIN opens its
 * own connection for the failure counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using KHelperFunctions;
using KSecure;
using System.IO;
using MySql.Data.MySqlClient;
using System.Reflection;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Signs in by login ID, or by an e-mail address tied to the account when the ID does not
        /// match, and returns a "jalnofen" XML envelope. Every failed attempt is counted in
        /// authenticate_failures under the ID exactly as passed, not the resolved one.
        /// </summary>
        public static string LOGIN(string strLoginID, string strPassword, bool bAuditEnable = true, bool bRevokeCurrentToken = true, bool bIgnorePassword = false, string ip = "")
        {
            // Starts empty. Every path below assigns an envelope, and the failure counter further
            // down may replace it with a blocked message.
            string strReturn = "";
            try
            {
                bool bLoginAttempt = true;
                string strError = "";
                // Gate run before any password work. When it returns false, its error text goes
                // back unchanged in the envelope and fnLogin is never called.
                bLoginAttempt = fnCheckLoginFailure(strLoginID, ref strError, null);
                if (bLoginAttempt)
                {
                    int nUserType = -1;
                    string strName = "";
                    bool bRequireChangePassword = false;
                    string strTREF = "";
                    bool bAddonNotificationEnabled = false;
                    bool bUserNeedsToBackupIdentities = false;
                    bool bAddonEnableQuatefenRing = false;
                    bool bIsHybrid = false;
                    bool bIsBetaTester = false;
                    bool addons_enable_gss = true;

                    // The out values come back set even on failure, holding fnLogin's defaults, so
                    // they are read only when a token is returned. An exception from fnLogin lands
                    // in the catch below and skips the e-mail retry.
                    string strToken = fnLogin(strLoginID, strPassword, out nUserType, out strName, out bRequireChangePassword, out bAddonNotificationEnabled, out bAddonEnableQuatefenRing, out bUserNeedsToBackupIdentities, out strTREF, out bIsHybrid, out bIsBetaTester, out addons_enable_gss, bAuditEnable, bRevokeOldTokenID: bRevokeCurrentToken, bIgnorePassword: bIgnorePassword);
                    // An empty token is fnLogin's only non-exception signal of rejection, whether
                    // the ID was unknown or the password did not match.
                    if (strToken != "")
                    {
                        string strLoginReturn = "<login_data><token>" + strToken + "</token><superuser>";
                        if (nUserType == (int)KHelper.KUserType.kADMINISTRATOR)
                        {
                            strLoginReturn += "true";
                        }
                        else
                        {
                            strLoginReturn += "false";
                        }
                        // The name is scrubbed for the XML body: '&' becomes "and", and '<', '>'
                        // and the apostrophe are dropped, so "A & <B>" becomes "A and B". Booleans
                        // go out as "True"/"False" from bool.ToString(), while superuser uses
                        // lowercase literals. Token and tref are inserted as read.
                        strLoginReturn += "</superuser><usertype>" + nUserType.ToString() + "</usertype><name>" + strName.Replace("&", "and").Replace(">", "").Replace("<", "").Replace("'", "") + "</name><changepassword>" + bRequireChangePassword.ToString() + "</changepassword><tref>" + strTREF + "</tref><addons_allow_notifications>" + bAddonNotificationEnabled.ToString() + "</addons_allow_notifications><need_to_back_up_keys>" + bUserNeedsToBackupIdentities.ToString() + "</need_to_back_up_keys><ishybrid>" + bIsHybrid.ToString() + "</ishybrid><isbetatester>" + bIsBetaTester.ToString() + "</isbetatester><addons_enable_gss>" + addons_enable_gss.ToString() + "</addons_enable_gss></login_data>";
                        strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", strLoginReturn);
                    }
                    else
                    {
                        // Fallback when the passed ID failed: the text is mapped through keysdata
                        // to the owning account's login ID. An empty result means no mapping, and
                        // the generic failure message is returned.
                        string strAuthenticatedLoginID = fnGetLoginIDForPassedEmailFromKeysData(strLoginID);
                        if (strAuthenticatedLoginID != "")
                        {
                            // Same call and flags as the first attempt, now with the resolved ID,
                            // so token storage, revocation and audit behave the same either way
                            // in.
                            strToken = fnLogin(strAuthenticatedLoginID, strPassword, out nUserType, out strName, out bRequireChangePassword, out bAddonNotificationEnabled, out bAddonEnableQuatefenRing, out bUserNeedsToBackupIdentities, out strTREF, out bIsHybrid, out bIsBetaTester, out addons_enable_gss, bAuditEnable, bRevokeOldTokenID: bRevokeCurrentToken, bIgnorePassword: bIgnorePassword);
                            if (strToken != "")
                            {
                                string strLoginReturn = "<login_data><token>" + strToken + "</token><superuser>";
                                if (nUserType == (int)KHelper.KUserType.kADMINISTRATOR)
                                {
                                    strLoginReturn += "true";
                                }
                                else
                                {
                                    strLoginReturn += "false";
                                }
                                strLoginReturn += "</superuser><usertype>" + nUserType.ToString() + "</usertype><name>" + strName.Replace("&", "and").Replace(">", "").Replace("<", "").Replace("'", "") + "</name><changepassword>" + bRequireChangePassword.ToString() + "</changepassword><tref>" + strTREF + "</tref><addons_allow_notifications>" + bAddonNotificationEnabled.ToString() + "</addons_allow_notifications><need_to_back_up_keys>" + bUserNeedsToBackupIdentities.ToString() + "</need_to_back_up_keys><ishybrid>" + bIsHybrid.ToString() + "</ishybrid><isbetatester>" + bIsBetaTester.ToString() + "</isbetatester><addons_enable_gss>" + addons_enable_gss.ToString() + "</addons_enable_gss></login_data>";
                                strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", strLoginReturn);
                            }
                            else
                            {
                                // Both failure branches return the same text, so the reply does
                                // not show whether the e-mail mapped to an account. The text
                                // contains "failure", which triggers the counter below.
                                strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Authentication Failure! Please try again", "");
                            }
                        }
                        else
                        {
                            strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Authentication Failure! Please try again", "");
                        }
                    }
                }
                else
                {
                    // The gate's rejection goes out as the message. It is counted below only if
                    // that text contains "failure".
                    strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strError, "");
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the gate, fnLogin or the e-mail lookup end here. They are
                // logged, and their message is placed in the envelope text.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Problem in authentication module: " + ex.Message, "");
            }

            // The counter below is keyed on the envelope text, compared in lowercase. Any envelope
            // containing "failure" counts as a failed attempt, including both "Authentication
            // Failure!" results. Success envelopes do not count, and neither does the exception
            // envelope unless its message holds the word.
            var strReturnLower = strReturn.ToLower();

            if (strReturnLower.Contains("authentication failure") ||
               strReturn.ToLower().Contains("failure"))
            {
                MySqlConnection connection = null;
                MySqlCommand command = null;
                MySqlDataReader _reader = null;
                string strQuery = "";

                try
                {

                    // A separate connection from fnLogin's, since that one is already closed by
                    // the time control gets here.
                    string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = fnMySqlConnection(strConnection);
                    connection.Open();

                    int failure_count = -1;
                    double timetowait = 0;

                    // Removes every login ID's expired rows, not only this one's. So the count for
                    // an ID restarts at 1 once 15 minutes pass without a counted failure.
                    strQuery = "DELETE from authenticate_failures WHERE next_retry_time<@time";
                    command = new MySqlCommand(strQuery, connection);
                    DateTime dtTimeNow = DateTime.UtcNow;
                    command.Parameters.Add("@time", MySqlDbType.DateTime).Value = dtTimeNow;
                    command.ExecuteNonQuery();


                    // Only the first matching row is read. failure_count stays -1 when there is
                    // none, which selects the INSERT branch below.
                    strQuery = "SELECT * from authenticate_failures WHERE loginid=@loginid";
                    command = new MySqlCommand(strQuery, connection);
                    command.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID;
                    _reader = command.ExecuteReader();
                    if (_reader.Read())
                    {
                        failure_count = Convert.ToInt32(_reader["failure_count"].ToString());
                        DateTime nextRetryTime = Convert.ToDateTime(_reader["next_retry_time"]);
                        DateTime dtLoginAttemptTime = Convert.ToDateTime(_reader["last_login_attempt_time"]);
                        // Minutes until the block lifts. The DELETE above ran moments earlier, so
                        // the retry time is at most 15 minutes ahead. For example, a retry at
                        // 12:10:00 read at 12:01:30 gives 8.5.
                        timetowait = nextRetryTime.Subtract(DateTime.UtcNow).TotalMinutes;
                    }
                    if (_reader != null)
                    {
                        _reader.Close();
                        _reader = null;
                    }
                    // At three recorded failures the attempt is answered with the block message
                    // and the row is left untouched, so the wait still ends 15 minutes after the
                    // third failure. Trace: failures one, two and three write counts 1, 2 and 3,
                    // each with retry = now + 15. A fourth failing attempt inside that window
                    // reads 3 and gets the block message.
                    if (failure_count >= 3)
                    {
                        // Convert.ToInt32 on a double rounds to the nearest whole number, with
                        // halves going to even: 8.5 becomes 8, 8.6 becomes 9, and a wait under
                        // half a minute shows as 0.
                        strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Your login is blocked. Please try after " + Convert.ToInt32(timetowait).ToString() + " minutes", "");
                    }
                    else if (failure_count != -1)
                    {
                        // Each further failure below the block both raises the count and pushes
                        // the retry time to 15 minutes from now, so the window slides with every
                        // such attempt.
                        strQuery = "UPDATE authenticate_failures SET last_login_attempt_time=@last_login_attempt_time,failure_count=@failure_count,next_retry_time=@next_retry_time WHERE loginid=@loginid";
                        command = new MySqlCommand(strQuery, connection);
                        command.Parameters.Add("@last_login_attempt_time", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                        command.Parameters.Add("@next_retry_time", MySqlDbType.DateTime).Value = DateTime.UtcNow.AddMinutes(15);
                        command.Parameters.Add("@failure_count", MySqlDbType.Int32).Value = failure_count + 1;
                        command.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID;
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        // First failure for this ID, or the first since its row expired: the count
                        // starts at 1 with the same 15-minute window.
                        strQuery = "INSERT INTO `quatefen`.`authenticate_failures` (`loginid`, `failure_count`, `next_retry_time`, `last_login_attempt_time`) VALUES (@loginid, @failure_count, @next_retry_time, @last_login_attempt_time);";
                        command = new MySqlCommand(strQuery, connection);
                        command.Parameters.Add("@last_login_attempt_time", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                        command.Parameters.Add("@next_retry_time", MySqlDbType.DateTime).Value = DateTime.UtcNow.AddMinutes(15);
                        command.Parameters.Add("@failure_count", MySqlDbType.Int32).Value = 1;
                        command.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID;
                        command.ExecuteNonQuery();
                    }
                }
                catch (System.Exception ex)
                {
                    // Counter errors are only logged; the envelope built above is returned
                    // unchanged.
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                }
                finally
                {
                    if (_reader != null)
                    {
                        _reader.Close();
                        _reader = null;
                    }
                    if (connection != null)
                    {
                        connection.Close();
                    }
                }
            }
            // Either the original envelope or, once the count reached three, the block message in
            // its place.
            return strReturn;
        }

        /// <summary>
        /// Verifies one login ID and returns a fresh token, or an empty string on rejection;
        /// database errors are rethrown to the caller. Every out value is reset first, so a
        /// rejected call leaves defaults: user type -1, addons_enable_gss true, the rest false or
        /// empty. With bIgnorePassword set, neither the key check nor the hash check runs, and an
        /// existing, undeleted user is enough to get a token.
        /// </summary>
        public static string fnLogin(string strLoginID, string strPlainPassword, out int nUserType, out string strName, out bool bRequireChangePassword, out bool bAddonNotificationEnabled, out bool bAddonEnableQuatefenRing, out bool bUserNeedsToBackupIdentities, out string strTREF, out bool bIsHybrid, out bool bIsBetaTester, out bool addons_enable_gss, bool bAuditEnable = true, bool bRevokeOldTokenID = false, bool bIgnorePassword = false)
        {


            string strToken = "";
            nUserType = -1;
            strName = "";
            bRequireChangePassword = false;
            bAddonNotificationEnabled = false;
            bUserNeedsToBackupIdentities = false;
            bAddonEnableQuatefenRing = false;
            // The only flag whose default is true, and it stays true when the column is NULL.
            addons_enable_gss = true;
            bIsBetaTester = false;
            strTREF = "";
            bIsHybrid = false;

            bool bLoginSuccessful = false;
            long nUserMasterID = -1;
            string strHashedPassword = "";


            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader _reader = null;
            string strQuery = "";

            try
            {


                // Client address from the current web request. Outside a request
                // HttpContext.Current is null, the exception is swallowed, and ip stays empty,
                // which later skips the ip update.
                string ip = "";
                try
                {
                    ip = System.Web.HttpContext.Current.Request.UserHostAddress;
                }
                catch (Exception Ex) { }

                string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                // Create connection to database
                bool bHybridUser = false;
                connection = fnMySqlConnection(strConnection);
                connection.Open();

                // Token rows older than 900 seconds by tokentime (15 minutes) are purged for all
                // users, and only when this flag is set. The same flag decides below whether the
                // new token is stored at all.
                if (bRevokeOldTokenID)
                {
                    //remove the expired token
                    strQuery = "DELETE from token_transactions WHERE TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) > 900";
                    command = new MySqlCommand(strQuery, connection);
                    command.ExecuteNonQuery();
                }

                // The pass column is read only to choose between the key check and the hash check;
                // the hash comparison itself happens in a later query.
                strQuery = "SELECT user_master_id, user_type, name, changepassword, tref,need_to_back_up_keys, addons_enable_quatefenring, ishybrid, pass,isbetatester,addons_enable_gss FROM user_master WHERE deleted = false and loginid=@loginid";
                command = new MySqlCommand(strQuery, connection);
                // Login IDs are trimmed here and in the hash query, so "user1 " and "user1" find
                // the same row, while LOGIN's failure counter uses the untrimmed text.
                command.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID.Trim();
                _reader = command.ExecuteReader();
                // Only the first row is read when several share the login ID. Each nullable column
                // keeps its default when it is NULL.
                if (_reader.HasRows)
                {
                    _reader.Read();
                    nUserMasterID = Convert.ToInt32(_reader["user_master_id"]);
                    nUserType = Convert.ToInt32(_reader["user_type"]);
                    if (!DBNull.Value.Equals(_reader["name"]))
                    {
                        strName = _reader["name"].ToString();
                    }
                    if (!DBNull.Value.Equals(_reader["changepassword"]))
                    {
                        bRequireChangePassword = Convert.ToBoolean(_reader["changepassword"].ToString());
                    }
                    if (!DBNull.Value.Equals(_reader["tref"]))
                    {
                        strTREF = _reader["tref"].ToString();
                    }
                    if (!DBNull.Value.Equals(_reader["need_to_back_up_keys"]))
                    {
                        bUserNeedsToBackupIdentities = Convert.ToBoolean(_reader["need_to_back_up_keys"].ToString());
                    }
                    if (!DBNull.Value.Equals(_reader["addons_enable_quatefenring"]))
                    {
                        bAddonEnableQuatefenRing = Convert.ToBoolean(_reader["addons_enable_quatefenring"].ToString());
                    }
                    if (!DBNull.Value.Equals(_reader["ishybrid"]))
                    {
                        bIsHybrid = Convert.ToBoolean(_reader["ishybrid"].ToString());
                    }
                    if (!DBNull.Value.Equals(_reader["pass"]))
                    {
                        strHashedPassword = _reader["pass"].ToString();
                    }
                    if (!DBNull.Value.Equals(_reader["isbetatester"]))
                    {
                        bIsBetaTester = Convert.ToBoolean(_reader["isbetatester"].ToString());
                    }
                    if (!DBNull.Value.Equals(_reader["addons_enable_gss"]))
                    {
                        addons_enable_gss = Convert.ToBoolean(_reader["addons_enable_gss"].ToString());
                    }

                    if (_reader != null)
                    {
                        _reader.Close();
                        _reader = null;
                    }
                    // At this point the flag means only that the user exists; the password checks
                    // below may reset it.
                    bLoginSuccessful = true;
                }
                else
                {
                    bLoginSuccessful = false;
                }


                if (bLoginSuccessful)
                {
                    // Type 4 users, and type 3 users with no stored hash, are checked by opening
                    // their keys with the password instead of comparing a hash. The flag is reset
                    // so that only that check can set it. bIgnorePassword skips it, as it skips
                    // the hash check.
                    if (!bIgnorePassword && (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE || (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE && string.IsNullOrEmpty(strHashedPassword))))
                    {
                        bLoginSuccessful = false;
                        long nEnterpriseUserID = -1;
                        // Hybrid accounts are checked by a remote service using data tied to the
                        // linked enterprise user. Other accounts are checked against key files on
                        // this server's disk.
                        bHybridUser = fnIsHybridUser(nUserMasterID, connection, out nEnterpriseUserID);
                        if (bHybridUser)
                        {

                            string error = "";
                            string strLoginIDToAuthenticateWith = fnGetloginIDFromUserID(nEnterpriseUserID, connection);
                            string strServerPublicKey = fnGetConfigurationValueFor("manager_url", "https://manager.example");
                            string strSessionKey = "";
                            string strCorporateAdminFolder = "";
                            // Supplies the session key used for the remote call. A false result is
                            // logged as a configuration problem and the login fails.
                            if (fnIsHybridImplementationForLoginID(strLoginIDToAuthenticateWith, out strServerPublicKey, out strSessionKey, out strCorporateAdminFolder, out error))
                            {
                                List<string> colListOfEmailsRes = new List<string>();
                                // Corporate accounts use the e-mails of their domains' keys that
                                // do not need the admin key. Individual accounts use the keys
                                // linked to them as retail users.
                                if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                                {
                                    //get the list of emails for the user
                                    strQuery = "SELECT keysdata.email FROM domains, r_domain_keys, keysdata WHERE domains.user_master_id=@user_master_id AND domains.domain_id=r_domain_keys.domain_id and r_domain_keys.keys_id=keysdata.keys_id and keysdata.admin_needs_key=false";
                                }
                                else
                                {
                                    //get the list of email addresses for the user
                                    strQuery = "SELECT email FROM keysdata, r_retail_users_keys WHERE r_retail_users_keys.keys_id=keysdata.keys_id AND r_retail_users_keys.user_master_id=@user_master_id";
                                }
                                command = new MySqlCommand(strQuery, connection);
                                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                                _reader = command.ExecuteReader();
                                while (_reader.Read())
                                {
                                    colListOfEmailsRes.Add(_reader["email"].ToString());
                                }
                                if (_reader != null)
                                {
                                    _reader.Close();
                                    _reader = null;
                                }


                                string strEncryptedUserMasterID = KSecure.SymmIOS.Encrypt(nUserMasterID.ToString(), Constants.IOSEXCHANGE);

                                // The password and, below, the joined key list are encrypted with
                                // SymmIOS under Constants.IOSEXCHANGE before being handed to the
                                // remote service.
                                string strEncryptedPassword = KSecure.SymmIOS.Encrypt(strPlainPassword, Constants.IOSEXCHANGE);

                                string strListOfEmailsToSend = "";
                                // bLoginSuccessful was reset to false above, so this loop visits
                                // every e-mail. For each one it reads the first keysdata row's
                                // decryptionkey and appends it if non-empty, comma-separated; keys
                                // "k1", "" and "k3" give "k1,k3". The list carries decryptionkey
                                // values, not addresses.
                                for (int nIndexOfEmailsRes = 0; nIndexOfEmailsRes < colListOfEmailsRes.Count && !bLoginSuccessful; nIndexOfEmailsRes++)
                                {
                                    string strEmailRes = colListOfEmailsRes[nIndexOfEmailsRes];
                                    string strEncryptionKeyRes = "";
                                    strQuery = "SELECT * from keysdata WHERE email=@email";
                                    command = new MySqlCommand(strQuery, connection);
                                    command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailRes;
                                    _reader = command.ExecuteReader();
                                    if (_reader.Read())
                                    {
                                        strEncryptionKeyRes = _reader["decryptionkey"].ToString();
                                    }
                                    if (_reader != null)
                                    {
                                        _reader.Close();
                                        _reader = null;
                                    }
                                    if (!string.IsNullOrEmpty(strEncryptionKeyRes))
                                    {
                                        if (strListOfEmailsToSend != "")
                                        {
                                            strListOfEmailsToSend += ",";
                                        }
                                        strListOfEmailsToSend += strEncryptionKeyRes;
                                    }
                                }
                                string strEncryptedListOfEmailsToSend = KSecure.SymmIOS.Encrypt(strListOfEmailsToSend, Constants.IOSEXCHANGE);

                                string strAdminEmailToSend = "";
                                string strAdminKeyToSend = "";
                                if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                                {
                                    // A corporate admin owns a keys row whose e-mail is its
                                    // user_master_id plus a fixed suffix. Its decryptionkey and
                                    // that address are sent as separate arguments, and the key
                                    // stays empty if no row exists. Individual users send both as
                                    // empty strings.
                                    strAdminEmailToSend = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";
                                    strQuery = "SELECT decryptionkey from keysdata WHERE email=@email";
                                    command = new MySqlCommand(strQuery, connection);
                                    command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strAdminEmailToSend;
                                    _reader = command.ExecuteReader();
                                    if (_reader.Read())
                                    {
                                        strAdminKeyToSend = _reader["decryptionkey"].ToString();
                                    }
                                    if (_reader != null)
                                    {
                                        _reader.Close();
                                        _reader = null;
                                    }
                                }

                                try
                                {
                                    // The remote service decides the result from the encrypted
                                    // password, the encrypted key list, the user type, the admin
                                    // address and key, and the session key.
                                    bLoginSuccessful = WebServiceCaller.fnAuthenticateUserByPrivateKey(strEncryptedPassword, strEncryptedListOfEmailsToSend, nUserType, strAdminEmailToSend, strAdminKeyToSend, strSessionKey);
                                }
                                catch (System.Exception Ex)
                                {
                                    // Errors from the remote call are logged and become a plain
                                    // rejection rather than being rethrown. LOGIN therefore
                                    // reports an ordinary authentication failure and counts it.
                                    error = "Unable to reach the hybrid server as the hybridtool service seems to be down: " + Ex.Message;
                                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, error);
                                    bLoginSuccessful = false;
                                }
                            }
                            else
                            {
                                error = "Something wrong with the configuration. The account is hybrid but unable to get the hybrid details.";
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, error);
                                bLoginSuccessful = false;
                            }
                        }
                        else
                        {
                            // Key files for individuals are read from the "individualfolder"
                            // setting; corporate admins not yet migrated switch to
                            // "corporateadminfolder" below.
                            string strFileFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
                            List<string> colListOfEmails = new List<string>();
                            if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                            {
                                // Migrated admins are checked against only their own admin key
                                // row. Admins not yet migrated try each domain key instead.
                                if (!fnCheckIfAdminHasBeenMigratedToNewFormat(nUserMasterID, connection))
                                {
                                    //get the list of emails for the user
                                    strQuery = "SELECT keysdata.email FROM domains, r_domain_keys, keysdata WHERE domains.user_master_id=@user_master_id AND domains.domain_id=r_domain_keys.domain_id and r_domain_keys.keys_id=keysdata.keys_id and keysdata.admin_needs_key=false";
                                    //If this is the older format, we need to get the admin key from the corporate folder
                                    strFileFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                                }
                                else
                                {
                                    // The @user_master_id parameter added below is present but not
                                    // referenced by this query.
                                    string adminFile = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";
                                    strQuery = "SELECT keysdata.email FROM keysdata where email='" + MySqlHelper.EscapeString(adminFile) + "'";
                                }
                            }
                            else
                            {
                                //get the list of email addresses for the user
                                strQuery = "SELECT email FROM keysdata, r_retail_users_keys WHERE r_retail_users_keys.keys_id=keysdata.keys_id AND r_retail_users_keys.user_master_id=@user_master_id";
                            }

                            command = new MySqlCommand(strQuery, connection);
                            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                            _reader = command.ExecuteReader();
                            while (_reader.Read())
                            {
                                colListOfEmails.Add(_reader["email"].ToString());
                            }
                            // The reader is closed before the loop, since a MySQL connection
                            // allows one open reader at a time and the loop hands this connection
                            // to fnTryOpeningKeyWithPassword.
                            if (_reader != null)
                            {
                                _reader.Close();
                                _reader = null;
                            }

                            // Tries each e-mail's key file in the chosen folder with the typed
                            // password and stops at the first that opens. An account with no
                            // listed e-mails therefore fails.
                            for (int nIndex = 0; nIndex < colListOfEmails.Count && !bLoginSuccessful; nIndex++)
                            {
                                string strEmail = colListOfEmails[nIndex];
                                bLoginSuccessful = fnTryOpeningKeyWithPassword(strEmail, strPlainPassword, strFileFolder, connection);
                            }
                        }
                    }
                    else if (!bIgnorePassword)
                    {
                        // Used for any user type not sent to the key check above, including type 3
                        // users that do have a stored hash.
                        string strEnteredHashedPassword = SimpleHash.ComputeHash(strPlainPassword, "SHA512", false);


                        // The match is made by a second query on login ID and hash, with the
                        // entered hash trimmed, rather than against the value read earlier.
                        strQuery = "SELECT * FROM user_master WHERE deleted = false and loginid=@loginid AND pass=@pass";
                        command = new MySqlCommand(strQuery, connection);
                        command.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID.Trim();
                        command.Parameters.Add("@pass", MySqlDbType.VarChar).Value = strEnteredHashedPassword.Trim();
                        _reader = command.ExecuteReader();
                        if (_reader.HasRows)
                        {
                            bLoginSuccessful = true;
                        }
                        else
                        {
                            bLoginSuccessful = false;
                        }
                        if (_reader != null)
                        {
                            _reader.Close();
                            _reader = null;
                        }
                    }
                }

                if (bLoginSuccessful)
                {
                    // A 40-character random string from fnRandomString. It is returned whether or
                    // not it is stored.
                    strToken = KHelperFunctions.KHelper.fnRandomString(40, true);
                    // Only with this flag is the token written to token_transactions, with the
                    // server's UTC time as tokentime, and the request's ip saved on the user.
                    // Without it the caller still gets a token, but no row is written for it here.
                    if (bRevokeOldTokenID)
                    {
                        strQuery = "INSERT INTO token_transactions (token,tokentime,user_master_id,user_type) VALUES ('" + MySqlHelper.EscapeString(strToken) + "', UTC_TIMESTAMP," + MySqlHelper.EscapeString(nUserMasterID.ToString()) + "," + MySqlHelper.EscapeString(nUserType.ToString()) + ")";
                        command = new MySqlCommand(strQuery, connection);
                        command.ExecuteNonQuery();

                        // Skipped when no request context supplied an address.
                        if (!String.IsNullOrEmpty(ip))
                        {
                            strQuery = "UPDATE user_master set ip=@ip,modified=@modified WHERE user_master_id=@user_master_id";
                            command = new MySqlCommand(strQuery, connection);
                            command.Parameters.Add("@ip", MySqlDbType.VarChar).Value = ip;
                            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                            command.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                            command.ExecuteNonQuery();
                        }
                    }

                    // Post-login upkeep runs on the same open connection with the plain password.
                    // For a non-hybrid corporate admin it may flag a key backup and migrates the
                    // admin if its admin key row is missing. The key file step below runs for
                    // hybrid admins too.
                    if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                    {
                        string strAdminEmail = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";
                        if (!bHybridUser)
                        {
                            // A true result here is the only thing that sets
                            // bUserNeedsToBackupIdentities, for any user type.
                            if (fnCheckKeysForRecuperation(nUserMasterID, strPlainPassword, connection))
                            {
                                bUserNeedsToBackupIdentities = true;
                            }

                            bool bMigratedToNewFormat = fnCheckIfAdminHasBeenMigratedToNewFormat(nUserMasterID, connection);
                            if (_reader != null)
                            {
                                _reader.Close();
                                _reader = null;
                            }

                            // Migration runs before fnGenerateAdminKeyInCorporateFolderIfRequired,
                            // which looks up the decryption file name for the same admin address.
                            if (!bMigratedToNewFormat)
                            {
                                fnMigrateAdminToNewAccountFormat(nUserMasterID, strAdminEmail, strPlainPassword, connection);
                            }
                        }
                        fnGenerateAdminKeyInCorporateFolderIfRequired(nUserMasterID, strAdminEmail, strPlainPassword, connection);
                    }

                    // Individual users get these two key upkeep calls; their return values are not
                    // kept, and bUserNeedsToBackupIdentities stays false for them.
                    if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                    {
                        fnGenerateAdminKeysIfThereIsARequest(nUserMasterID, strPlainPassword, connection);
                        fnCheckKeysForRecuperationForIndividualUser(nUserMasterID, strPlainPassword, connection);
                    }
                    if (_reader != null)
                    {
                        _reader.Close();
                        _reader = null;
                    }

                    // The notification addon flag is worked out only after a successful login; on
                    // rejection it stays false.
                    bAddonNotificationEnabled = fnCheckIfNotificationAddonPresent(nUserMasterID, nUserType, connection);
                    // Each successful login stamps last_login_details with UTC now, whatever the
                    // revoke flag.
                    strQuery = "UPDATE user_master SET last_login_details=@last_login_details WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(strQuery, connection);
                    command.Parameters.AddWithValue("@last_login_details", DateTime.UtcNow);
                    command.Parameters.AddWithValue("@user_master_id", nUserMasterID);
                    command.ExecuteNonQuery();
                }
                else
                {
                    if (_reader != null)
                    {
                        _reader.Close();
                        _reader = null;
                    }
                }
            }
            catch (Exception Ex)
            {
                // Rethrown unchanged so LOGIN's catch turns it into an error envelope; the finally
                // still closes the reader and connection first.
                throw;
            }
            finally
            {
                if (_reader != null)
                {
                    _reader.Close();
                    _reader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            // Reached only when nothing threw. The token is non-empty exactly when the user was
            // found and passed the chosen check, or when bIgnorePassword allowed it.
            return strToken;
        }

        /// <summary>
        /// Creates the corporate admin's key file when it is missing. The admin counts as hybrid
        /// only when both fnIsHybridUser and fnIsHybridImplementationForUserMasterID succeed; the
        /// second is not called when the first fails. A missing file leads to
        /// fnGenerateGXKForAdminSecurityKeys with its last argument true. The caller's connection
        /// is used and left open, and errors are rethrown.
        /// </summary>
        private static void fnGenerateAdminKeyInCorporateFolderIfRequired(long nUserMasterIDForCorporateAdmin, string strAdminEmail, string strPlainPassword, MySqlConnection connection)
        {
            MySqlDataReader _reader = null;
            try
            {
                bool bHybridUser = false;
                string URL = fnGetConfigurationValueFor("manager_url", "https://manager.example");
                string strCorporateAdminFolder = "";
                string strConnectionID = "";
                string strSessionKeyForHybridServer = "";
                long nEnterpriseUserMasterID = -1;
                // URL keeps the configured manager_url value unless the second call runs and
                // overwrites it through its out argument.
                if (fnIsHybridUser(nUserMasterIDForCorporateAdmin, connection, out nEnterpriseUserMasterID) && fnIsHybridImplementationForUserMasterID(nUserMasterIDForCorporateAdmin, out URL, out strSessionKeyForHybridServer, out strCorporateAdminFolder, out strConnectionID))
                {
                    bHybridUser = true;
                }
                // The name comes from the admin's keys data. The local check turns a ".txt" name
                // into the ".gxk" file it looks for.
                string strAdminDecryptionFileName = fnGetDecryptionFileName(strAdminEmail, connection);

                bool bPresentInCorporateFolder = false;
                // Hybrid admins have presence checked through the remote service with the session
                // key; others are checked in the local corporate admin folder.
                if(bHybridUser)
                {
                    bPresentInCorporateFolder = WebServiceCaller.IsFilePresentInCorporateFolder(strAdminDecryptionFileName, out strConnectionID, strSessionKeyForHybridServer);
                }
                else
                {
                    bPresentInCorporateFolder = IsFilePresentInCorporateFolder(strAdminDecryptionFileName);
                }
                if (!bPresentInCorporateFolder)
                {
                    fnGenerateGXKForAdminSecurityKeys(nUserMasterIDForCorporateAdmin, strAdminEmail, strPlainPassword, connection, true);
                }
            }
            catch (Exception Ex)
            {
                throw;
            }
            finally
            {
                if (_reader != null)
                {
                    _reader.Close();
                    _reader = null;
                }
            }
        }

        /// <summary>
        /// Local check for a key file in the "corporateadminfolder" directory. A null or empty name
        /// yields false, and any error while building the path is logged with the name and also
        /// yields false.
        /// </summary>
        private static bool IsFilePresentInCorporateFolder(string strDecryptionFileName)
        {
            bool bPresentInCorporateFolder = false;
            try
            {
                string strCorporateAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                if (!string.IsNullOrEmpty(strDecryptionFileName))
                {
                    // Lowercased before the extension swap, so "Admin.TXT" becomes "admin.gxk".
                    // Every ".txt" is replaced, so "a.txt.txt" becomes "a.gxk.gxk", and a name
                    // without ".txt" only gets lowercased.
                    strDecryptionFileName = strDecryptionFileName.ToLower().Replace(".txt", ".gxk");
                    string strCorporateAdminDecryptionFilePath = Path.Combine(strCorporateAdminFolder, strDecryptionFileName);
                    // File.Exists returns false both for a missing file and for a path it cannot
                    // check, rather than throwing.
                    bPresentInCorporateFolder = File.Exists(strCorporateAdminDecryptionFilePath);
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Decryption filename: " + strDecryptionFileName);
            }
            return bPresentInCorporateFolder;
        }

        /// <summary>
        /// An admin is in the new format exactly when keysdata has a row whose e-mail is the
        /// user_master_id followed by the fixed admin suffix; user 42 is looked up as "42" plus
        /// that suffix. The caller's connection is used and stays open.
        /// </summary>
        private static bool fnCheckIfAdminHasBeenMigratedToNewFormat(long nUserMasterID, MySqlConnection connection)
        {
            bool bMigratedToNewFormat = false;
            MySqlDataReader _reader = null;
            MySqlCommand command = null;
            try
            {
                string adminFile = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";
                string strQuery = "SELECT * FROM keysdata where email=@email";
                command = new MySqlCommand(strQuery, connection);
                command.Parameters.Add("@email", MySqlDbType.VarChar).Value = adminFile;
                _reader = command.ExecuteReader();
                // Only the presence of a row counts; its content is not read.
                if (_reader.HasRows)
                {
                    bMigratedToNewFormat = true;
                }
                else
                {
                    bMigratedToNewFormat = false;
                }
            }
            catch (Exception Ex)
            {
                // Query errors are rethrown to fnLogin, which rethrows them in turn to LOGIN.
                throw;
            }
            finally
            {
                if (_reader != null)
                {
                    _reader.Close();
                    _reader = null;
                }
            }
            return bMigratedToNewFormat;
        }
    }
}
