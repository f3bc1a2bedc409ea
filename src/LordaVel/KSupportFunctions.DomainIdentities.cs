/*
 * Handles directory-connector requests that add or remove one mail identity for a corporate
 * account, and also offers a portal path for adding one. Both connector entry points follow the
 * same chain: validate the address, confirm its domain is registered to the account in domains,
 * look up the live keysdata row, then branch on its status string. License seats come from
 * corp_license rows, whose users capacity is compared against license_keys mappings. Activating a
 * key inserts a mapping and deactivating deletes it, both inside a transaction. When no seat is
 * free or manual action is needed, the administrator is mailed, and the audit table is checked
 * first so a repeat of the same event text within a day is not mailed again. Every connector
 * result is an emailresult XML fragment carrying the address and a return code.
 */
using System;
using System.Text.RegularExpressions;
using KSecure;
using System.Reflection;
using System.Security.Cryptography;
using KeyManager;
using System.Web;
using ConfigReader;
using System.Web.Hosting;
using KHelperFunctions;
using System.Collections.Generic;


namespace LordaVel
{
    public partial class KSupportFunctions
    {
        internal static string fnAddDomainIdentityForLDAPConnector(
            MySql.Data.MySqlClient.MySqlConnection connection,
            string strEmail,
            string strGroup,
            string strUserMasterID,
            string passwordRaw,
            string strAdministratorEmailAddress, bool bAutoCreateAccount)
        {
            string strReturn = "";
            // Declared outside the try so finally can close whichever reader is still open if a
            // query throws midway. Each step nulls it after closing, so finally does not close it
            // a second time.
            MySql.Data.MySqlClient.MySqlDataReader mySqlDataReader = null;
            try
            {
                // Invalid addresses stop here with EMAIL_ADDRESS_NOT_VALID, before any domain
                // extraction or database work.
                if (KHelperFunctions.KValidation.ValidateEmail(strEmail))
                {
                    bool bDomainRegistered = false;

                    // The domain part is what ties the address to a row in domains for this
                    // account.
                    string strDomain = fnExtractDomainFromEmail(strEmail);

                    //First check if the logged in user has an account to add an email address for the same domain

                    string strSQL = "SELECT * FROM domains WHERE domain=@domain AND user_master_id=@user_master_id";
                    MySql.Data.MySqlClient.MySqlCommand MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);

                    MySqlCommand.Parameters.Add("@domain", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strDomain;
                    // Convert.ToInt64 throws FormatException for a non-numeric id, and the outer
                    // catch turns that into the general error code.
                    MySqlCommand.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = System.Convert.ToInt64(strUserMasterID);
                    mySqlDataReader = MySqlCommand.ExecuteReader();

                    // Only the presence of a row matters and its columns are never read, so
                    // HasRows is enough without calling Read.
                    if (mySqlDataReader.HasRows)
                    {
                        bDomainRegistered = true;
                    }

                    // The reader has to be closed before the next command runs on the same
                    // connection, because a MySqlConnection allows only one open data reader at a
                    // time.
                    if (mySqlDataReader != null)
                    {
                        mySqlDataReader.Close();
                        mySqlDataReader = null;
                    }

                    if (bDomainRegistered)
                    {
                        bool bDoesEmailExist = false;
                        long nKeysID = -1;
                        // Parsed once for the helpers that take a numeric id. strUserMasterID
                        // itself is still passed as text to fnGetFreeLicenseID.
                        long nUserMasterId = System.Convert.ToInt64(strUserMasterID);
                        string strStatus = "";

                        // Soft-deleted keys are skipped, so an address whose earlier key has
                        // deleted=true is treated as new and goes down the create branch.
                        strSQL = "SELECT * FROM keysdata where email=@email and deleted=false";
                        MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                        MySqlCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strEmail;

                        mySqlDataReader = MySqlCommand.ExecuteReader();
                        // Only the first matching row is read; any further live rows for the same
                        // address are not looked at.
                        if (mySqlDataReader.Read())
                        {
                            bDoesEmailExist = true;

                            strStatus = mySqlDataReader["status"].ToString();
                            // keys_id is kept so the reactivation step updates this exact row and
                            // maps it to a license.
                            nKeysID = System.Convert.ToInt64(mySqlDataReader["keys_id"].ToString());
                        }
                        else
                        {
                            bDoesEmailExist = false;
                        }

                        if (mySqlDataReader != null)
                        {
                            mySqlDataReader.Close();
                            mySqlDataReader = null;
                        }

                        if (bDoesEmailExist)
                        {
                            //User is already created in the system
                            //Hence we need to see what is the current status

                            if (strStatus == "Active")
                            {
                                //User is subscribed but already in active state
                                //No more licenses required
                                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS + "</emailresult>";
                            }
                            else if (strStatus == "Inactive")
                            {
                                //User is subscribed but his status is inactive
                                //We need to see if there are some licenses available to activate user
                                long nLicenseID = fnGetFreeLicenseID(connection, strUserMasterID);
                                // fnGetFreeLicenseID returns -1 both when no license has room and
                                // when its queries fail, so a database error there is reported as
                                // no valid license rather than as a general error.
                                if (nLicenseID != -1)
                                {
                                    string strError = "";
                                    // Sets the key to Active with the connector's group and
                                    // inserts its license_keys mapping. A false return is reported
                                    // to the connector as the general error code.
                                    if (fnMakeKeyActiveOrInActiveWithLicenseID(nKeysID, nLicenseID, nUserMasterId, connection, "Active", strGroup, out strError))
                                    { //Success
                                        strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS + "</emailresult>";
                                    }
                                    else
                                    { //error
                                        strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_GENERAL_ERROR + "</emailresult>";
                                    }
                                }
                                else
                                {
                                    // Throttles the admin mail. If the account already has an
                                    // audit row with this event text from the last day, the mail
                                    // and the audit write are both skipped, but the no-license
                                    // code is still returned. This event text differs from the one
                                    // used in the create branch, so the two cases are throttled
                                    // separately.
                                    bool bIsEmailSent = fnCheckAuditIfEmailSentInLast24Hours(nUserMasterId, "No more license event from AD Configurator", connection);
                                    if (bIsEmailSent == false)
                                    {
                                        string strLogoURL = "";
                                        string strURLToReplace = "";
                                        // Both branding values start empty and are passed by ref
                                        // for the helper to fill, so the mail carries the
                                        // reseller's logo and link substitution.
                                        fnGetResellerLogoURLAndURLToReplace(nUserMasterId, ref strLogoURL, ref strURLToReplace, connection);
                                        string strMain = "The Quatefen AD Connector is trying to add the user with email address <b>" + strEmail + "</b>. Unfortunately there are no more valid subscription licenses for your corporate account. Hence this user is not added to the Quatefen Account of your organisation";
                                        KHelperFunctions.KMailManager.sendMail_InformCorporateAdminAboutADConnectorProblems(strAdministratorEmailAddress, strEmail, strLogoURL, strURLToReplace, strMain, fnGetHybridURL(strAdministratorEmailAddress, connection));
                                        // Written after the mail with the same details text that
                                        // the check above searches for, so a later check within 24
                                        // hours can find it and skip a second mail.
                                        fnWriteToAuditTrial(nUserMasterId, "No more license event from AD Configurator", "", "", "Quatefen Portal", "", "", "", "", "", "", false);
                                    }

                                    // Returned whether or not a mail went out, so the connector
                                    // sees the same code on every retry within the day.
                                    strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_NO_VALID_LICENSE_AVAILABLE + "</emailresult>";
                                }
                            }
                            else
                            {
                                //User is in a state where the license is currently not relevant to be used
                                //No license usage
                                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_EMAIL_STATUS_NOT_READY + "</emailresult>";
                            }
                        }
                        else
                        {
                            //User is not created in the system
                            //We need to create it
                            //See if any license left

                            long nLicenseID = fnGetFreeLicenseID(connection, strUserMasterID);
                            // A seat is needed before anything is created. Its id goes to
                            // fnDomainEmail_Insert as text so the new key is tied to it.
                            if (nLicenseID != -1)
                            {
                                //We are left with licenses for this email address
                                //We can add the user now
                                string strError = "";
                                // Creates the key with personal configuration off, the connector's
                                // group and the auto-create flag. The last argument is an empty
                                // password-to-configure, whereas the portal path forwards one. A
                                // false return maps to UNABLE_TO_ADD_EMAIL_ACCOUNT_TO_DOMAIN
                                // rather than to the general error.
                                if (fnDomainEmail_Insert(connection, strAdministratorEmailAddress, passwordRaw, strDomain, strEmail,
                                    false, "User added by Quatefen AD Connector", nLicenseID.ToString(), nUserMasterId.ToString(), out strError, strGroup, bAutoCreateAccount, ""))
                                { //Success
                                    strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS + "</emailresult>";
                                }
                                else
                                { //error
                                    strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_UNABLE_TO_ADD_EMAIL_ACCOUNT_TO_DOMAIN + "</emailresult>";
                                }
                            }
                            else
                            {
                                // Same throttled notice as the reactivation branch, keyed on its
                                // own event text.
                                bool bIsEmailSent = fnCheckAuditIfEmailSentInLast24Hours(nUserMasterId, "Connector Event: No more subscription license", connection);
                                if (bIsEmailSent == false)
                                {
                                    string strLogoURL = "";
                                    string strURLToReplace = "";
                                    fnGetResellerLogoURLAndURLToReplace(nUserMasterId, ref strLogoURL, ref strURLToReplace, connection);
                                    string strMain = "The Quatefen AD Connector is trying to add the user with email address <b>" + strEmail + "</b>. Unfortunately there are no more valid subscription licenses for your corporate account. Hence this user is not added to the Quatefen Account of your organisation";
                                    KHelperFunctions.KMailManager.sendMail_InformCorporateAdminAboutADConnectorProblems(strAdministratorEmailAddress, strEmail, strLogoURL, strURLToReplace, strMain, fnGetHybridURL(strAdministratorEmailAddress, connection));
                                    fnWriteToAuditTrial(nUserMasterId, "Connector Event: No more subscription license", "", "", "Quatefen Portal", "", "", "", "", "", "", false);
                                }

                                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_NO_VALID_LICENSE_AVAILABLE + "</emailresult>";
                            }
                        }
                    }
                    else
                    {
                        // An address whose domain is not registered under this account id is
                        // refused even if a keysdata row exists for it, because the key lookup
                        // runs only after the domain check passes.
                        strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_DOMAIN_NOT_REGISTERED + "</emailresult>";
                    }
                }
                else
                {
                    strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_EMAIL_ADDRESS_NOT_VALID + "</emailresult>";
                }
            }
            catch (Exception exAddDomainIdentityForLDAPConnector)
            {
                // Any exception, including a bad id or a database failure, is logged and turned
                // into the general error code, so the connector still gets a well-formed fragment
                // for this address.
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exAddDomainIdentityForLDAPConnector, "");
                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_GENERAL_ERROR + "</emailresult>";
            }
            finally
            {
                // Closes a reader left open only when an exception escaped between ExecuteReader
                // and the explicit close.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            return strReturn;
        }
        /// <summary>
        /// Answers whether the account already has an audit entry in the last 24 hours whose
        /// details match the given text, so callers can skip a repeat mail. corporate_id is filled
        /// with the same user master id that callers use for their audit writes.
        /// </summary>
        private static bool fnCheckAuditIfEmailSentInLast24Hours(long nUserMasterId, string details, MySql.Data.MySqlClient.MySqlConnection connection)
        {
            bool bEmailSent = false;
            MySql.Data.MySqlClient.MySqlDataReader mySqlDataReader = null;
            try
            {
                string strSQL = "SELECT count(*) as C from quatefen_audits WHERE corporate_id=@corporate_id AND details like @details AND datetime>@last24Hours";
                MySql.Data.MySqlClient.MySqlCommand MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                MySqlCommand.Parameters.Add("@corporate_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nUserMasterId;
                MySqlCommand.Parameters.Add("@details", MySql.Data.MySqlClient.MySqlDbType.Text).Value = details;

                // The cutoff is UtcNow minus one day. A call at 10:00 UTC counts rows after 10:00
                // UTC the previous day, so the window lines up with audit times only if they are
                // stored in UTC too.
                DateTime lastday = DateTime.UtcNow.Subtract(TimeSpan.FromDays(1));
                MySqlCommand.Parameters.Add("@last24Hours", MySql.Data.MySqlClient.MySqlDbType.DateTime).Value = lastday;

                mySqlDataReader = MySqlCommand.ExecuteReader();
                if (mySqlDataReader.Read())
                {
                    // Any count above zero, for example 1 earlier mail today, means skip; 0 means
                    // send.
                    int nCount = System.Convert.ToInt32(mySqlDataReader["c"].ToString());
                    if (nCount > 0)
                    {
                        bEmailSent = true;
                    }
                    else
                    {
                        bEmailSent = false;
                    }
                }

                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            catch (Exception exfnGetCurrentLicenseID)
            {
                // Logged with the user id. bEmailSent stays false, so a failed check leads the
                // caller to send the mail.
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exfnGetCurrentLicenseID, "User iD:" + nUserMasterId.ToString());
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            return bEmailSent;
        }
        /// <summary>
        /// Switches one key between Active and Inactive and keeps its license_keys mapping in step.
        /// The Active branch updates status, group and modified time, then inserts a mapping to
        /// nLicenseID. Any other status updates status and modified time, then deletes the mapping
        /// for that license, account and key. Both writes run between BeginTransaction and Commit.
        /// On an exception the message goes to strError and false is returned. strGroup is applied
        /// only on the Active path.
        /// </summary>
        private static bool fnMakeKeyActiveOrInActiveWithLicenseID(long nKeysID, long nLicenseID, long nUserMasterId, MySql.Data.MySqlClient.MySqlConnection connection, string strStatus, string strGroup, out string strError)
        {
            bool bReturn = false;
            strError = "";

            MySql.Data.MySqlClient.MySqlDataReader mySqlDataReader = null;
            MySql.Data.MySqlClient.MySqlTransaction mySqlTransaction = null;

            try
            {
                // Any value other than exactly "Active" takes the deactivation branch, and the
                // status written there is whatever string the caller passed.
                if (strStatus == "Active")
                {
                    //Active this user with this license
                    mySqlTransaction = connection.BeginTransaction();
                    string strSQL = "UPDATE keysdata SET status=@status,user_group=@user_group,modified=@modified WHERE keys_id=@keys_id";
                    MySql.Data.MySqlClient.MySqlCommand MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);                                        

                    MySqlCommand.Parameters.Add("@status", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strStatus;
                    MySqlCommand.Parameters.Add("@keys_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nKeysID;
                    MySqlCommand.Parameters.Add("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    MySqlCommand.Parameters.Add("@user_group", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strGroup;

                    MySqlCommand.ExecuteNonQuery();

                    // One license_keys row per active key is what fnGetFreeLicenseID counts
                    // against a license's users limit, so this insert consumes a seat.
                    strSQL = "INSERT INTO license_keys (license_id, user_master_id, keys_id) VALUES (@license_id, @user_master_id, @keys_id)";
                    MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);

                    MySqlCommand.Parameters.Add("@license_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nLicenseID;
                    MySqlCommand.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nUserMasterId;
                    MySqlCommand.Parameters.Add("@keys_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nKeysID;
                    MySqlCommand.ExecuteNonQuery();

                    // Nulling the transaction right after Commit tells finally not to roll back.
                    // If either command throws first, the field is still set and finally rolls
                    // back.
                    mySqlTransaction.Commit();
                    mySqlTransaction = null;

                    bReturn = true;
                }
                else
                {
                    //Inactive this user with this license
                    mySqlTransaction = connection.BeginTransaction();
                    string strSQL = "UPDATE keysdata SET status=@status, modified=@modified WHERE keys_id=@keys_id";
                    MySql.Data.MySqlClient.MySqlCommand MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);

                    MySqlCommand.Parameters.Add("@status", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strStatus;
                    MySqlCommand.Parameters.Add("@keys_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nKeysID;
                    MySqlCommand.Parameters.Add("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime).Value = DateTime.UtcNow;

                    MySqlCommand.ExecuteNonQuery();

                    // Removing the mapping frees the seat for the next fnGetFreeLicenseID call. If
                    // no row matches, the delete affects nothing and the method still reports
                    // success.
                    strSQL = "DELETE FROM license_keys WHERE license_id=@license_id AND user_master_id=@user_master_id AND keys_id=@keys_id";
                    MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);

                    MySqlCommand.Parameters.Add("@license_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nLicenseID;
                    MySqlCommand.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nUserMasterId;
                    MySqlCommand.Parameters.Add("@keys_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nKeysID;

                    MySqlCommand.ExecuteNonQuery();

                    mySqlTransaction.Commit();
                    mySqlTransaction = null;

                    bReturn = true; //success
                }
            }
            catch (Exception exfnMakeKeyActiveOrInActiveWithLicenseID)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exfnMakeKeyActiveOrInActiveWithLicenseID, "");
                // Only the message is passed back; the full exception goes to the log.
                strError = exfnMakeKeyActiveOrInActiveWithLicenseID.Message;
                bReturn = false;
            }
            finally
            {
                // Non-null here only when Commit was not reached, so Rollback runs only on the
                // failure path.
                if (mySqlTransaction != null)
                {
                    mySqlTransaction.Rollback();
                    mySqlTransaction = null;
                }

                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            return bReturn;
        }
        /// <summary>
        /// Finds a corporate license with a spare seat for the account, or returns -1. It first
        /// marks expired licenses, then loads each type-3 license with status 0 for the account
        /// together with its users capacity. It walks them in the order returned, counting
        /// license_keys rows for each. The first license whose capacity exceeds its mapped count
        /// wins. With A (users 5, mapped 5) and B (users 10, mapped 7), A is skipped since 5-5=0
        /// and B is returned since 10-7=3. Any exception is logged and yields -1.
        /// </summary>
        internal static long fnGetFreeLicenseID(MySql.Data.MySqlClient.MySqlConnection connection, string strUserMasterID)
        {
            long nReturn = -1;
            MySql.Data.MySqlClient.MySqlDataReader mySqlDataReader = null;


            try
            {
                //Update licenses to expired if already expired
                string strSQL = "";
                MySql.Data.MySqlClient.MySqlCommand MySqlCommand;
                try
                {
                    // Marks status 0 licenses of every account as status 1 once start_date plus
                    // days is in the past. A 30-day license started on day 1 stops being picked
                    // from day 31 onward, and the selection below sees only unexpired ones.
                    // Failures of this update are swallowed, so they do not stop the seat search.
                    strSQL = "update corp_license Set status=1 WHERE status=0 AND date_add(`start_date`, INTERVAL `days` DAY) < now()";
                    MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                    MySqlCommand.ExecuteNonQuery();
                }
                catch (Exception)
                {

                }


                // Parallel lists: index i in lstCount holds the users capacity of the license at
                // index i in lstLicense.
                List<long> lstLicense = new List<long>();
                List<int> lstCount = new List<int>();

                strSQL = "SELECT corp_license.* FROM corp_license WHERE user_master_id=@user_master_id AND license_type=@license_type AND status=@status";
                MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                MySqlCommand.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = System.Convert.ToInt64(strUserMasterID);
                // Only license_type 3 with status 0 qualifies here.
                MySqlCommand.Parameters.Add("@license_type", MySql.Data.MySqlClient.MySqlDbType.Int32).Value = 3;
                MySqlCommand.Parameters.Add("@status", MySql.Data.MySqlClient.MySqlDbType.Int32).Value = 0;
                mySqlDataReader = MySqlCommand.ExecuteReader();

                while (mySqlDataReader.Read())
                {
                    long nLicenseID = System.Convert.ToInt64(mySqlDataReader["license_id"].ToString());
                    lstLicense.Add(nLicenseID);

                    int nDomainCount = System.Convert.ToInt32(mySqlDataReader["users"].ToString());
                    lstCount.Add(nDomainCount);
                }

                // Closed before the loop because each iteration opens its own reader on the same
                // connection.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }


                //At this point we have all the valid licenses.

                //Start checking the licenses.
                //Each time we get a license
                //Now see how many keys are currently being used for this license
                //Check the keys table and see if it exceeds the users count

                for (int i = 0; i < lstLicense.Count; i++)
                {
                    long nLicenseID = lstLicense[i];

                    // Mappings are counted per license and account, so the capacity check is per
                    // corporate account.
                    strSQL = "SELECT count(*) as c FROM license_keys WHERE license_id=@license_id and user_master_id=@user_master_id";
                    MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                    MySqlCommand.Parameters.Add("@license_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nLicenseID;
                    MySqlCommand.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = System.Convert.ToInt64(strUserMasterID);

                    mySqlDataReader = MySqlCommand.ExecuteReader();

                    if (mySqlDataReader.Read())
                    {
                        //Number of keys currently mapped to this license
                        int nCountMappedWithLicenseID = System.Convert.ToInt32(mySqlDataReader["c"].ToString());

                        // Strictly greater than zero, so a license whose capacity equals its
                        // mappings counts as full.
                        if (lstCount[i] - nCountMappedWithLicenseID > 0)
                        {
                            nReturn = nLicenseID;
                            break;
                        }
                    }

                    if (mySqlDataReader != null)
                    {
                        mySqlDataReader.Close();
                        mySqlDataReader = null;
                    }
                }

                // Reached with an open reader after the break above, which skips the close inside
                // the loop.
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            catch (Exception exfnDoesAnyTokenExistsForCorporateUser)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exfnDoesAnyTokenExistsForCorporateUser, "");
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            return nReturn;
        }
        /// <summary>
        /// Returns the license_id of the first license_keys row mapped to the key. It returns -1
        /// when the key has no mapping and also when the lookup fails, and callers cannot tell
        /// those two cases apart.
        /// </summary>
        private static long fnGetCurrentLicenseID(MySql.Data.MySqlClient.MySqlConnection connection, long nKeysID)
        {
            long nReturn = -1;
            MySql.Data.MySqlClient.MySqlDataReader mySqlDataReader = null;

            try
            {
                //Look up the license number of this key
                string strSQL = "SELECT * FROM license_keys WHERE keys_id=@keys_id";
                MySql.Data.MySqlClient.MySqlCommand MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                MySqlCommand.Parameters.Add("@keys_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nKeysID;
                mySqlDataReader = MySqlCommand.ExecuteReader();

                if (mySqlDataReader.Read())
                {
                    nReturn = System.Convert.ToInt64(mySqlDataReader["license_id"].ToString());
                }

                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            catch (Exception exfnGetCurrentLicenseID)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exfnGetCurrentLicenseID, "");
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            return nReturn;
        }

        /// <summary>
        /// This deactivates the identity for an address and releases its licence seat when one is
        /// mapped. Mail about manual action goes to strAdministratorEmailAddress. Exceptions are
        /// reported with JALNOFEN_ERROR_EXCEPTION, where the add path uses the general error code.
        /// </summary>
        internal static string fnDeleteDomainIdentityForLDAPConnector(
            MySql.Data.MySqlClient.MySqlConnection connection,
            string strEmail,
            string strAdministratorEmailAddress,
            string strUserMasterID,
            string strAdministratorEmail, string strGroup)
        {
            string strReturn = "";
            MySql.Data.MySqlClient.MySqlDataReader mySqlDataReader = null;
            try
            {
                // Shares the add path's validation, domain ownership check and keysdata lookup.
                // The two paths differ only once the key's status is known.
                if (KHelperFunctions.KValidation.ValidateEmail(strEmail))
                {
                    bool bDomainRegistered = false;

                    string strDomain = fnExtractDomainFromEmail(strEmail);

                    //First check if the logged in user has an account to add an email address for the same domain

                    string strSQL = "SELECT * FROM domains WHERE domain=@domain AND user_master_id=@user_master_id";
                    MySql.Data.MySqlClient.MySqlCommand MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);

                    MySqlCommand.Parameters.Add("@domain", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strDomain;
                    MySqlCommand.Parameters.Add("@user_master_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = System.Convert.ToInt64(strUserMasterID);
                    mySqlDataReader = MySqlCommand.ExecuteReader();

                    if (mySqlDataReader.HasRows)
                    {
                        bDomainRegistered = true;
                    }

                    if (mySqlDataReader != null)
                    {
                        mySqlDataReader.Close();
                        mySqlDataReader = null;
                    }

                    if (bDomainRegistered)
                    {
                        bool bDoesEmailExist = false;
                        long nKeysID = -1;
                        long nUserMasterId = System.Convert.ToInt64(strUserMasterID);
                        string strStatus = "";

                        strSQL = "SELECT * FROM keysdata where email=@email and deleted=false";
                        MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);
                        MySqlCommand.Parameters.Add("@email", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = strEmail;

                        mySqlDataReader = MySqlCommand.ExecuteReader();
                        if (mySqlDataReader.Read())
                        {
                            bDoesEmailExist = true;

                            strStatus = mySqlDataReader["status"].ToString();
                            nKeysID = System.Convert.ToInt64(mySqlDataReader["keys_id"].ToString());
                        }
                        else
                        {
                            bDoesEmailExist = false;
                        }

                        if (mySqlDataReader != null)
                        {
                            mySqlDataReader.Close();
                            mySqlDataReader = null;
                        }

                        // Inactive is already the wanted end state, so it returns success without
                        // touching licenses. Active and awaiting-activation keys are deactivated.
                        // Every other status needs the administrator to cancel the request from
                        // the portal.
                        if (bDoesEmailExist)
                        {
                            //User is already created in the system
                            //Hence we need to see what is the current status
                            if (strStatus == "Inactive")
                            {
                                //User is subscribed but already in inactive state
                                //No more action required
                                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS + "</emailresult>";
                            }
                            else if (strStatus == "Active" || strStatus == "Awaiting activation from admin")
                            {
                                //User is subscribed but his status is active or awaiting
                                long nLicenseID = fnGetCurrentLicenseID(connection, nKeysID);
                                // A mapped license means the key holds a seat, so deactivation and
                                // unmapping go through the transactional helper. strGroup is
                                // passed along but not applied on that path.
                                if (nLicenseID != -1)
                                {
                                    string strError = "";
                                    if (fnMakeKeyActiveOrInActiveWithLicenseID(nKeysID, nLicenseID, nUserMasterId, connection, "Inactive", strGroup, out strError))
                                    { //Success
                                        strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS + "</emailresult>";
                                    }
                                    else
                                    { //error
                                        strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_GENERAL_ERROR + "</emailresult>";
                                    }
                                }
                                else
                                {
                                    // With no mapping there is no seat to release, so only the
                                    // status is set to Inactive, as a single statement outside a
                                    // transaction. This branch also runs when the license lookup
                                    // failed, since fnGetCurrentLicenseID returns -1 on error too.
                                    strSQL = "UPDATE keysdata SET status=@status, modified=@modified WHERE keys_id=@keys_id";
                                    MySqlCommand = new MySql.Data.MySqlClient.MySqlCommand(strSQL, connection);

                                    MySqlCommand.Parameters.Add("@status", MySql.Data.MySqlClient.MySqlDbType.VarChar).Value = "Inactive";
                                    MySqlCommand.Parameters.Add("@keys_id", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = nKeysID;
                                    MySqlCommand.Parameters.Add("@modified", MySql.Data.MySqlClient.MySqlDbType.DateTime).Value = DateTime.UtcNow;

                                    MySqlCommand.ExecuteNonQuery();

                                    // Reported as success, so the connector treats the identity as
                                    // removed.
                                    strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS + "</emailresult>";
                                }
                            }
                            else
                            {
                                // The event text includes the address, so throttling here is per
                                // address. Two different identities stuck in this state each get
                                // their own mail within the same day.
                                bool bIsEmailSent = fnCheckAuditIfEmailSentInLast24Hours(nUserMasterId, "Connector Event: Need to delete identity manually for email: " + strEmail, connection);
                                if (bIsEmailSent == false)
                                {
                                    string strLogoURL = "";
                                    string strURLToReplace = "";
                                    fnGetResellerLogoURLAndURLToReplace(nUserMasterId, ref strLogoURL, ref strURLToReplace, connection);
                                    string strMain = "The Quatefen AD Connector is trying to delete the identity with email address <b>" + strEmail + "</b>. This identity is in the state of ACCEPTANCE REQUIRED. To delete the identity completely, you will have to cancel the request from the portal for this user which will delete the identity completely.";
                                    KHelperFunctions.KMailManager.sendMail_InformCorporateAdminAboutADConnectorProblems(strAdministratorEmailAddress, strEmail, strLogoURL, strURLToReplace, strMain, fnGetHybridURL(strAdministratorEmailAddress, connection));
                                    fnWriteToAuditTrial(nUserMasterId, "Connector Event: Need to delete identity manually for email: " + strEmail, "", "", "Quatefen Portal", "", "", "", "", "", "", false);
                                }

                                //User is in a state where the license is currently not relevant to be used
                                //No license usage
                                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_ADMIN_NEEDS_TO_CANCEL_INVITE_FROM_PORTAL + "</emailresult>";
                            }
                        }
                        else
                        {
                            // Unlike the add path, a missing key is not created; the connector is
                            // told the address is not present.
                            strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_EMAIL_ADDRESS_NOT_PRESENT + "</emailresult>";
                        }
                    }
                    else
                    {
                        strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_DOMAIN_NOT_REGISTERED + "</emailresult>";
                    }
                }
                else
                {
                    strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.strJALNOFEN_CONNECTOR_EMAIL_ADDRESS_NOT_VALID + "</emailresult>";
                }
            }
            catch (Exception exAddDomainIdentityForLDAPConnector)
            {
                // Logs the address along with the exception, unlike the add path.
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exAddDomainIdentityForLDAPConnector, "strEmail: " + strEmail);
                strReturn = "<emailresult><email>" + strEmail + "</email>" + KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION + "</emailresult>";
            }
            finally
            {
                if (mySqlDataReader != null)
                {
                    mySqlDataReader.Close();
                    mySqlDataReader = null;
                }
            }
            return strReturn;
        }
        /// <summary>
        /// Portal-side add of one address under a domain. The domain name must pass the pattern
        /// check and the address must be unique in keysdata. Then fnDomainEmail_Insert creates the
        /// key in DEFAULT GROUP with auto-create off, and an audit entry is written on success.
        /// Results come from fnGenerateReturnXML rather than as emailresult fragments, and
        /// exceptions are rethrown to the caller.
        /// </summary>
        internal static string fnAddDomainIdentity(string domainName, string email, MySql.Data.MySqlClient.MySqlConnection connection,
            string strDomainAdministratorEmail, string strAdminPassword, string allow_personal_configuration, string notes, string license_id, long nUserID, string strPasswordToBeConfigured)
        {
            string strReturn = "";
            try
            {
                // The pattern allows letters, digits, dots and hyphens in a run of 6 to 255
                // characters. It is unanchored, so the comparison below does the anchoring.
                Regex r = new Regex(@"[0-9a-zA-Z.-]{6,255}");
                Match m = r.Match(domainName);
                // Match returns the first qualifying run, so equality holds only when the whole
                // name is one such run. example.com passes. a.io fails with only 4 characters.
                // my_site.com fails because the first run found is site.com, which differs from
                // the input.
                if (m.ToString() == domainName)
                {
                    // Checked before any insert, so an existing address is answered with
                    // EMAIL_ALREADY_EXISTS instead of a second key.
                    if (fnIsEmailUniqueInKeysData(email, connection, ""))
                    {
                        #region Adding the entry into the license keys along with domains

                        string strError = "";
                        // Convert.ToBoolean accepts only true or false text, case-insensitive, so
                        // any other allow_personal_configuration value throws a FormatException
                        // that the catch rethrows. license_id is passed through as given, with no
                        // free-seat check here, and the caller's password to configure is
                        // forwarded.
                        if (fnDomainEmail_Insert(connection, strDomainAdministratorEmail, strAdminPassword, domainName, email,
                            System.Convert.ToBoolean(allow_personal_configuration), notes, license_id, nUserID.ToString(), out strError, "DEFAULT GROUP", false, strPasswordToBeConfigured))
                        {
                            fnWriteToAuditTrial(System.Convert.ToInt64(nUserID), "Added a new domain email identity with email: " + email,
                                "", "", "Quatefen Portal", "", "", "", "", "", "", false);

                            strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", KHelperFunctions.KReturnCodes.JALNOFEN_SUCCESS);
                        }
                        else
                        {
                            strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Failure to add a domain email identity", KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
                        }
                        #endregion
                    }
                    else
                    {
                        strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "There is already an existing record with the email - " + email, KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EMAIL_ALREADY_EXISTS);
                    }
                }
                else
                {
                    strReturn = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Domain name not valid", KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so failures reach the caller rather than
                // becoming an error XML result like the rejections above.
                throw;
            }
            return strReturn;
        }

    }
}
