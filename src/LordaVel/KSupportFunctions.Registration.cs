/*
 * Handles registration and login lookups against a MySQL database through static helpers that
 * share no state and pass a MySqlConnection between them. fnGetLoginIDFromToken turns a session
 * token into a login ID using a sliding 15-minute window. register_me parses an XML request and
 * checks whether the email already owns a key or falls under a registered domain. If neither, it
 * creates a user row, a key row, a generated key pair and a link row in one transaction, and
 * commits only after the account mail is sent; an existing email gets its invite or account link
 * re-sent instead. get_questions_list returns in-use security questions as encrypted XML,
 * fnUpgradeEmailIdentityToPremium adds a one-year license inside the caller's transaction, and
 * fnGetServicePoints walks from a login to its corporate owner's onsite URLs.
 */
#region using directives
using System;



using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using System.Xml;

using MySql.Data.MySqlClient;

#endregion using directives

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        #region Static members

        /// <summary>
        /// Returns the loginid of the user that owns strToken, but only while the token's tokentime
        /// is less than 900 seconds (15 minutes) behind the database clock. Each successful lookup
        /// resets tokentime to now, so the session slides forward. An unknown or expired token
        /// returns "" and its row is deleted, so the same token fails on every later call. The
        /// connection must already be open. Example: tokentime 14:50:00 and now 14:64:59 is not a
        /// time, so take now 15:04:59, which gives 899 seconds and is accepted; at 15:05:00 the gap
        /// is 900 and the token is rejected.
        /// </summary>
        public static string fnGetLoginIDFromToken(string strToken, MySqlConnection connection)
        {
            string strReturnResult = "";
            MySqlDataReader dr = null;
            try
            {
                // The expiry test runs in SQL against UTC_TIMESTAMP, so the web server clock plays
                // no part. Because of the left join, a token whose user_master row is missing
                // still matches. Its loginid then reads as DBNull, ToString gives "", and the
                // token is still refreshed.
                string strSQL = "SELECT user_master.loginid FROM token_transactions left join user_master on token_transactions.user_master_id=user_master.user_master_id WHERE token='"
                    + MySqlHelper.EscapeString(strToken) + "' AND TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) < 900 ";

                MySqlCommand cmd = new MySqlCommand(strSQL, connection);
                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    dr.Read();

                    strReturnResult = dr["loginid"].ToString();
                    // The reader is closed before the UPDATE runs, because a MySqlConnection
                    // allows only one open reader at a time.
                    dr.Close();

                    // Refreshes only the rows that carry exactly this token; the same escaped
                    // value is used as in the SELECT.
                    strSQL = "UPDATE token_transactions SET tokentime=UTC_TIMESTAMP WHERE token='" + MySqlHelper.EscapeString(strToken) + "'";
                    cmd = new MySqlCommand(strSQL, connection);
                    cmd.ExecuteNonQuery();

                }
                else
                {
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }

                    // Deletes the token whether it expired or never existed; for a token that
                    // never existed, no rows are affected.
                    strSQL = "DELETE from token_transactions WHERE token='" + MySqlHelper.EscapeString(strToken) + "'";
                    cmd = new MySqlCommand(strSQL, connection);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                // Closes any reader left open when a query throws; the bare throw above passes the
                // exception on unchanged.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            return strReturnResult;
        }

        /// <summary>
        /// Runs every command on the caller's connection and transaction, so the caller decides
        /// whether to commit or roll back the license, renew and date changes. It acts only when
        /// three things hold: the email has a non-deleted keysdata row of key_type 1, that key is
        /// linked to a user in r_retail_users_keys, and fnCheckIfEmailHasValidSubscription reports
        /// no valid subscription. Otherwise it returns without writing anything. When it acts, it
        /// inserts a 365-day individual_license with status 0, turns off renew on the key, moves
        /// the key's validity to 365 days from its existing validfrom, and writes an audit entry.
        /// </summary>
        private static void fnUpgradeEmailIdentityToPremium(string strEmailToUpgrade, MySqlConnection connection, MySqlTransaction transaction)
        {
            MySqlDataReader dr = null;
            MySqlCommand cmd = null;
            try
            {
                string strKeysId = "";
                string strUserMasterId = "";
                int nKeyType = -1;


                // Find the details of the email being sent to
                string strSql = "SELECT keys_id,key_type FROM keysdata WHERE keysdata.email=@email and deleted=false";
                cmd = new MySqlCommand(strSql, connection, transaction);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailToUpgrade;

                dr = cmd.ExecuteReader();
                // Only the first matching row is used; if several non-deleted rows share this
                // email, the database's row order decides which one is read.
                if (dr.Read())
                {
                    strKeysId = dr["keys_id"].ToString();
                    // When no row matched, nKeyType stays -1 and strKeysId stays "", and the check
                    // below skips the whole upgrade.
                    nKeyType = Convert.ToInt32(dr["key_type"].ToString());
                }

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                // Only key_type 1 is upgraded; keys of any other type, and emails with no key, are
                // left unchanged.
                if (strKeysId != "" && nKeyType == 1)//identity
                {
                    // strKeysId comes from the numeric keys_id column read above, so it is
                    // concatenated into the SQL as a bare number.
                    strSql = "SELECT user_master_id FROM r_retail_users_keys WHERE keys_id=" + strKeysId;
                    cmd = new MySqlCommand(strSql, connection, transaction);
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                        strUserMasterId = dr["user_master_id"].ToString();
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }


                    // Now the user does not have a license. Upgrade the user account

                    if (strUserMasterId != "" && !fnCheckIfEmailHasValidSubscription(strEmailToUpgrade, connection))
                    {
                        // The license row takes its start_date, created and modified values from
                        // the database's UTC clock, with days fixed at 365 and status 0.
                        strSql = "INSERT INTO individual_license (user_master_id,keys_id,start_date,days,status,created,modified) VALUES (";
                        strSql += strUserMasterId + ",";
                        strSql += strKeysId + ",";
                        strSql += "UTC_TIMESTAMP,";
                        strSql += "365,";
                        strSql += 0 + ",";
                        strSql += "UTC_TIMESTAMP,";
                        strSql += "UTC_TIMESTAMP";
                        strSql += ")";
                        cmd = new MySqlCommand(strSql, connection, transaction);
                        cmd.ExecuteNonQuery();



                        // These defaults (today and today plus 365 days) are kept only if the
                        // validfrom lookup below finds no row.
                        DateTime dtStart = DateTime.UtcNow;
                        int nDaysFromStart = 365;
                        DateTime dtEnd = dtStart.AddDays(nDaysFromStart);

                        // Mark current key not autorenewable since subscription has been purchased
                        strSql = "UPDATE keysdata SET renew=false WHERE keys_id=" + strKeysId;
                        // Auto-renewal is switched off inside the same transaction, so a rollback
                        // by the caller restores it together with the license row.
                        cmd = new MySqlCommand(strSql, connection, transaction);
                        cmd.ExecuteNonQuery();

                        // Get the validfrom of the current key so that the key holder gets credit for existing key
                        strSql = "SELECT validfrom from keysdata WHERE keys_id=" + strKeysId;
                        cmd = new MySqlCommand(strSql, connection, transaction);
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            // validfrom goes through its string form and back with the current
                            // culture. The new end date is 365 days from the old start, so an
                            // existing key's elapsed days count toward the year. A key valid from
                            // day D ends on day D+365.
                            dtStart = Convert.ToDateTime(dr["validfrom"].ToString());
                            nDaysFromStart = 365;
                            dtEnd = dtStart.AddDays(nDaysFromStart);
                        }
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }

                        // Update the keysdata with new  times for the key id
                        strSql = "UPDATE keysdata SET modified=@modified, validto=@validto , validfrom=@validfrom WHERE keys_id=@keys_id";
                        cmd = new MySqlCommand(strSql, connection, transaction);
                        cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysId);
                        cmd.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                        // The key is stretched to whole days: validfrom becomes 00:00:00 on the
                        // start day and validto becomes 23:59:59 on the end day. Both are bound as
                        // formatted strings to DateTime parameters.
                        cmd.Parameters.Add("@validto", MySqlDbType.DateTime).Value = dtEnd.ToString("yyyy-MM-dd 23:59:59");
                        cmd.Parameters.Add("@validfrom", MySqlDbType.DateTime).Value = dtStart.ToString("yyyy-MM-dd 00:00:00");
                        cmd.ExecuteNonQuery();

                        // The audit call gets neither the connection nor the transaction, so
                        // whether the entry remains after the caller rolls back depends on
                        // fnWriteToAuditTrial.
                        fnWriteToAuditTrial(Convert.ToInt64(strUserMasterId), "Upgraded the account to Premium", "", "", "Quatefen Portal", "", "", "", "", "", "", false);
                    }
                }


            }
            catch (System.Exception)
            {
                // Rethrows so the caller that owns the transaction sees the failure and can roll
                // back.
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
        }

        /// <summary>
        /// Opens its own connection from the quatefendb connection string and closes it in finally.
        /// It reads an optional language from the request and counts the in-use questions for that
        /// language, falling back to en-GB when there are none. It then returns the rows wrapped in
        /// &lt;questions&gt;, encrypted, inside a success envelope. Example: language fr-FR with
        /// zero in-use rows returns the en-GB list. If even en-GB has no rows, the encrypted
        /// payload is just an empty &lt;questions&gt;&lt;/questions&gt;.
        /// </summary>
        internal static string get_questions_list(string strXMLParameters)
        {
            string strReturnResult = "";
            MySqlDataReader dr = null;
            MySqlCommand cmd = null;

            MySqlConnection connection = null;

            string strSql = "";

            try
            {
                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed input, and the exception reaches the caller through
                // the rethrow below.
                doc.LoadXml(strXMLParameters);

                string strLanguage = "en-GB";

                // A missing language node keeps en-GB. A present but empty node sends "" to the
                // count, which finds nothing and so falls back to en-GB.
                if (doc.SelectSingleNode("/jalnofen/parameters/language") != null)
                {
                    strLanguage = doc.SelectSingleNode("/jalnofen/parameters/language").InnerText;
                }

                string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnection);

                connection.Open();

                int nCount = 0;
                strSql = "SELECT count(*) as c FROM security_questions WHERE language = @language AND inuse=1";
                cmd = new MySqlCommand(strSql, connection);
                cmd.Parameters.Add("@language", MySqlDbType.String).Value = strLanguage;

                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    // count(*) always returns exactly one row, so nCount is set whenever the query
                    // succeeds.
                    nCount = Convert.ToInt32(dr["c"].ToString());
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                if (nCount == 0)
                {
                    strLanguage = "en-GB";
                }

                // The same language and inuse filter as the count is applied, so the fallback
                // choice matches what is listed here.
                strSql = "SELECT security_questions_id,question FROM security_questions WHERE language = @language AND inuse=1";
                cmd = new MySqlCommand(strSql, connection);
                cmd.Parameters.Add("@language", MySqlDbType.String).Value = strLanguage;

                dr = cmd.ExecuteReader();
                string strReturnXML = "";
                if (dr.HasRows)
                {
                    // fnExtractRowsXMLFromReader is given the open reader; it is closed here
                    // afterwards, before anything else runs on the connection.
                    strReturnXML = fnExtractRowsXMLFromReader(dr);
                }

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                strReturnXML = "<questions>" + strReturnXML + "</questions>";
                // Only the questions XML is encrypted, with KSecure.SymmIOS under IOSEXCHANGE; the
                // outer envelope from fnGenerateReturnXML stays plain.
                strReturnXML = KSecure.SymmIOS.Encrypt(strReturnXML, KSecure.Constants.IOSEXCHANGE);

                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", strReturnXML);
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                // The connection is closed on both the success path and the error path.
                if (connection != null)
                {
                    connection.Close();
                }
            }


            return strReturnResult;

        }


        /// <summary>
        /// Registers an identity email and returns an envelope whose last field is a code. "0"
        /// means a new account was created and mailed, "1" the mail failed, and "2" a creation step
        /// failed. "3" means the email's domain is registered. "4" and "5" mean a re-send to an
        /// existing email succeeded or failed, "6" means the existing account cannot be re-sent,
        /// and "7" means the email is invalid. The transaction is committed only after a successful
        /// mail in the new-account path or the account-link re-send path; a failed mail in the
        /// new-account path rolls it back.
        /// </summary>
        internal static string register_me(string strXMLParameters, string ip)
        {
            string strReturnResult = "";
            MySqlConnection connection = null;
            MySqlTransaction transaction = null;
            MySqlCommand cmd = null;
            MySqlDataReader dr = null;

            string strSql = "";

            try
            {
                XmlDocument doc = new XmlDocument();
                // identity_email is required. If the node is missing, SelectSingleNode returns
                // null and reading InnerText throws a NullReferenceException, which propagates to
                // the caller.
                doc.LoadXml(strXMLParameters);

                string strIdentityEmail = doc.SelectSingleNode("/jalnofen/parameters/identity_email").InnerText;

                string strLanguage = "en-GB";
                if (doc.SelectSingleNode("/jalnofen/parameters/language") != null)
                {
                    strLanguage = doc.SelectSingleNode("/jalnofen/parameters/language").InnerText;
                }


                // A non-empty ip element in the request replaces the ip argument. ip is used only
                // for the event tracking record.
                if (doc.SelectSingleNode("/jalnofen/parameters/ip") != null)
                {
                    string strIP = doc.SelectSingleNode("/jalnofen/parameters/ip").InnerText;
                    if (!string.IsNullOrEmpty(strIP))
                        ip = strIP;
                }

                // The resource manager is built from the assembly name, the language with hyphens
                // turned into underscores (en-GB becomes en_GB), and the bin folder under the
                // current request path, so this method needs a live HttpContext.
                ResourceMgr.KResourceMgr resMgr = new ResourceMgr.KResourceMgr(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name,
                                                    strLanguage.Replace("-", "_"), System.Web.HttpContext.Current.Server.MapPath(".") + "\\bin");

                string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnection);

                connection.Open();

                transaction = connection.BeginTransaction();


                // An address that fails ValidateEmail skips every database lookup and returns code
                // 7.
                if (KHelperFunctions.KValidation.ValidateEmail(strIdentityEmail))
                {

                    // Check if this email id already has a Quatefen account
                    bool bEmailExists = false;
                    long nExistingKeysId = -1;
                    string strCreatedDate = "";
                    string strRegistrationPassword = "";


                    strSql = "SELECT * FROM keysdata WHERE email=@email and deleted=false";
                    cmd = new MySqlCommand(strSql, connection);
                    cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strIdentityEmail;

                    dr = cmd.ExecuteReader();
                    // Only the first non-deleted key row for the email is read. Its creation date
                    // is formatted as dd-MMM-yyyy so that messages 4 and 5 can show it as %2.
                    if (dr.Read())
                    {
                        nExistingKeysId = Convert.ToInt64(dr["keys_id"].ToString());
                        string strKeyMode = dr["status"].ToString();
                        DateTime dtCreated = Convert.ToDateTime(dr["created"].ToString());
                        strCreatedDate = dtCreated.ToString("dd-MMM-yyyy");

                        if (dr["temporary_data"] != null)
                        {
                            // Kept as stored (encrypted with Constants.OTHER): the account link carries
                            // it in that form, as the first registration mail does.
                            strRegistrationPassword = dr["temporary_data"].ToString();
                        }


                        bEmailExists = true;


                    }
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }



                    // Check if this email id comes under a corporate domain
                    bool bDomainKeyFound = false;
                    string strDomain = "";
                    // The domain is looked up only for emails that have no key yet, so an existing
                    // account is handled as a re-registration even when its domain is registered.
                    if (!bEmailExists)
                    {
                        strDomain = fnExtractDomainFromEmail(strIdentityEmail);
                        // The domain must match exactly and its row must not be deleted; any match
                        // gives code 3.
                        strSql = "SELECT * FROM domains WHERE domain='" + MySqlHelper.EscapeString(strDomain) + "' AND deleted = false";
                        cmd = new MySqlCommand(strSql, connection);
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            bDomainKeyFound = true;
                        }
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }



                    // In the new-account path, each failed step, whether user insert, key insert,
                    // key generation, key update or link insert, gives code 2 with
                    // REGISTER_ME_ERROR_2.
                    if (!bEmailExists && !bDomainKeyFound)
                    {
                        //////////////////////////////////////////////
                        // Generate the keys and associate it with user user master record

                        // Generate the password for this user
                        string strPassword = KHelperFunctions.KHelper.fnRandomString(20, false);
                        // The plain 20-character password goes to fnUserMaster_Insert and
                        // fnGenerateKeys. strTempPassword is later replaced by its encrypted form
                        // for storage and for the mail link.
                        string strTempPassword = strPassword;
                        string strUserMasterID = "";


                        // The transaction is passed by ref, so fnUserMaster_Insert may reassign
                        // it, and every later command uses whatever instance it leaves. The new
                        // user's id comes back in strUserMasterID.
                        if (fnUserMaster_Insert(out strUserMasterID, connection, ref transaction,
                            strIdentityEmail, strTempPassword, "", "", true, null,
                            null, null, null, null, null, null, null, null, strIdentityEmail, null, 4, null,
                            1, null, false, ""))
                        {
                            DateTime dtIssue = DateTime.UtcNow;
                            string strValidFrom = dtIssue.ToString("yyyy-MM-dd 00:00:00"); // always on the issue date

                            // AddYears keeps the calendar day; an issue on 29 February gives 28
                            // February the next year.
                            DateTime dtExpiry = dtIssue.AddYears(1);
                            string strValidTo = dtExpiry.ToString("yyyy-MM-dd 23:59:59"); // always one year from the issue date

                            // NOTE ::  Temporary data field is encrypted since info will be sent to user email
                            strSql = "INSERT INTO keysdata (key_type,email,status,mode,validfrom,validto,renew,notes,lid,created,modified,deleted,invites_sent,invite_acceptance_phase,invited_by_keys_id) VALUES (";
                            // The key row is written first with key_type 1, status Active, mode
                            // Live, renew false and invited_by_keys_id -1. The email is stored in
                            // lower case, while lid keeps it as typed. The trailing SELECT
                            // LAST_INSERT_ID() returns the new keys_id as the reader's first row.
                            strSql += 1 + ",'"
                                + MySqlHelper.EscapeString(strIdentityEmail.ToLower()) + "','"
                                + MySqlHelper.EscapeString("Active") + "','"
                                + MySqlHelper.EscapeString("Live") + "','"
                                + MySqlHelper.EscapeString(strValidFrom) + "','"
                                + MySqlHelper.EscapeString(strValidTo) + "',false,'','"
                                + MySqlHelper.EscapeString(strIdentityEmail) + "',UTC_TIMESTAMP,UTC_TIMESTAMP,false,0,false,-1);SELECT LAST_INSERT_ID()";
                            cmd = new MySqlCommand(strSql, connection, transaction);
                            dr = cmd.ExecuteReader();
                            if (dr.Read())
                            {
                                // The reader is closed right after reading the id, because the
                                // following commands need the connection free of open readers.
                                string strKeysID = dr[0].ToString();

                                if (dr != null)
                                {
                                    dr.Close();
                                    dr = null;
                                }

                                string strPublicKey = "";
                                string strPrivateKey = "";
                                string strKeydate = "";

                                bool bGenerated = true;

                                // The key pair and key date come from the email and the plain
                                // password; if generation fails, the result is code 2.
                                bGenerated = fnGenerateKeys(out strPublicKey, out strPrivateKey, out strKeydate, strIdentityEmail, strPassword, false, "", "", null, false);


                                if (bGenerated)
                                {

                                    strSql = "UPDATE keysdata SET keydate='" + MySqlHelper.EscapeString(strKeydate);
                                    strSql += "', encryptionkey='" + MySqlHelper.EscapeString(strPublicKey);
                                    strSql += "', decryptionkey='" + MySqlHelper.EscapeString(strPrivateKey);
                                    strSql += "', key_type='" + MySqlHelper.EscapeString(1.ToString());
                                    // From here on strTempPassword holds the OTHER-encrypted
                                    // password. It is stored in temporary_data and carried by the
                                    // mail link, and the re-send path below reads temporary_data
                                    // back to rebuild the same kind of link.
                                    strTempPassword = KSecure.SymmIOS.Encrypt(strTempPassword, KSecure.Constants.OTHER);
                                    strSql += "', temporary_data='" + MySqlHelper.EscapeString(strTempPassword);
                                    strSql += "', status='" + MySqlHelper.EscapeString("Active") + "',modified=UTC_TIMESTAMP";
                                    strSql += " WHERE keys_id=" + MySqlHelper.EscapeString(strKeysID);
                                    cmd = new MySqlCommand(strSql, connection, transaction);
                                    // Exactly one row must be updated; any other count is treated
                                    // as a creation failure.
                                    if (cmd.ExecuteNonQuery() == 1)
                                    {
                                        // Associate the key and user

                                        strSql = "INSERT INTO r_retail_users_keys (keys_id,user_master_id) VALUES (" + strKeysID + "," + strUserMasterID + ")";
                                        cmd = new MySqlCommand(strSql, connection, transaction);
                                        if (cmd.ExecuteNonQuery() == 1)
                                        {

                                            // Called with the connection but not the transaction,
                                            // once the key and its link rows exist.
                                            fnSetNeedToBackupKeys(Convert.ToInt64(strUserMasterID), true, connection);

                                            // Accepted identity tracking
                                            KHelperFunctions.EventTracking tracker = new KHelperFunctions.EventTracking(
                                                "ACCEPTED IDENTITY",
                                                DateTime.UtcNow,
                                                strIdentityEmail,
                                                ip);
                                            // The acceptance event is recorded with the email and
                                            // the ip chosen above, before the mail is attempted.
                                            tracker.fnInsertEventTrackingRecordToDB(null);


                                            // NOTE ::  The email password is inside the URL and is encrypted
                                            string strMailQS = KHelperFunctions.KHelper.fnConvertToBase64(strIdentityEmail) + "|" + KHelperFunctions.KHelper.fnConvertToBase64(strTempPassword);
                                            // The link payload is built in layers: base64(email) +
                                            // "|" + base64(encrypted password), then encrypted
                                            // with KSecure.Symm under PASS, then base64 again,
                                            // then URL-encoded because base64 text can contain +,
                                            // / and =.
                                            string strEncryptedMailQS = KSecure.Symm.Encrypt(strMailQS, KSecure.Constants.PASS);
                                            strEncryptedMailQS = KHelperFunctions.KHelper.fnConvertToBase64(strEncryptedMailQS);
                                            string strURLSafeMailQS = strEncryptedMailQS;
                                            strURLSafeMailQS = HttpUtility.UrlEncode(strURLSafeMailQS);

                                            // Whether the account exists depends on this send. If
                                            // it returns true, the inserts are committed; if
                                            // false, they are rolled back and code 1 is returned.
                                            if (KHelperFunctions.KMailManager.sendMail_NewQuatefenAccountWithIdentityCreation("", strIdentityEmail, strIdentityEmail, strURLSafeMailQS,
                                                fnGetHybridURL(strIdentityEmail, connection)
                                                ))
                                            {
                                                // It is a successful registration
                                                if (transaction != null)
                                                {
                                                    transaction.Commit();
                                                    transaction = null;
                                                }

                                                // Code "0" with message "ok" marks a completed
                                                // registration.
                                                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "0");

                                            }
                                            else
                                            {
                                                if (transaction != null)
                                                {
                                                    transaction.Rollback();
                                                    transaction = null;
                                                }

                                                string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_1");
                                                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "1");//Error sending mail
                                            }
                                        }
                                        else
                                        {
                                            string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_2");
                                            strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "2");//Error creating user
                                        }
                                    }
                                    else
                                    {
                                        string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_2");
                                        strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "2");//Error creating user
                                    }
                                }
                                else
                                {
                                    string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_2");
                                    strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "2");//Error creating user
                                }
                            }
                            else
                            {
                                string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_2");
                                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "2");//Error creating user
                            }
                        }
                        else
                        {
                            string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_2");
                            strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "2");//Error creating user
                        }
                    }
                    else if (bDomainKeyFound)
                    {
                        string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_3");
                        // In the domain message, %1 is replaced with the domain and %2 with the
                        // email.
                        strTemp = strTemp.Replace("%1", strDomain).Replace("%2", strIdentityEmail);
                        strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "3");//Domain key found
                    }
                    else
                    {

                        // Check if the email has been already sent an invite
                        // then no need to insert
                        strSql = "SELECT * FROM temporary_hold WHERE keys_id=@keys_id";
                        // For an existing email: a temporary_hold row for its key means an
                        // invitation is still pending, so the invitation is re-sent instead of a
                        // new link being built.
                        cmd = new MySqlCommand(strSql, connection);
                        cmd.Parameters.Add("keys_id", MySqlDbType.Int64).Value = nExistingKeysId;

                        dr = cmd.ExecuteReader();
                        if (dr.HasRows)
                        {
                            if (dr != null)
                            {
                                dr.Close();
                                dr = null;
                            }

                            string strTemp = fnResendInvitation(strIdentityEmail, connection, false, "", true, false);
                            // Success is detected by a case-insensitive substring match for
                            // <result>true</result> in the XML that fnResendInvitation returns.
                            if (strTemp.ToLower().Contains("<result>true</result>"))
                            {
                                strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_4");
                                strTemp = strTemp.Replace("%1", strIdentityEmail).Replace("%2", strCreatedDate);
                                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "4");//Resend success
                            }
                            else
                            {
                                strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_5");
                                strTemp = strTemp.Replace("%1", strIdentityEmail).Replace("%2", strCreatedDate);
                                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "5");//Resend failed
                            }
                        }
                        else
                        {
                            if (dr != null)
                            {
                                dr.Close();
                                dr = null;
                            }

                            // Now the user has been invited one time. Check if the user has accepted his account
                            // if the user has used the quatefen portal, then he is still in the change password state
                            // The user did not change password. We will resend the link

                            // First get the user master id
                            strSql = "SELECT changepassword FROM user_master, r_retail_users_keys WHERE user_master.user_master_id=r_retail_users_keys.user_master_id AND r_retail_users_keys.keys_id=@keys_id";
                            // Reads the changepassword flag of the user linked to the existing
                            // key; if no linked user is found, the result is code 6.
                            cmd = new MySqlCommand(strSql, connection);
                            cmd.Parameters.Add("keys_id", MySqlDbType.Int64).Value = nExistingKeysId;
                            dr = cmd.ExecuteReader();
                            if (dr.Read())
                            {
                                bool bChangePassword = Convert.ToBoolean(dr["changepassword"].ToString());

                                if (dr != null)
                                {
                                    dr.Close();
                                    dr = null;
                                }
                                // The account link is re-sent only while the user still has to
                                // change the password and a stored temporary_data value exists;
                                // otherwise the result is code 6.
                                if (bChangePassword && !string.IsNullOrEmpty(strRegistrationPassword))
                                {
                                    // NOTE ::  The email password is inside the URL and is encrypted
                                    string strMailQS = KHelperFunctions.KHelper.fnConvertToBase64(strIdentityEmail) + "|" +
                                                KHelperFunctions.KHelper.fnConvertToBase64(strRegistrationPassword);
                                    // Uses the same layered link format as the new-account mail,
                                    // built from the stored password, which is already encrypted.
                                    string strEncryptedMailQS = KSecure.Symm.Encrypt(strMailQS, KSecure.Constants.PASS);
                                    strEncryptedMailQS = KHelperFunctions.KHelper.fnConvertToBase64(strEncryptedMailQS);
                                    string strURLSafeMailQS = strEncryptedMailQS;
                                    strURLSafeMailQS = HttpUtility.UrlEncode(strURLSafeMailQS);

                                    if (transaction == null)
                                        transaction = connection.BeginTransaction();

                                    // The send result alone decides the outcome: success commits
                                    // and gives code 4, failure gives code 5.
                                    if (KHelperFunctions.KMailManager.sendMail_NewQuatefenAccountWithIdentityCreation("", strIdentityEmail, strIdentityEmail, strURLSafeMailQS,
                                        fnGetHybridURL(strIdentityEmail, connection)
                                        ))
                                    {
                                        // It is a successful registretion
                                        if (transaction != null)
                                        {
                                            transaction.Commit();
                                            transaction = null;
                                        }

                                        string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_4");
                                        strTemp = strTemp.Replace("%1", strIdentityEmail).Replace("%2", strCreatedDate);
                                        strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "4");//Resend success
                                    }
                                    else
                                    {
                                        string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_5");
                                        strTemp = strTemp.Replace("%1", strIdentityEmail).Replace("%2", strCreatedDate);
                                        strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "5");//Resend failed
                                    }
                                }
                                else
                                {
                                    string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_6");
                                    strTemp = strTemp.Replace("%1", strIdentityEmail);
                                    strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "6");
                                }
                            }
                            else
                            {
                                if (dr != null)
                                {
                                    dr.Close();
                                    dr = null;
                                }

                                string strTemp = resMgr.fnGetResourceString("REGISTER_ME_ERROR_6");
                                strTemp = strTemp.Replace("%1", strIdentityEmail);
                                strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "6");
                            }

                        }
                    }

                }
                else
                {
                    // The literal text is passed to fnGetResourceString as the lookup key; the
                    // result is code 7.
                    string strTemp = resMgr.fnGetResourceString("Email address is not valid.");
                    strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strTemp, "7");
                }



            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                // The connection is closed on every path, including after an exception is
                // rethrown.
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return strReturnResult;
        }

        /// <summary>
        /// Finds the corporate user that owns strLoginID and returns its service_point_url and
        /// gms_point_url. Candidates are tried in order: the key row for the email resolved through
        /// fnGetCorporateUserID; the user_master row for the loginid, which counts only when it is
        /// a hybrid corporate user, otherwise its linked key is resolved; and finally the domains
        /// row for the email's domain. The first step that yields an id other than -1 is used. Both
        /// outputs stay "" when no owner or configuration is found, or when any query throws, since
        /// the empty catch discards exceptions.
        /// </summary>
        internal static void fnGetServicePoints(string strLoginID, out string strServicePoint, out string strGMSServicePoint,
            MySqlConnection connection)
        {
            string strSql = "";
            MySqlCommand cmd = null;
            MySqlDataReader dr = null;

            // Both outputs are set before the try, so they are assigned even when the empty catch
            // swallows an error.
            strServicePoint = "";
            strGMSServicePoint = "";

            try
            {
                long nUserMasterID = -1;

                long nKeyID = -1;
                // Derive the corporate domain id 
                strSql = "SELECT keys_id,key_type FROM keysdata WHERE email=@email and deleted=false";
                cmd = new MySqlCommand(strSql, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strLoginID;

                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    nKeyID = Convert.ToInt64(dr["keys_id"].ToString());
                    Convert.ToInt32(dr["key_type"].ToString());
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                if (nKeyID != -1)
                    nUserMasterID = fnGetCorporateUserID(nKeyID.ToString(), connection);

                if (nUserMasterID == -1)//if master user not found by keys_id then probably the loginid is user_master_id.
                {
                    strSql = "SELECT user_master_id, ishybrid, user_type from user_master WHERE loginid=@loginid and deleted=false";
                    cmd = new MySqlCommand(strSql, connection);
                    cmd.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID;

                    dr = cmd.ExecuteReader();
                    long lUserId = -1;
                    bool bIsHybrid = false;
                    int nUserType = -1;
                    if (dr.Read())
                    {
                        lUserId = Convert.ToInt64(dr["user_master_id"].ToString());
                        bIsHybrid = Convert.ToBoolean(dr["ishybrid"].ToString());
                        nUserType = Convert.ToInt32(dr["user_type"].ToString());
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    //if not a hybrid user then we should treat it like we couldn't find the user.
                    if (lUserId != -1 && bIsHybrid != false && nUserType == (int)KHelperFunctions.KHelper.KUserType.kCORPORATE_USER_TYPE)
                    {
                        nUserMasterID = lUserId;
                    }
                    else if (lUserId != -1)
                    {
                        strSql = "SELECT keys_id FROM r_retail_users_keys WHERE user_master_id=@user_master_id";
                        cmd = new MySqlCommand(strSql, connection);
                        cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = lUserId;

                        dr = cmd.ExecuteReader();
                        // "-1" marks that no linked key was found, and in that case
                        // fnGetCorporateUserID is not called.
                        string strUserKeysId = "-1";
                        if (dr.Read())
                        {
                            strUserKeysId = dr["keys_id"].ToString();
                        }

                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }

                        if (strUserKeysId != "-1")
                            nUserMasterID = fnGetCorporateUserID(strUserKeysId, connection);
                    }

                }

                // Check for domain key
                if (nUserMasterID == -1 && KHelperFunctions.KValidation.ValidateEmail(strLoginID))
                {
                    string strDomain = fnExtractDomainFromEmail(strLoginID);
                    // An empty extracted domain skips the lookup, so nUserMasterID stays -1 and
                    // both service points stay "".
                    if (string.IsNullOrEmpty(strDomain) == false)
                    {
                        strSql = "SELECT user_master_id FROM domains WHERE domain like '" + MySqlHelper.EscapeString(strDomain) +
                                "' and deleted=false";
                        cmd = new MySqlCommand(strSql, connection);
                        dr = cmd.ExecuteReader();
                        if (dr.Read())
                        {
                            nUserMasterID = Convert.ToInt64(dr["user_master_id"].ToString());
                        }

                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }
                }

                // Now get the service points
                if (nUserMasterID != -1)
                {
                    // Only the first onsite_configuration row for the owner is read; if no row
                    // exists, both outputs stay "".
                    strSql = "SELECT * from onsite_configuration WHERE user_master_id=@user_master_id";
                    cmd = new MySqlCommand(strSql, connection);
                    cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                    dr = cmd.ExecuteReader();
                    if (dr.Read())
                    {
                        strServicePoint = dr["service_point_url"].ToString();
                        strGMSServicePoint = dr["gms_point_url"].ToString();
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                }

            }
            catch (System.Exception) { }
            finally
            {
                // Closes a reader left open when a query threw, since the catch above does not
                // close it.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
        }
        #endregion Static members

    }
}
