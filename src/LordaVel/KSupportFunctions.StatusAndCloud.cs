/*
 * Looks up account, invitation and cloud-storage state for an email address in MySQL tables and
 * turns it into status codes, re-sent invitation mails or XML fragments. Every method runs its
 * queries one after another on the caller's already open connection, closing each reader before
 * issuing the next command, because a MySqlConnection allows only one open data reader at a time.
 * A finally block closes any reader left open by an early break or an exception. Errors are logged
 * and swallowed, so callers get a default result such as -1, false or an empty string, never an
 * exception. The cloud-details method relies on the two private corporate checks: the domain
 * lookup supplies the user_master_id that the configuration lookup needs.
 */
using KHelperFunctions;
using KSecure;
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Reflection;
using System.Web;

namespace LordaVel
{
    public partial class KSupportFunctions
    {

        /// <summary>
        /// Classifies a login ID by reading its user_master row and its keysdata row, and returns
        /// 1, 2, 3, 0 or -1 from the first matching rule in the decision chain at the end.
        /// </summary>
        internal static int fnCheckStatusOfLoginID(string strLoginID, MySqlConnection connection)
        {
            // Stays -1 when neither table has a row, and also when a query throws, because every
            // exception happens before any other value is assigned.
            int functionReturnValue = -1;
            MySqlCommand commandDecryptUserBlock = null;
            MySqlDataReader recordSetDecryptUserBlock = null;
            string SQLStatementDecryptUserBlock = "";
            try
            {
                bool temporaryPassword = false;
                string temporaryData = "";
                string keyStatus = "";
                bool isKeysDataPresent = false;
                bool inviteacceptancephase = false;

                // Only non-deleted rows with user_type 4 count, and only the first returned row is
                // read.
                SQLStatementDecryptUserBlock = "SELECT * FROM user_master WHERE deleted = false and loginid=@loginid and user_type=4";
                commandDecryptUserBlock = new MySqlCommand(SQLStatementDecryptUserBlock, connection);
                commandDecryptUserBlock.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strLoginID;
                recordSetDecryptUserBlock = commandDecryptUserBlock.ExecuteReader();
                if (recordSetDecryptUserBlock.Read())
                {
                    temporaryPassword = Convert.ToBoolean(recordSetDecryptUserBlock["changepassword"].ToString());
                    // Set here as well as for keysdata, so a user_master row alone is enough to
                    // reach result 0 or 3 below.
                    isKeysDataPresent = true;
                }
                // Closes the first reader before the keysdata query runs on the same connection.
                if (recordSetDecryptUserBlock != null)
                {
                    recordSetDecryptUserBlock.Close();
                    recordSetDecryptUserBlock = null;
                }

                // The keysdata row is matched by email using the same login ID string.
                SQLStatementDecryptUserBlock = "SELECT temporary_data, status, invite_acceptance_phase FROM keysdata WHERE email=@email";
                commandDecryptUserBlock = new MySqlCommand(SQLStatementDecryptUserBlock, connection);
                commandDecryptUserBlock.Parameters.Add("@email", MySqlDbType.VarChar).Value = strLoginID;
                recordSetDecryptUserBlock = commandDecryptUserBlock.ExecuteReader();
                if (recordSetDecryptUserBlock.Read())
                {
                    if (recordSetDecryptUserBlock["temporary_data"] != null)
                    {
                        temporaryData = recordSetDecryptUserBlock["temporary_data"].ToString();
                    }
                    if (recordSetDecryptUserBlock["status"] != null)
                    {
                        keyStatus = recordSetDecryptUserBlock["status"].ToString();
                    }
                    // A NULL invite_acceptance_phase leaves the flag false, which makes an
                    // "Active" status fail the acceptance rule below.
                    if (recordSetDecryptUserBlock["invite_acceptance_phase"] != DBNull.Value)
                    {
                        inviteacceptancephase = Convert.ToBoolean(recordSetDecryptUserBlock["invite_acceptance_phase"].ToString());
                    }
                    isKeysDataPresent = true;
                }
                if (recordSetDecryptUserBlock != null)
                {
                    recordSetDecryptUserBlock.Close();
                    recordSetDecryptUserBlock = null;
                }

                // Rules are tried in order and the first match wins. For example, changepassword
                // true with non-empty temporary_data gives 1 whatever the status is. Status
                // "Active" with the invite flag set, or "Acceptance required", also gives 1.
                // "Awaiting activation from admin" gives 2. Any other case with at least one row
                // found gives 0, or 3 when changepassword is true but temporary_data is empty.
                if (temporaryPassword == true && string.IsNullOrEmpty(temporaryData) == false)
                {
                    functionReturnValue = 1;
                }
                else if ((keyStatus == "Active" && inviteacceptancephase != false) || keyStatus == "Acceptance required")
                {
                    functionReturnValue = 1;
                }
                else if (keyStatus == "Awaiting activation from admin")
                {
                    // Only reached when neither the temporary-password rule nor the acceptance
                    // rule applied.
                    functionReturnValue = 2;
                }
                else if (isKeysDataPresent == true)
                {
                    // The account exists but matches none of the pending states above. The
                    // temporaryPassword test inside this branch separates a plain account (0) from
                    // a pending password change that has no temporary data (3).
                    functionReturnValue = 0;
                    if (temporaryPassword == true)
                    {
                        functionReturnValue = 3;
                    }
                }
                else
                {
                    // Neither table had a row for this login ID.
                    functionReturnValue = -1;
                }

            }
            catch (Exception exceptionObject)
            {
                // Logged only. The caller sees the -1 default.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "");
            }
            finally
            {
                // Closes a reader left open when an exception skipped the inline Close calls.
                if (recordSetDecryptUserBlock != null)
                {
                    recordSetDecryptUserBlock.Close();
                    recordSetDecryptUserBlock = null;
                }
            }
            return functionReturnValue;

        }

        /// <summary>
        /// Uses the same two lookups and the same first two rules as fnCheckStatusOfLoginID, but
        /// acts on them: it mails a new temporary-password link or re-sends the invitation. Any
        /// other state returns false without sending anything.
        /// </summary>
        internal static bool fnRegenerateInvitationEmail(string strEmail, MySqlConnection connection)
        {
            bool functionReturnValue = false;
            MySqlCommand commandDecryptUserBlock = null;
            MySqlDataReader recordSetDecryptUserBlock = null;
            string SQLStatementDecryptUserBlock = "";
            try
            {
                bool temporaryPassword = false;
                string temporaryData = "";
                string keyStatus = "";
                bool isKeysDataPresent = false;
                bool inviteacceptancephase = false;

                // Reads the changepassword flag from the first non-deleted user_master row of
                // user_type 4.
                SQLStatementDecryptUserBlock = "SELECT * FROM user_master WHERE deleted = false and loginid=@loginid and user_type=4";
                commandDecryptUserBlock = new MySqlCommand(SQLStatementDecryptUserBlock, connection);
                commandDecryptUserBlock.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = strEmail;
                recordSetDecryptUserBlock = commandDecryptUserBlock.ExecuteReader();
                if (recordSetDecryptUserBlock.Read())
                {
                    temporaryPassword = Convert.ToBoolean(recordSetDecryptUserBlock["changepassword"].ToString());
                    isKeysDataPresent = true;
                }
                // Closed before the keysdata query because the connection cannot hold two open
                // readers.
                if (recordSetDecryptUserBlock != null)
                {
                    recordSetDecryptUserBlock.Close();
                    recordSetDecryptUserBlock = null;
                }

                // Same keysdata read as in fnCheckStatusOfLoginID. Status and invite flag decide
                // the second branch below.
                SQLStatementDecryptUserBlock = "SELECT temporary_data, status, invite_acceptance_phase FROM keysdata WHERE email=@email";
                commandDecryptUserBlock = new MySqlCommand(SQLStatementDecryptUserBlock, connection);
                commandDecryptUserBlock.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
                recordSetDecryptUserBlock = commandDecryptUserBlock.ExecuteReader();
                if (recordSetDecryptUserBlock.Read())
                {
                    if (recordSetDecryptUserBlock["temporary_data"] != null)
                    {
                        temporaryData = recordSetDecryptUserBlock["temporary_data"].ToString();
                    }
                    if (recordSetDecryptUserBlock["status"] != null)
                    {
                        keyStatus = recordSetDecryptUserBlock["status"].ToString();
                    }
                    if (recordSetDecryptUserBlock["invite_acceptance_phase"] != DBNull.Value)
                    {
                        inviteacceptancephase = Convert.ToBoolean(recordSetDecryptUserBlock["invite_acceptance_phase"].ToString());
                    }
                    isKeysDataPresent = true;
                }
                if (recordSetDecryptUserBlock != null)
                {
                    recordSetDecryptUserBlock.Close();
                    recordSetDecryptUserBlock = null;
                }

                // Temporary-password case, checked first so that it takes precedence over any
                // keysdata status.
                if (temporaryPassword == true && string.IsNullOrEmpty(temporaryData) == false)
                {
                    // Each part is Base64-encoded before joining. The Base64 alphabet has no "|",
                    // so the pipe splits the two parts without ambiguity even when the email or
                    // temporary data contains one.
                    string url_param = KHelper.fnConvertToBase64(strEmail) + "|" + KHelper.fnConvertToBase64(temporaryData);
                    // The joined string is encrypted with the shared Symm passphrase. Whatever
                    // reads the link must use the same key and reverse these steps in the opposite
                    // order.
                    string encoded_temp_and_email = Symm.Encrypt(url_param, KSecure.Constants.PASS);
                    // The encrypted text is Base64-encoded again, and UrlEncode then escapes the
                    // "+", "/" and "=" characters that Base64 can produce so that the value
                    // survives as a URL parameter.
                    encoded_temp_and_email = KHelper.fnConvertToBase64(encoded_temp_and_email);
                    encoded_temp_and_email = HttpUtility.UrlEncode(encoded_temp_and_email);
                    // The method's result is whatever the mailer returns. The email address is
                    // passed for both the recipient argument and the following argument.
                    functionReturnValue = KMailManager.sendMail_NewQuatefenAccountWithIdentityCreation("", strEmail, strEmail, encoded_temp_and_email, fnGetHybridURL(strEmail, connection));

                }
                else if ((keyStatus == "Active" && inviteacceptancephase != false) || keyStatus == "Acceptance required")
                {

                    // Same acceptance rule as result 1 in fnCheckStatusOfLoginID. Success is read
                    // from the XML response string rather than from a typed value.
                    string strResponseCode = fnResendInvitation(strEmail, connection, false, "", true, false);
                    // The response is lowercased first, so "<Result>True</Result>" in any letter
                    // case counts as success. Any other response leaves the result false.
                    if (strResponseCode.ToLower().Contains("<result>true</result>"))
                    {
                        functionReturnValue = true;
                    }

                }

            }
            catch (Exception exceptionObject)
            {
                // Logged and swallowed. Returns false even if a mail was already sent before the
                // exception.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "");
            }
            finally
            {
                if (recordSetDecryptUserBlock != null)
                {
                    recordSetDecryptUserBlock.Close();
                    recordSetDecryptUserBlock = null;
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Collects key data for revoked copies of an address, stored in keysdata under the email
        /// plus a numbered ".revoked.NN" suffix. Only copies linked through r_domain_keys to a
        /// domain owned by nUserMasterID are included. Admin credentials are optional; when
        /// strAdminEmail is empty the key file is read without them.
        /// </summary>
        internal static string fnGetRevokedKeys(string strEmailAddress, long nUserMasterID, MySqlConnection connection,
        string strAdminEmail = "", string strAdministratorPrivateKey = "", string strUnsecureAdminPassword = "")
        {
            string outputXml = "";
            string SQL_Query = "";
            MySqlCommand command1 = null;
            MySqlDataReader recordSet1 = null;
            try
            {
                // Tries suffixes 01 to 99 in order and stops at the first number that has no
                // matching row, so numbering is expected to be contiguous.
                for (int nCounter = 1; nCounter <= 99; nCounter++)
                {
                    string strCurrentEmail = strEmailAddress;
                    if (nCounter <= 9)
                    {
                        strCurrentEmail = strCurrentEmail + ".revoked.0" + nCounter.ToString();
                    }
                    else
                    {
                        strCurrentEmail = strCurrentEmail + ".revoked." + nCounter.ToString();
                    }
                    // The join limits matches to keys whose domain belongs to nUserMasterID, so a
                    // revoked key under another owner's domain also ends the loop.
                    SQL_Query = "SELECT * FROM keysdata,r_domain_keys,domains where keysdata.email=@email AND keysdata.keys_id=r_domain_keys.keys_id AND r_domain_keys.domain_id=domains.domain_id AND domains.user_master_id=@user_master_id";
                    command1 = new MySqlCommand(SQL_Query, connection);
                    command1.Parameters.Add("@email", MySqlDbType.VarChar).Value = strCurrentEmail;
                    command1.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                    recordSet1 = command1.ExecuteReader();
                    // Stops at the first gap. The reader is still open at this point, and the
                    // finally block closes it.
                    if (!recordSet1.Read())
                    {
                        break;
                    }
                    KParameterXmlGenerator oKPX = new KParameterXmlGenerator();
                    // The decryptionkey column holds the key file name that is passed to
                    // fnReadKeyFileData together with the configured corporate admin folder.
                    string strKeyFileName = recordSet1["decryptionkey"].ToString();
                    string strCorporateAdminFolderPath = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                    string strTemporaryData = "";
                    // With an admin email, the admin's private key and password are passed on.
                    // Otherwise the three credential arguments are null and the flag is false.
                    if (!string.IsNullOrEmpty(strAdminEmail))
                    {
                        strTemporaryData = fnReadKeyFileData(strCorporateAdminFolderPath, strKeyFileName, true, strAdminEmail, strAdministratorPrivateKey, strUnsecureAdminPassword);
                    }
                    else
                    {
                        strTemporaryData = fnReadKeyFileData(strCorporateAdminFolderPath, strKeyFileName, false, null, null, null);
                    }
                    // Blank or whitespace-only key data produces no element, but the loop still
                    // goes on to the next suffix.
                    if (strTemporaryData.Trim() != "")
                    {
                        // Elements are appended side by side with no enclosing root, so the caller
                        // must wrap the result in a parent element if it needs one.
                        outputXml = outputXml + "<key>";
                        outputXml = outputXml + "<email>" + strCurrentEmail + "</email>";
                        outputXml = outputXml + "<keydata>" + strTemporaryData + "</keydata>";
                        outputXml = outputXml + "</key>";
                    }
                    // Closed at the end of each pass so that the next iteration's query can open a
                    // new reader on the connection.
                    if (recordSet1 != null)
                    {
                        recordSet1.Close();
                        recordSet1 = null;
                    }
                }


            }
            catch (Exception exceptionObject)
            {
                // Unlike the cloud-details method, the catch does not clear outputXml, so key
                // elements gathered before an exception are still returned.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "");
            }
            finally
            {
                if (recordSet1 != null)
                {
                    recordSet1.Close();
                    recordSet1 = null;
                }
            }


            return outputXml;
        }

        /// <summary>
        /// Builds an XML fragment with cloud-storage settings and AWS credentials for an email. A
        /// corporate domain with usable configuration takes the first branch. Otherwise the
        /// personal cloud row for the email's keysdata entry is used, and a default row is inserted
        /// when none exists. Returns an empty string when the email has no keysdata row in the
        /// personal branch, or on any exception.
        /// </summary>
        internal static string fnGetCloudDetailsForEmailID(string strEmailAddress, MySqlConnection connection)
        {
            string strOutputXML = "";
            string SQL_Query = "";
            MySqlCommand command1 = null;
            MySqlDataReader recordSet1 = null;
            try
            {
                long nCorporateUserMasterID = -1;
                string aws_loginid = "", aws_pass = "", aws_region = "", aws_bucket = "", strModified = "", strCreated = "", mode = "cloud", privatekeyvalueref = "";
                // Evaluation short-circuits, so the corporate configuration is only read when the
                // email's domain is registered. Either check failing sends control to the personal
                // branch.
                if (fnCheckIfEmailAddressBelongsToACorporateAccount(strEmailAddress, connection, out nCorporateUserMasterID) && fnCheckIfAWSIsSetForCorporate(nCorporateUserMasterID, connection, out aws_loginid, out aws_pass, out aws_region, out aws_bucket, out strModified, out strCreated, out mode, out privatekeyvalueref))
                {
                    KHelper.fnCaptureInfoToLogs("Its a corproate account and aws details are obtained", false);
                    string aws_region_un_enc = "";
                    // Region and bucket arrive encrypted with the IOS exchange key. The decrypted
                    // out values are what get written to the XML.
                    SymmIOS.Decrypt(aws_region, Constants.IOSEXCHANGE, out aws_region_un_enc);
                    string aws_bucket_un_enc = "";
                    SymmIOS.Decrypt(aws_bucket, Constants.IOSEXCHANGE, out aws_bucket_un_enc);
                    // Compared case-insensitively. Any mode other than "cloud" is reported as
                    // "appliance" and carries the encrypted private key reference produced by
                    // fnCheckIfAWSIsSetForCorporate.
                    if (mode.Equals("cloud", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        strOutputXML = strOutputXML + "<mode>cloud</mode>";
                        strOutputXML = strOutputXML + "<privategsskeyvalueref></privategsskeyvalueref>";
                    }
                    else
                    {
                        strOutputXML = strOutputXML + "<mode>appliance</mode>";
                        strOutputXML = strOutputXML + "<privategsskeyvalueref>" + privatekeyvalueref + "</privategsskeyvalueref>";
                    }
                    // Checks the raw values returned by the configuration lookup. They can be
                    // incomplete here when hybrid mode made the check return true without all four
                    // AWS fields, and the global aws table then fills them in.
                    if (string.IsNullOrEmpty(aws_loginid) || string.IsNullOrEmpty(aws_pass) || string.IsNullOrEmpty(aws_region) || string.IsNullOrEmpty(aws_bucket))
                    {
                        SQL_Query = "SELECT * FROM aws";
                        command1 = new MySqlCommand(SQL_Query, connection);
                        recordSet1 = command1.ExecuteReader();
                        // If the aws table has several rows, the last row read wins. Region and
                        // bucket are replaced by fixed defaults, and created and modified become
                        // the current UTC time, not values from the table.
                        while (recordSet1.Read())
                        {
                            aws_loginid = recordSet1["loginid"].ToString();
                            aws_pass = recordSet1["password"].ToString();
                            aws_region_un_enc = "EUWest1";
                            aws_bucket_un_enc = "quatefeneu";
                            strModified = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                            strCreated = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        if (recordSet1 != null)
                        {
                            recordSet1.Close();
                            recordSet1 = null;
                        }
                    }
                    // Credentials are re-encrypted with the IOS exchange key before output, while
                    // region and bucket are written in plain text.
                    strOutputXML = strOutputXML + "<awslid>" + SymmIOS.Encrypt(aws_loginid, Constants.IOSEXCHANGE) + "</awslid>";
                    strOutputXML = strOutputXML + "<awsp>" + SymmIOS.Encrypt(aws_pass, Constants.IOSEXCHANGE) + "</awsp>";
                    // The corporate branch always reports 10 as total_space. No stored value is
                    // read for it.
                    strOutputXML = strOutputXML + "<total_space>10</total_space>";
                    strOutputXML = strOutputXML + "<region>" + aws_region_un_enc + "</region>";
                    strOutputXML = strOutputXML + "<bucket>" + aws_bucket_un_enc + "</bucket>";
                    strOutputXML = strOutputXML + "<created>" + strCreated + "</created>";
                    strOutputXML = strOutputXML + "<modified>" + strModified + "</modified>";
                }
                else
                {
                    // Personal branch: it reuses the stored cloud row for the email's keys, or
                    // creates one with defaults.
                    KHelper.fnCaptureInfoToLogs("Not a corproate account or aws details are not obtained", false);
                    long nKeysID = -1;
                    string strAWSLoginID = "", strAWSPass = "";
                    string strCloudXML = "";
                    SQL_Query = "SELECT * FROM aws";
                    command1 = new MySqlCommand(SQL_Query, connection);
                    recordSet1 = command1.ExecuteReader();
                    // Every row of the aws table appends its own awslid/awsp pair, so several rows
                    // produce several pairs in the output.
                    while (recordSet1.Read())
                    {
                        strAWSLoginID = recordSet1["loginid"].ToString();
                        strAWSPass = recordSet1["password"].ToString();
                        strCloudXML = strCloudXML + "<awslid>" + SymmIOS.Encrypt(strAWSLoginID, Constants.IOSEXCHANGE) + "</awslid>";
                        strCloudXML = strCloudXML + "<awsp>" + SymmIOS.Encrypt(strAWSPass, Constants.IOSEXCHANGE) + "</awsp>";
                    }
                    if (recordSet1 != null)
                    {
                        recordSet1.Close();
                        recordSet1 = null;
                    }
                    // Only the first keysdata row for the email is used. If there is none, nKeysID
                    // stays -1 and the whole fragment stays empty.
                    SQL_Query = "SELECT keys_id FROM keysdata WHERE email=@email";
                    command1 = new MySqlCommand(SQL_Query, connection);
                    command1.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                    recordSet1 = command1.ExecuteReader();
                    if (recordSet1.Read())
                    {
                        nKeysID = Convert.ToInt64(recordSet1["keys_id"]);
                    }
                    if (recordSet1 != null)
                    {
                        recordSet1.Close();
                        recordSet1 = null;
                    }
                    if (nKeysID != -1)
                    {
                        SQL_Query = "SELECT * from cloud WHERE keys_id=@keys_id";
                        command1 = new MySqlCommand(SQL_Query, connection);
                        command1.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                        recordSet1 = command1.ExecuteReader();
                        // Every column of the cloud row becomes an element named after the column,
                        // so adding a column to the table adds an element to the output.
                        if (recordSet1.Read())
                        {
                            //so cloud exists for the keys id so generate the required xml
                            for (int nCounter = 0; nCounter < recordSet1.FieldCount; nCounter++)
                            {
                                // Created and modified values are re-formatted to "yyyy-MM-dd
                                // HH:mm:ss" so that they match the format used in the other
                                // branches.
                                if (recordSet1.GetName(nCounter).Equals("created", System.StringComparison.CurrentCultureIgnoreCase) || recordSet1.GetName(nCounter).Equals("modified", System.StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (recordSet1.GetValue(nCounter) != null)
                                    {
                                        DateTime dt;
                                        // A value that does not parse as a date produces an empty
                                        // element instead of the raw text.
                                        if (DateTime.TryParse(recordSet1.GetValue(nCounter).ToString(), out dt))
                                        {
                                            strOutputXML = strOutputXML + "<" + recordSet1.GetName(nCounter) + ">" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "</" + recordSet1.GetName(nCounter) + ">";
                                        }
                                        else
                                        {
                                            strOutputXML = strOutputXML + "<" + recordSet1.GetName(nCounter) + "></" + recordSet1.GetName(nCounter) + ">";
                                        }
                                    }
                                    else
                                    {

                                        strOutputXML = strOutputXML + "<" + recordSet1.GetName(nCounter) + "></" + recordSet1.GetName(nCounter) + ">";
                                    }
                                }
                                else
                                {
                                    // The cloud_id and keys_id columns are internal identifiers
                                    // and are left out of the output.
                                    if (!recordSet1.GetName(nCounter).Equals("cloud_id", System.StringComparison.CurrentCultureIgnoreCase) && !recordSet1.GetName(nCounter).Equals("keys_id", System.StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (recordSet1.GetValue(nCounter) != null)
                                        {
                                            strOutputXML = strOutputXML + "<" + recordSet1.GetName(nCounter) + ">" + recordSet1.GetValue(nCounter).ToString() + "</" + recordSet1.GetName(nCounter) + ">";
                                        }
                                        else
                                        {
                                            strOutputXML = strOutputXML + "<" + recordSet1.GetName(nCounter) + "></" + recordSet1.GetName(nCounter) + ">";
                                        }
                                    }
                                }

                            }
                        }


                        if (recordSet1 != null)
                        {
                            recordSet1.Close();
                            recordSet1 = null;
                        }
                        // Credentials are appended only when the cloud row produced output. At
                        // this point an empty string means no cloud row was found.
                        if (!string.IsNullOrEmpty(strOutputXML))
                        {
                            strOutputXML = strOutputXML + strCloudXML;
                        }
                        // Still empty here means no cloud row exists for these keys, so a default
                        // row is inserted and the same defaults are written to the output,
                        // followed by the credentials.
                        if (string.IsNullOrEmpty(strOutputXML))
                        {
                            SQL_Query = "INSERT INTO cloud (keys_id,total_space,region,bucket,created,modified) VALUES (@keys_id,@total_space,@region,@bucket,@created,@modified)";
                            command1 = new MySqlCommand(SQL_Query, connection);
                            command1.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                            command1.Parameters.Add("@total_space", MySqlDbType.Int64).Value = 10;
                            command1.Parameters.Add("@region", MySqlDbType.VarChar).Value = "EUWest1";
                            command1.Parameters.Add("@bucket", MySqlDbType.VarChar).Value = "quatefeneu";
                            // DateTime.UtcNow is read separately for the insert and for the
                            // output, so the stored and reported times can differ by a few
                            // milliseconds.
                            command1.Parameters.Add("@created", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                            command1.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                            command1.ExecuteNonQuery();
                            strOutputXML = strOutputXML + "<total_space>10</total_space>";
                            strOutputXML = strOutputXML + "<region>EUWest1</region>";
                            strOutputXML = strOutputXML + "<bucket>quatefeneu</bucket>";
                            strOutputXML = strOutputXML + "<created>" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "</created>";
                            strOutputXML = strOutputXML + "<modified>" + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "</modified>";
                            strOutputXML = strOutputXML + "<mode>cloud</mode>";
                            strOutputXML = strOutputXML + "<privategsskeyvalueref></privategsskeyvalueref>";
                            strOutputXML = strOutputXML + strCloudXML;
                        }
                        else
                        {
                            // For an existing row, mode and the empty key reference are appended
                            // after the credentials, so element order differs from the insert path
                            // and the corporate path.
                            strOutputXML = strOutputXML + "<mode>cloud</mode>";
                            strOutputXML = strOutputXML + "<privategsskeyvalueref></privategsskeyvalueref>";
                        }
                    }
                }
            }
            catch (Exception exceptionObject)
            {
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "strEmailAddress: " + strEmailAddress);
                // Cleared so that a partly built fragment is never returned after an error.
                strOutputXML = "";
            }
            finally
            {
                if (recordSet1 != null)
                {
                    recordSet1.Close();
                    recordSet1 = null;
                }
            }
            return strOutputXML;
        }

        /// <summary>
        /// Reads a corporate account's AWS settings and private key reference and reports whether
        /// cloud details can be served. It returns true when all four AWS fields are non-empty, or
        /// when hybrid mode is enabled on the account, which also sets mode to "appliance".
        /// </summary>
        private static bool fnCheckIfAWSIsSetForCorporate(long nCorporateUserMasterID, MySqlConnection connection,
            out string aws_loginid, out string aws_pass, out string aws_region, out string aws_bucket, out string modified,
            out string created, out string mode, out string privatekeyvalueref)
        {
            bool functionReturnValue = false;
            // Every out parameter gets a default before the try block, so each one is defined even
            // when a query throws.
            aws_loginid = "";
            aws_pass = "";
            aws_bucket = "";
            aws_region = "";
            created = "";
            modified = "";
            mode = "cloud";
            privatekeyvalueref = "";
            MySqlDataReader recordSet = null;
            MySqlCommand command = null;
            string SQLStatement = "";
            try
            {
                SQLStatement = "SELECT * from corporate_configurations WHERE user_master_id=@user_master_id";
                command = new MySqlCommand(SQLStatement, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateUserMasterID;
                recordSet = command.ExecuteReader();
                if (recordSet.Read())
                {
                    // SQL NULL and the literal text "null" in any letter case are both treated as
                    // empty, and this decides the completeness check below.
                    if (!System.DBNull.Value.Equals(recordSet["aws_loginid"]))
                    {
                        aws_loginid = recordSet["aws_loginid"].ToString();
                        if (aws_loginid.Equals("null", System.StringComparison.OrdinalIgnoreCase))
                        {
                            aws_loginid = "";
                        }
                    }
                    if (!System.DBNull.Value.Equals(recordSet["aws_pass"]))
                    {
                        aws_pass = recordSet["aws_pass"].ToString();
                        if (aws_pass.Equals("null", System.StringComparison.OrdinalIgnoreCase))
                        {
                            aws_pass = "";
                        }
                    }
                    if (!System.DBNull.Value.Equals(recordSet["aws_bucket"]))
                    {
                        aws_bucket = recordSet["aws_bucket"].ToString();
                        if (aws_bucket.Equals("null", System.StringComparison.OrdinalIgnoreCase))
                        {
                            aws_bucket = "";
                        }
                    }
                    if (!System.DBNull.Value.Equals(recordSet["aws_region"]))
                    {
                        aws_region = recordSet["aws_region"].ToString();
                        if (aws_region.Equals("null", System.StringComparison.OrdinalIgnoreCase))
                        {
                            aws_region = "";
                        }
                    }
                    // The key reference is the private value encrypted with the private key from
                    // the same row. It stays empty unless both columns are non-empty.
                    string privategss_key = recordSet["privategss_key"].ToString();
                    string privategss_value = recordSet["privategss_value"].ToString();
                    if (!string.IsNullOrEmpty(privategss_key) && !string.IsNullOrEmpty(privategss_value))
                    {
                        privatekeyvalueref = SymmIOS.Encrypt(privategss_value, privategss_key);
                    }
                    DateTime dt;
                    // Created and modified stay empty strings when the stored value does not parse
                    // as a date.
                    if (DateTime.TryParse(recordSet["created"].ToString(), out dt))
                    {
                        created = dt.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    if (DateTime.TryParse(recordSet["modified"].ToString(), out dt))
                    {
                        modified = dt.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    // All four AWS fields must be non-empty. One missing field makes the result
                    // false unless hybrid mode overrides it below.
                    if (!string.IsNullOrEmpty(aws_loginid) && !string.IsNullOrEmpty(aws_pass) && !string.IsNullOrEmpty(aws_bucket) && !string.IsNullOrEmpty(aws_region))
                    {
                        functionReturnValue = true;
                    }
                }
                if (recordSet != null)
                {
                    recordSet.Close();
                    recordSet = null;
                }
                //now to check if hybrid gss is enabled
                bool bIsHybridGSSEnabled = false;
                // Failures in the hybrid lookup are swallowed, which leaves hybrid off and the
                // result from the configuration row in place.
                try
                {
                    SQLStatement = "SELECT ishybridgssenabled FROM user_master WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(SQLStatement, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateUserMasterID;
                    recordSet = command.ExecuteReader();
                    if (recordSet.Read())
                    {
                        bIsHybridGSSEnabled = Convert.ToBoolean(recordSet["ishybridgssenabled"].ToString());
                    }
                    if (recordSet != null)
                    {
                        recordSet.Close();
                        recordSet = null;
                    }
                }
                catch (Exception)
                {

                }
                // Hybrid mode forces true even when no configuration row exists or its AWS fields
                // are empty. The caller then takes credentials from the global aws table.
                if (bIsHybridGSSEnabled)
                {
                    mode = "appliance";
                    functionReturnValue = true;
                }
                else
                {
                    mode = "cloud";
                }
            }
            catch (Exception exceptionObject)
            {
                // On an unexpected error the result is false, though some out values may already
                // have been filled in from the row.
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "nCorporateUserMasterID: " + nCorporateUserMasterID.ToString());
                functionReturnValue = false;
            }
            finally
            {
                if (recordSet != null)
                {
                    recordSet.Close();
                    recordSet = null;
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Finds the corporate account that owns an email's domain. Returns true with that
        /// account's user_master_id, or false with -1 when the domain cannot be extracted or is not
        /// registered.
        /// </summary>
        private static bool fnCheckIfEmailAddressBelongsToACorporateAccount(string strEmailAddress, MySqlConnection connection, out long nCorporateUserMasterID)
        {
            bool functionReturnValue = false;
            nCorporateUserMasterID = -1;
            MySqlDataReader recordSet = null;
            MySqlCommand command = null;
            string SQLStatement = "";
            try
            {
                // An empty result from fnExtractDomainFromEmail skips the query entirely and
                // leaves the result false.
                string strDomain = fnExtractDomainFromEmail(strEmailAddress);
                if (!string.IsNullOrEmpty(strDomain))
                {
                    SQLStatement = "SELECT user_master_id FROM domains WHERE domain=@domain";
                    command = new MySqlCommand(SQLStatement, connection);
                    command.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomain;
                    recordSet = command.ExecuteReader();
                    // If several domain rows match, only the first one is used.
                    if (recordSet.Read())
                    {
                        nCorporateUserMasterID = Convert.ToInt64(recordSet["user_master_id"].ToString());
                        functionReturnValue = true;
                    }
                    if (recordSet != null)
                    {
                        recordSet.Close();
                        recordSet = null;
                    }
                }


            }
            catch (Exception exceptionObject)
            {
                // Logged and swallowed. The out ID keeps whatever value it had when the error
                // occurred.
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "strEmailAddress: " + strEmailAddress);
                functionReturnValue = false;
            }
            finally
            {
                if (recordSet != null)
                {
                    recordSet.Close();
                    recordSet = null;
                }
            }
            return functionReturnValue;
        }

        /// <summary>
        /// Reports whether strEmail is registered as an alias, and returns the primary keysdata
        /// email it is linked to through strLinkedEmail.
        /// </summary>
        internal static bool fnIsEmailPresentInAliasList(string strEmail, ref string strLinkedEmail, MySqlConnection connection)
        {
            bool functionReturnValue = false;
            // Cleared at the start, so the caller's value is lost even when no alias is found or
            // the query fails.
            strLinkedEmail = "";
            string SQLStatement = "";
            MySqlCommand command = null;
            MySqlDataReader recordSet = null;
            try
            {
                // The join resolves the alias's keys_id to the owning keysdata row. An alias whose
                // keys_id has no keysdata row counts as not found.
                SQLStatement = "SELECT aliases.aliasemail, keysdata.email FROM aliases,keysdata WHERE aliasemail=@aliasemail AND aliases.keys_id=keysdata.keys_id";
                command = new MySqlCommand(SQLStatement, connection);
                command.Parameters.Add("@aliasemail", MySqlDbType.VarChar).Value = strEmail;
                recordSet = command.ExecuteReader();
                // Only the first matching alias row is used.
                if (recordSet.Read())
                {
                    strLinkedEmail = recordSet["email"].ToString();
                    functionReturnValue = true;
                }
                if (recordSet != null)
                {
                    recordSet.Close();
                    recordSet = null;
                }
            }
            catch (Exception exceptionObject)
            {
                // An error reports false, and strLinkedEmail stays empty because it is only
                // assigned after a successful read.
                KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", MethodBase.GetCurrentMethod().ToString(), exceptionObject, "strEmail: " + strEmail);
                functionReturnValue = false;
            }
            finally
            {
                if (recordSet != null)
                {
                    recordSet.Close();
                    recordSet = null;
                }
            }
            return functionReturnValue;
        }
    }
}
