/*
 * Creates invited identities in keysdata and answers lookups about them: identity and subscription
 * checks, configurable email lists, sibling counts, custom invite text and login IDs.
 * fnGenerateInvite inserts a key row and generates keys for it. It then updates the row, links
 * corporate keys to their domain and adds a temporary_hold row. Each insert or pre-update snapshot
 * is registered on the caller's Transactions object. Most helpers accept a null connection, open
 * their own from the "quatefendb" connection string and close it in finally. Every method closes
 * its data reader before issuing the next command on the same connection, since MySQL connections
 * allow only one open reader at a time.
 */
using System;
using MySql.Data.MySqlClient;
using ConfigReader;
using System.Data.Common;
using KHelperFunctions;
using System.Collections.Generic;
using QuatefenShareCommon;
using System.Web.SessionState;
using System.Reflection;
using System.Net.Mail;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Returns true only when every step succeeds, or when a non-deleted key already exists for
        /// strEmailAddress. nKeyType 0 builds a corporate key whose status becomes "Acceptance
        /// required" and which is linked to its email domain when that domain is found. Any other
        /// value builds an individual key left "Active". strInviteeKeysID is stored as
        /// invited_by_keys_id. Exceptions are logged and turned into false rather than rethrown, so
        /// the caller must use the return value and its Transactions object to decide whether to
        /// undo work already done on the connection.
        /// </summary>
        public static bool fnGenerateInvite(string strEmailAddress, string strInviteEmail, string strInviteeKeysID, MySqlConnection connection, Transactions transaction, string strTemporaryReference, int nKeyType)
        {
            bool bResult = false;
            MySqlDataReader DataReader = null;
            MySqlCommand cmd = null;
            try
            {
                string strStatement;
                // A match on any non-deleted row short-circuits the whole method; the comparison
                // uses the email as passed, while the insert below stores it lowercased.
                strStatement = "SELECT * FROM keysdata WHERE email=@email AND deleted = false";
                cmd = new MySqlCommand(strStatement, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                DataReader = cmd.ExecuteReader();
                if (DataReader.HasRows) { // Email already exists !!!
                    bResult = true; // Special case we return true so email can be sent
                    if (DataReader != null) { DataReader.Close(); DataReader = null; }
                }
                else
                {
                    // The reader must be closed here because the same connection is reused for the
                    // insert that follows.
                    if (DataReader != null) { DataReader.Close(); DataReader = null; }
                    // Create a put query
                    DateTime Today = DateTime.UtcNow;
                    // The validity window starts at the beginning of the current UTC day and ends
                    // at the last second of the same calendar day one year later, e.g. a call at
                    // 15:20 UTC gives validfrom at 00:00:00 and validto at 23:59:59 one year on.
                    string ValidFrom = Today.ToString("yyyy-MM-dd 00:00:00");
                    string ValidTo = Today.AddYears(1).ToString("yyyy-MM-dd 23:59:59");

                    strStatement = "INSERT INTO keysdata (";
                    strStatement += "key_type,";
                    strStatement += "email,";
                    strStatement += "status,";
                    strStatement += "mode,";
                    strStatement += "validfrom,";
                    strStatement += "validto,";
                    strStatement += "renew,";
                    strStatement += "notes,";
                    strStatement += "lid,";
                    strStatement += "created,";
                    strStatement += "modified,";
                    strStatement += "deleted,";
                    strStatement += "invites_sent,";
                    strStatement += "invite_acceptance_phase,";
                    strStatement += "invited_by_keys_id";

                    strStatement += ") VALUES (";
                    // key_type is first written as 1 for every invite; the later UPDATE sets it to
                    // 0 or 1 from nKeyType.
                    strStatement += "1,";
                    // Values in this INSERT are built into the SQL text and escaped with
                    // MySqlHelper.EscapeString; only invited_by_keys_id is bound as a parameter.
                    strStatement += "'" + MySqlHelper.EscapeString(strEmailAddress.ToLower()) + "',";
                    strStatement += "'" + MySqlHelper.EscapeString("Active") + "',";
                    strStatement += "'" + MySqlHelper.EscapeString("Live") + "',";
                    strStatement += "'" + MySqlHelper.EscapeString(ValidFrom) + "',";
                    strStatement += "'" + MySqlHelper.EscapeString(ValidTo) + "',";
                    strStatement += "false,";
                    strStatement += "'',";
                    strStatement += "'',";
                    strStatement += "UTC_TIMESTAMP,";
                    strStatement += "UTC_TIMESTAMP,";
                    strStatement += "false,";
                    strStatement += "0,";
                    // invite_acceptance_phase is true, so fnIsValidQuatefenIdentity and
                    // fnCheckIfEmailHasValidSubscription will not see this key until the phase is
                    // cleared.
                    strStatement += "true,";
                    strStatement += "@invited_by_keys_id";
                    // The trailing SELECT LAST_INSERT_ID() makes the reader's first row hold the
                    // new keys_id, which is read as column 0 below.
                    strStatement += ");SELECT LAST_INSERT_ID()";

                    cmd = new MySqlCommand(strStatement, connection);
                    cmd.Parameters.Add("@invited_by_keys_id", MySqlDbType.VarChar).Value = strInviteeKeysID;
                    DataReader = cmd.ExecuteReader();

                    if (DataReader.Read())
                    {
                        string strKeysID = DataReader[0].ToString();
                        // Registering the new row right after the insert means a later failure
                        // still leaves it recorded in the transaction.
                        transaction.fnAddTransaction("keysdata", "keys_id", Convert.ToInt64(strKeysID));

                        if (DataReader != null) { DataReader.Close(); DataReader = null; }

                        string strEncryptionKey = "";
                        string strDecryptionKey = "";
                        string strKeyDate = "";
                        bool bKeysResult = true;
                        // The corporate branch passes the user's corporate ID and service account
                        // emails into key generation; the individual branch passes empty values
                        // and null instead.
                        if (nKeyType == 0)
                        {
                            bKeysResult = fnGenerateKeys(out strEncryptionKey, out strDecryptionKey, out strKeyDate, strEmailAddress, "<KEY_GENERATION_SECRET>", true, "", fnGetCorporateUserIDFromEmail(strEmailAddress, connection).ToString(), fnGetServiceAccountEmails(strEmailAddress, connection), false);
                        }
                        else
                        {
                            // Generate keys
                            bKeysResult = fnGenerateKeys(out strEncryptionKey, out strDecryptionKey, out strKeyDate, strEmailAddress, "<KEY_GENERATION_SECRET>", false, "", "", null, false);
                        }

                        // If key generation fails, bResult stays false and the inserted row keeps
                        // its placeholder values, with only its insert recorded in the
                        // transaction.
                        if (bKeysResult) // Create keys and add license
                        {
                            // Retrieve the key record before changing so that it may be rolled back   
                            strStatement = "SELECT * FROM keysdata WHERE keys_id=" + MySqlHelper.EscapeString(strKeysID);
                            cmd = new MySqlCommand(strStatement, connection);
                            DataReader = cmd.ExecuteReader();
                            if (DataReader.Read())
                            {
                                // The current row is read before the UPDATE so fnGetRollBackQuery
                                // can build a statement that restores these values; it is skipped
                                // if the row cannot be read.
                                string strUpdateQuery = Transactions.fnGetRollBackQuery(DataReader, "keysdata", "keys_id", MySqlHelper.EscapeString(strKeysID));
                                transaction.fnAddTransaction(strUpdateQuery);
                            }
                            if (DataReader != null) { DataReader.Close(); DataReader = null; }

                            // Update the key with newly generated keys
                            strStatement = "UPDATE keysdata SET keydate='" + MySqlHelper.EscapeString(strKeyDate);
                            // The generated key date and both keys are written back into the row
                            // created above, together with the final type and status.
                            strStatement += "', encryptionkey='" + MySqlHelper.EscapeString(strEncryptionKey);
                            strStatement += "', decryptionkey='" + MySqlHelper.EscapeString(strDecryptionKey);

                            // Corporate keys wait for acceptance, so their status changes from
                            // "Active" to "Acceptance required"; individual keys keep "Active".
                            if (nKeyType == 0)
                            {
                                strStatement += "', key_type='" + MySqlHelper.EscapeString("0");
                                strStatement += "', status='" + MySqlHelper.EscapeString("Acceptance required") + "',modified=UTC_TIMESTAMP";
                            }
                            else
                            {
                                strStatement += "', key_type='" + MySqlHelper.EscapeString("1");
                                strStatement += "', status='" + MySqlHelper.EscapeString("Active") + "',modified=UTC_TIMESTAMP";
                            } 
                            strStatement += " WHERE keys_id=" + MySqlHelper.EscapeString(strKeysID);
                            cmd = new MySqlCommand(strStatement, connection);
                            // Work continues only when exactly one row was updated; any other
                            // count leaves bResult false.
                            if (cmd.ExecuteNonQuery() == 1)
                            {
                                // If Corporate identity associte it with the corporate domain
                                if (nKeyType == 0)
                                {
                                    string strDomainID = "";
                                    string strUserEmailAddress = fnExtractDomainFromEmail(strEmailAddress);
                                    strStatement = "SELECT * FROM domains WHERE domain=@domain AND deleted = false";
                                    cmd = new MySqlCommand(strStatement, connection);
                                    cmd.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strUserEmailAddress;
                                    DataReader = cmd.ExecuteReader();
                                    if (DataReader.Read())
                                    {
                                        strDomainID = DataReader["domain_id"].ToString();
                                    }
                                    if (DataReader != null) { DataReader.Close(); DataReader = null; }

                                    // When no domain row matches, no link is made and bKeysResult
                                    // stays true, so the temporary hold is still created.
                                    if (strDomainID != "")
                                    {
                                        // New links set allow_personal_configuration to false,
                                        // which places this key in the "nonapplicable" list built
                                        // by fnGetXMLForConfigurationApplicable.
                                        strStatement = "INSERT INTO r_domain_keys (domain_id, keys_id, allow_personal_configuration) VALUES (";
                                        strStatement += MySqlHelper.EscapeString(strDomainID);
                                        strStatement += ",";
                                        strStatement += MySqlHelper.EscapeString(strKeysID);
                                        strStatement += ",false);SELECT LAST_INSERT_ID()";
                                        cmd = new MySqlCommand(strStatement, connection);
                                        DataReader = cmd.ExecuteReader();
                                        // If the link insert yields no ID row, bKeysResult becomes
                                        // false and neither the temporary hold nor the event is
                                        // created.
                                        if (DataReader.Read())
                                        {
                                            string strDomainKeysID = DataReader[0].ToString();
                                            transaction.fnAddTransaction("r_domain_keys", "r_domain_keys_id", Convert.ToInt64(strDomainKeysID));
                                            if (DataReader != null) { DataReader.Close(); DataReader = null; }
                                            bKeysResult = true;
                                        }
                                        else { bKeysResult = false; }
                                    }
                                }

                                // Reached for individual keys, for corporate keys without a
                                // matching domain, and for corporate keys whose domain link
                                // succeeded.
                                if (bKeysResult)
                                {
                                    // Add to temporary hold
                                    strStatement = "INSERT INTO temporary_hold (keys_id, temporary_reference,inviteemail,created) VALUES (";
                                    // temporary_reference ties this hold to the caller's
                                    // reference, and inviteemail records who sent the invite.
                                    strStatement += MySqlHelper.EscapeString(strKeysID);
                                    strStatement += ",'";
                                    strStatement += MySqlHelper.EscapeString(strTemporaryReference);
                                    strStatement += "','";
                                    strStatement += MySqlHelper.EscapeString(strInviteEmail);
                                    strStatement += "',UTC_TIMESTAMP);SELECT LAST_INSERT_ID()";
                                    cmd = new MySqlCommand(strStatement, connection);
                                    DataReader = cmd.ExecuteReader();
                                    if (DataReader.Read())
                                    {
                                        string strTHID = DataReader[0].ToString();
                                        transaction.fnAddTransaction("temporary_hold", "temporary_hold_id", Convert.ToInt64(strTHID)); // makes a put query and add to transactions
                                        if (DataReader != null) { DataReader.Close(); DataReader = null; }
                                        // This is the only place the normal path sets bResult to
                                        // true, so the result depends on the temporary_hold insert
                                        // returning its ID.
                                        bResult = true;
                                    }

                                    if (bResult)
                                    {
                                        // The event is written with a null connection argument,
                                        // separate from the connection used above.
                                        EventTracking e = new EventTracking("NEW IDENTITY", DateTime.UtcNow, strEmailAddress, "");
                                        e.fnInsertEventTrackingRecordToDB(null);
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                // Any exception, including ones raised by the key generation or rollback helpers,
                // is logged and reported as false.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
                bResult = false;
            }
            finally
            {
                // Closes a reader left open if an exception was thrown between ExecuteReader and
                // the inline close.
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
            }
            return bResult;
        }

        /// <summary>
        /// Returns the lowercased, trimmed part after the '@', or an empty string when the address
        /// does not split into exactly two parts at '@'.
        /// </summary>
        public static string fnExtractDomainFromEmail(string strEmail)
        {
            string strResult = "";
            try
            {
                strEmail = strEmail.ToLower();
                if (strEmail.Contains(".revoked."))
                {
                    int nPos = strEmail.IndexOf(".revoked.");
                    strEmail = strEmail.Substring(0, nPos);
                }
                string[] arrEmail = strEmail.Split('@');
                // Addresses with no '@' or with more than one '@' give "", which callers treat as
                // no domain.
                if (arrEmail.Length == 2)
                {
                    strResult = arrEmail[1].Trim();
                }
            }
            catch (Exception)
            {
                // Exceptions, such as the one raised by ToLower on a null address, pass to the
                // caller unchanged.
                throw;
            }
            return strResult;
        }

        /// <summary>
        /// Returns true and fills the out values from the first row when the email has a
        /// non-deleted, Active key that is no longer in the invite acceptance phase. Otherwise it
        /// returns false with nInviteCount 0 and strInviteeKeysID "-1".
        /// </summary>
        internal static bool fnIsValidQuatefenIdentity(string strInviteEmail, MySqlConnection connection, out long nInviteCount, out string strInviteeKeysID)
        {
            bool bResult = true; //Default to true
            nInviteCount = 0L;
            strInviteeKeysID = "-1";
            MySqlDataReader DataReader = null;
            try
            {
                // Rows created by fnGenerateInvite carry invite_acceptance_phase true, so newly
                // invited addresses fail this check.
                string strStatement = "SELECT * FROM keysdata WHERE email=@email AND deleted=false AND status='" + "Active" + "' AND invite_acceptance_phase=false";
                MySqlCommand cmd = new MySqlCommand(strStatement, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strInviteEmail;
                DataReader = cmd.ExecuteReader();
                if (DataReader.Read())
                {
                    // invites_sent is read through its string form, so a numeric column value such
                    // as 3 becomes 3L.
                    nInviteCount = Convert.ToInt64(DataReader["invites_sent"].ToString());
                    strInviteeKeysID = DataReader["keys_id"].ToString();
                    bResult = true;
                }
                else
                {
                    // The initial true is only ever returned after this branch has been skipped,
                    // so a missing row always produces false.
                    bResult = false;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
            }
            return bResult;

        }

        /// <summary>
        /// Returns true when the email's active, fully accepted key has at least one license with
        /// status 0. A corporate key, key_type 0, is checked against corp_license through
        /// license_keys; any other type is checked against individual_license.
        /// </summary>
        internal static bool fnCheckIfEmailHasValidSubscription(string strEmailAddress, MySqlConnection connection = null)
        {
            bool bResult = false;
            MySqlDataReader DataReader = null;
            bool bLocalConnection = false;
            try
            {
                // A connection opened here is owned by this call and closed in finally; a
                // passed-in connection is left open for the caller.
                if (connection == null)
                {
                    //First create a connection to the database
                    string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = fnMySqlConnection(strConnectionString);
                    connection.Open();
                    bLocalConnection = true;
                }
                string strKeysID = "";
                int nKeyType = -1;
                string strStatement;
                // Only the first matching key row is used, so its keys_id and key_type decide
                // which license table is queried.
                strStatement = "SELECT * FROM keysdata WHERE email='" + MySqlHelper.EscapeString(strEmailAddress) + "' AND deleted=false AND status='" + "Active" + "' AND invite_acceptance_phase=false";
                MySqlCommand cmd = new MySqlCommand(strStatement, connection);
                DataReader = cmd.ExecuteReader();
                if (DataReader.Read()) //User has keys for add-on
                {
                    strKeysID = DataReader["keys_id"].ToString();
                    nKeyType = Convert.ToInt32(DataReader["key_type"].ToString());
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                // An email with no qualifying key returns false straight away; finally still
                // closes the reader and any local connection.
                if (strKeysID != "")
                {
                    if (nKeyType == 0) //Get corporate license for the user ( assumed one corp license per user)
                    {
                        // The numeric 0 is concatenated into the text, giving "status=0", and
                        // strKeysID comes from the database rather than from the caller.
                        strStatement = "SELECT corp_license.* FROM license_keys, corp_license WHERE corp_license.license_id=license_keys.license_id AND license_keys.keys_id=" + strKeysID + " AND corp_license.status=" + 0;
                    }
                    else //If individual license then
                    {
                        strStatement = "SELECT individual_license.* FROM  individual_license WHERE individual_license.keys_id=" + strKeysID + " AND individual_license.status=" + 0;
                    }

                    cmd = new MySqlCommand(strStatement, connection);
                    DataReader = cmd.ExecuteReader();
                    if (DataReader.HasRows) //user has valid license .. no mattre if its corporate or individual
                    {
                        bResult = true;
                    }
                    else //Valid key but its licenses have exhausted ..... you can only decrypt messages ...
                    {
                        bResult = false;
                    }
                }
                else { return false; }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
                // Only a connection this method opened is closed, keeping the caller's connection
                // usable after the call.
                if (bLocalConnection) { connection.Close(); connection = null; }
            }

            return bResult;
        }

        /// <summary>
        /// Builds parameter XML with two space-separated email lists for a user. "applicable" holds
        /// the user's non-deleted individual keys plus corporate keys whose domain link allows
        /// personal configuration. "nonapplicable" holds corporate keys whose link does not.
        /// </summary>
        internal static string fnGetXMLForConfigurationApplicable(long nUserID, MySqlConnection connection)
        {
            string strResult = "";
            MySqlDataReader DataReader = null;
            List<string> strApplicableEmailList = new List<string>();
            List<string> strNonApplicableEmailList = new List<string>();
            KParameterXmlGenerator objParamXML = new KParameterXmlGenerator();
            try
            {
                //Add all invited emais 
                string strStatement = "SELECT * FROM keysdata,r_retail_users_keys WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=" + nUserID + " AND keysdata.deleted=false and keysdata.key_type=" + 1;
                // The first query collects key_type 1 emails linked to the user through
                // r_retail_users_keys; it does not touch r_domain_keys.
                MySqlCommand cmd = new MySqlCommand(strStatement, connection);
                DataReader = cmd.ExecuteReader();
                while (DataReader.Read())
                {
                    strApplicableEmailList.Add(DataReader["email"].ToString());
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                // The corporate queries join r_domain_keys, so a corporate key with no domain link
                // appears in neither list.
                strStatement = "SELECT * FROM keysdata,r_retail_users_keys,r_domain_keys WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=" + nUserID + " AND r_domain_keys.keys_id=keysdata.keys_id AND r_domain_keys.allow_personal_configuration=true AND keysdata.deleted=false and keysdata.key_type=" + 0;
                cmd = new MySqlCommand(strStatement, connection);
                DataReader = cmd.ExecuteReader();
                while (DataReader.Read())
                {
                    strApplicableEmailList.Add(DataReader["email"].ToString());
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                // The third query is the same join with allow_personal_configuration false, which
                // is the value fnGenerateInvite writes when it links a corporate key.
                strStatement = "SELECT * FROM keysdata,r_retail_users_keys,r_domain_keys WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=" + nUserID + " AND r_domain_keys.keys_id=keysdata.keys_id AND r_domain_keys.allow_personal_configuration=false AND keysdata.deleted=false and keysdata.key_type=" + 0;
                cmd = new MySqlCommand(strStatement, connection);
                DataReader = cmd.ExecuteReader();
                while (DataReader.Read())
                {
                    strNonApplicableEmailList.Add(DataReader["email"].ToString());
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                string strApplicable = "";
                foreach (string email in strApplicableEmailList)
                {
                    strApplicable += email + " ";
                }

                string strNonApplicable = "";
                foreach (string email in strNonApplicableEmailList)
                {
                    strNonApplicable += email + " ";
                }


                // Both parameters are always added, so the XML carries empty values rather than
                // omitting a list that has no emails.
                objParamXML.fnAddParameter("applicable", strApplicable, false);
                objParamXML.fnAddParameter("nonapplicable", strNonApplicable, false);
                strResult = objParamXML.fnGetXml("");

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
            }
            return strResult;
        }

        /// <summary>
        /// Counts the other non-deleted keys owned by the same user_master_id as strKeysID, e.g. a
        /// user with non-deleted keys 5, 7 and 9 gives 2 for key 5.
        /// </summary>
        internal static int fnHasSiblings(string strKeysID, MySqlConnection connection)
        {
            int nResult = 0;
            MySqlDataReader DataReader = null;
            MySqlCommand cmd = null;
            bool bLocalConnection = false;
            try
            {
                if (connection == null)
                {
                    //First create a connection to the database
                    string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = fnMySqlConnection(strConnectionString);
                    connection.Open();
                    bLocalConnection = true;
                }

                //Get user master id for this key
                string strUserMasterID = "";
                // The owner is taken from the first mapping row for the key.
                string strStatement = "SELECT user_master_id FROM r_retail_users_keys WHERE keys_id=@keys_id";
                cmd = new MySqlCommand(strStatement, connection);
                cmd.Parameters.Add("@keys_id", MySqlDbType.VarChar).Value = strKeysID;
                DataReader = cmd.ExecuteReader();
                if (DataReader.Read())
                {
                    strUserMasterID = DataReader["user_master_id"].ToString();
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                // The owner ID is inserted into the SQL text, while the key being excluded is
                // bound as @keys_id.
                strStatement = "SELECT count(*) as C from r_retail_users_keys, keysdata where r_retail_users_keys.keys_id=keysdata.keys_id AND keysdata.deleted=false AND user_master_id=" + strUserMasterID + " and keysdata.keys_id !=@keys_id";
                cmd = new MySqlCommand(strStatement, connection);
                cmd.Parameters.Add("@keys_id", MySqlDbType.VarChar).Value = strKeysID;
                DataReader = cmd.ExecuteReader();
                if (DataReader.Read()) //Sibblings found
                {
                    // count(*) always returns one row, so the result is 0 when the user has no
                    // other non-deleted keys.
                    nResult = Convert.ToInt32(DataReader["C"].ToString());
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
                if (bLocalConnection) { connection.Close(); connection = null; }
            }
            return nResult;

        }

        #region Corporate and custom peripherals utility functions

        /// <summary>
        /// Returns strDefaultValue only when reading the setting throws; whatever the reader
        /// returns without throwing, including null or empty, is passed back as is.
        /// </summary>
        public static string fnGetConfigurationValueFor(string strConfValue, string strDefaultValue)
        {
            string strResult = strDefaultValue;
            try
            {
                // The failure is logged with the setting name and is not rethrown.
                strResult = ConfigReader.ConfigReader.fnReadWebConfigData(strConfValue);
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "When trying to read config value:" + strConfValue);
            }
            return strResult;
        }

        /// <summary>
        /// Looks up the corporate account that owns the email's domain and returns its custom
        /// invite email text, HTML-decoded. It returns "" when the domain, the configuration row or
        /// a non-null value is missing.
        /// </summary>
        internal static string fnGetCustomInviteEmail(string strEmail, MySqlConnection connection)
        {
            string strResult = "";
            MySqlDataReader DataReader = null;
            MySqlCommand cmd = null;
            bool bLocalConnection = false;
            try
            {
                if (connection == null)
                {
                    //First create a connection to the database
                    string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = fnMySqlConnection(strConnectionString);
                    connection.Open();
                    bLocalConnection = true;
                }
                string strUserMasterID = "";

                // Uses fnExtractDomainFromEmail, so revoked addresses resolve to their original
                // domain.
                string strEmailDomain = fnExtractDomainFromEmail(strEmail);
                // Unlike the domain lookup in fnGenerateInvite, this query does not filter out
                // deleted domains.
                string strStatement = "SELECT * FROM domains WHERE domain=@domain";
                cmd = new MySqlCommand(strStatement, connection);
                cmd.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strEmailDomain;
                DataReader = cmd.ExecuteReader();
                if (DataReader.Read())
                {
                    strUserMasterID = DataReader["user_master_id"].ToString();
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                // Logged before the check below, so an empty ID is also written to the log.
                KHelper.fnCaptureInfoToLogs("Getting invite email for id:" + strUserMasterID, false);
                if (strUserMasterID != "")
                {
                    strStatement = "SELECT custom_invite_email FROM corporate_configurations WHERE user_master_id=" + strUserMasterID;
                    cmd = new MySqlCommand(strStatement, connection);
                    DataReader = cmd.ExecuteReader();
                    // A null column leaves the result empty, which also skips the HTML decoding
                    // below.
                    if (DataReader.Read() && !DBNull.Value.Equals(DataReader["custom_invite_email"]))
                    {
                        strResult = DataReader["custom_invite_email"].ToString();
                    }
                    if (DataReader != null) { DataReader.Close(); DataReader = null; }
                    // The stored text is kept HTML-encoded and decoded here, e.g. "&lt;b&gt;"
                    // becomes "<b>"; whitespace-only text is returned undecoded.
                    if (strResult.Trim() != "")
                    {
                        strResult = System.Web.HttpUtility.HtmlDecode(strResult);
                    }


                }
                else
                {
                    strResult = "";
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
                if (bLocalConnection) { connection.Close(); connection = null; }
            }
            return strResult;
        }

        #endregion

        #region Functions used in log in process

        /// <summary>
        /// Maps an email to the login ID of the user owning its first non-deleted key, through
        /// r_retail_users_keys and user_master. It returns "" when either lookup finds nothing or
        /// the column is null.
        /// </summary>
        internal static string fnGetLoginIDForPassedEmailFromKeysData(string strEmail, MySqlConnection connection = null)
        {
            string strLoginID = "";
            MySqlDataReader DataReader = null;
            MySqlCommand cmd = null;
            bool bLocalConnection = false;
            try
            {
                if (connection == null)
                {
                    //First create a connection to the database
                    string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = fnMySqlConnection(strConnectionString);
                    connection.Open();
                    bLocalConnection = true;
                }
                string strKeysID = "";

                // Only keys_id is selected; deleted keys are ignored, but status and acceptance
                // phase are not checked here.
                string strStatement = "SELECT keys_id FROM keysdata WHERE email=@email AND deleted=false";
                cmd = new MySqlCommand(strStatement, connection);
                // The parameter is added as "email" while the SQL text uses @email.
                cmd.Parameters.Add("email", MySqlDbType.VarChar).Value = strEmail;
                DataReader = cmd.ExecuteReader();

                if (DataReader.Read() && !DBNull.Value.Equals(DataReader["keys_id"]))
                {
                    strKeysID = DataReader["keys_id"].ToString();
                }
                if (DataReader != null) { DataReader.Close(); DataReader = null; }

                if (strKeysID != "")
                {
                    // keys_id is bound as Int64 here, converted from the string read above.
                    strStatement = "SELECT loginid FROM user_master, r_retail_users_keys WHERE user_master.user_master_id=r_retail_users_keys.user_master_id AND keys_id=@keys_id";
                    cmd = new MySqlCommand(strStatement, connection);
                    cmd.Parameters.Add("keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);
                    DataReader = cmd.ExecuteReader();

                    if (DataReader.Read() && !DBNull.Value.Equals(DataReader["loginid"]))
                    {
                        strLoginID = DataReader["loginid"].ToString();
                    }
                    if (DataReader != null) { DataReader.Close(); DataReader = null; }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (DataReader != null) { DataReader.Close(); DataReader = null; }
                if (bLocalConnection) { connection.Close(); connection = null; }
            }

            // An empty string means no login ID was found; a missing key, a missing user mapping
            // and a null loginid all give the same result.
            return strLoginID;
        }
        #endregion Functions used in log in process
    }
}
