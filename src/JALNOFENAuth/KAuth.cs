/*
 * Provides a string-command authentication service. fnExecuteCommand upper-cases a command name,
 * sends the XML parameter string to a handler, and returns that handler's XML result string.
 * Sessions live as rows in token_transactions, and every token lookup here uses the same
 * 900-second sliding window: a hit refreshes tokentime and a miss deletes the row. The two-factor
 * commands hand their work to TwoFactorFunctions using the configured individualfolder, after
 * decrypting protected fields with SymmIOS and the IOSEXCHANGE constant. LOGIN asks for the
 * one-time code when the login ID has two-factor enabled, and the token-bound two-factor commands
 * need a strtoken that belongs to the given login ID.
 */
using System;
using System.Xml;
using MySql.Data.MySqlClient;
using ConfigReader;
using KSecure;
using KHelperFunctions;
using System.Collections.Generic;
using System.Reflection;
using LordaVel;

namespace JALNOFENAuth
{
    /// <summary>
    /// The class has no fields, so calls share no state in memory. Each handler opens its own MySQL
    /// connection from the configured connection string, and the static lookups work on whatever
    /// open connection the caller passes in.
    /// </summary>
    public class KAuth
    {
        /// <summary>
        /// Commands are matched on strCommand.ToUpper(), so "login" and "Login" both reach LOGIN,
        /// and a null command throws at that call. A name that is not listed returns a false result
        /// with "Command not recognised." rather than throwing. Exceptions from the handlers are
        /// rethrown to the caller unchanged.
        /// </summary>
        public string fnExecuteCommand(string strCommand, string strXMLParameters)
        {
            string strReturnValue = "";
            try
            {
                // One XmlDocument is declared for the whole switch, but only the cases that read
                // parameters inline load it. Exactly one case runs per call, so each of those
                // cases loads the document fresh before it reads from it.
                System.Xml.XmlDocument xmlParameters = new XmlDocument();

                switch (strCommand.ToUpper())
                {
                    // The login-ID checks and the token-bound two-factor commands read their
                    // fields under /parameters. LOGIN, LOGIN_WITH_OTP and
                    // SEND_OTP_ON_MOBILE_FOR_LOGIN read under /jalnofen, and GET_LOGIN_DETAILS
                    // reads under /jalnofen/parameters. A caller therefore has to shape the XML to
                    // match each command.
                    case "CHECK_LOGIN_ID":
                        strReturnValue = CHECK_LOGIN_ID(strXMLParameters);
                        break;
                    case "CHECK_LOGIN_ID_WITH_2FA":
                        strReturnValue = CHECK_LOGIN_ID_WITH_2FA(strXMLParameters);
                        break;
                    case "CHECK_IF_MOBILE_ALREADY_PAIRED":
                        strReturnValue = CHECK_IF_MOBILE_ALREADY_PAIRED(strXMLParameters);
                        break;
                    case "LOGIN_WITH_OTP":
                        
                        // The one-time code is checked first, whether or not the account has
                        // two-factor enabled. If validation fails, the validation XML, with its
                        // error message, becomes the response and fnLogin is never reached.
                        strReturnValue = fnValidateKey(strXMLParameters);

                        TalriTec.Common.KCommEventArgs resArgs = new TalriTec.Common.KCommEventArgs();

                        // Here success is read by parsing the validation XML into m_bResult. The
                        // LOGIN case below tests the same kind of result with a lower-case
                        // substring check instead.
                        resArgs.fnParseResult(strReturnValue);
                        if (resArgs.m_bResult)
                        {
                            strReturnValue = fnLogin(strXMLParameters);

                        }
                        break;

                  case "REMOVE_2FA_KEY":
                        strReturnValue = remove_2fa_key(strXMLParameters);
                        break;
                    case "LOGIN":
                        // A login with a paired device needs its one-time code too, as in LOGIN_WITH_OTP.
                        xmlParameters.LoadXml(strXMLParameters);
                        // If there is no loginid node, the two-factor check is skipped and fnLogin
                        // runs with an empty login ID.
                        XmlNode loginIDNode = xmlParameters.SelectSingleNode("/jalnofen/loginid");
                        // The two-factor lookup returns a list whose first entry must be exactly
                        // "True"; the comparison is case-sensitive. Any other value, including
                        // "true", lets the login go ahead without an OTP.
                        if (loginIDNode != null && KHelperFunctions.TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder"), loginIDNode.InnerText.Trim())[0] == "True")
                        {
                            strReturnValue = fnValidateKey(strXMLParameters);
                            // On a failed OTP, break returns the validation XML itself, so the
                            // password login is never attempted. The check lower-cases the whole
                            // string, so "<result>True</result>" also counts as success.
                            if (!strReturnValue.ToLower().Contains("<result>true</result>"))
                            {
                                break;
                            }
                        }
                        strReturnValue = fnLogin(strXMLParameters);
                        break;
                    case "LOGIN_TO_ROLE":
                        // LOGIN_TO_ROLE turns a live individual token into a fresh login as the
                        // account named by that user's role_access_id. It does this without a
                        // password and adds fixed AUTHORISED and REGISTERED flags to the result.
                        string strRoleConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                        MySqlConnection roleConnection = KSupportFunctions.fnMySqlConnection(strRoleConnectionString);
                        roleConnection.Open();
                        xmlParameters.LoadXml(strXMLParameters);
                        string strRoleToken = xmlParameters.GetElementsByTagName("token")[0].InnerText;
                        // Each token lookup refreshes tokentime on a hit. If the token has gone
                        // stale, the first lookup deletes its row and returns -1, so the role
                        // switch is refused before any later lookup runs.
                        long nRoleUserMasterID = fnGetUserMasterIDFromToken(strRoleToken, roleConnection);
                        int nRoleUserType = KSupportFunctions.fnGetUserTypeFromToken(strRoleToken, roleConnection);
                        // Only tokens that map to a user of the individual type may switch roles.
                        // Any other user type, or an unknown token, gets the "No role defined for
                        // user" error with ERROR_TOKEN_NOT_VALID.
                        if (nRoleUserMasterID != -1 && nRoleUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                        {
                            // A result of -1 means the token did not match within the window, for
                            // example because the lookups above refreshed it and then this query
                            // found no joined row. The value is then used as a user_master_id to
                            // find the role account's loginid.
                            long nRoleAccessID = fnGetRoleAccessIDFromToken(strRoleToken, roleConnection);
                            if (nRoleAccessID != -1)
                            {
                                string loginid = "";
                                string strquery = "SELECT loginid FROM user_master where user_master_id=@user_master_id";
                                
                                
                                MySqlCommand command = new MySqlCommand(strquery, roleConnection);
                                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nRoleAccessID;
                                MySqlDataReader reader = command.ExecuteReader();
                                // If no user_master row matches the role access ID, loginid stays
                                // empty and KSupportFunctions.LOGIN is still called with the empty
                                // ID. Whatever that call returns becomes the response.
                                if (reader.Read())
                                {
                                    loginid = reader["loginid"].ToString();
                                }
                                // The reader is closed before the next database work so that the
                                // connection has no data reader open on it. MySQL connections
                                // allow only one open reader at a time.
                                if (reader != null)
                                {
                                    reader.Close();
                                    reader = null;
                                }
                                // The login runs with the literal "NO PASSWORD" text and three
                                // true flags, while fnLogin passes false, true, false. The last
                                // argument is empty in both calls.
                                strReturnValue = KSupportFunctions.LOGIN(loginid, "NO PASSWORD", true, true, true, "");
                                // A fresh Attributes value starts at zero and receives only
                                // AUTHORISED and REGISTERED. It is then inserted as an
                                // AttributeFlags element straight after each <login_data> opening
                                // tag in the login result.
                                Attributes objAttributes = new Attributes(0);
                                objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.AUTHORISED);
                                objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.REGISTERED);
                                string strTempAttribute = "<AttributeFlags>" + objAttributes.AttributeValue + "</AttributeFlags>";
                                strReturnValue = strReturnValue.Replace("<login_data>", "<login_data>" + strTempAttribute);
                               
                            }
                            else
                            {
                                // Failures here are logged at level 4 and answered with
                                // ERROR_TOKEN_NOT_VALID, the same code used when the token or user
                                // type check fails.
                                QuatefenShareCommon.CodeBehind.fnLogToFile("There isnt any role defined for the user id" + nRoleUserMasterID, 4, null);
                                strReturnValue =
                                   KHelper.fnGenerateReturnXML("jalnofen", "false", "No role defined for user", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                            }

                        }
                        else
                        {
                            QuatefenShareCommon.CodeBehind.fnLogToFile("Cannot get user_id or the user is not an individual", 4, null);
                            strReturnValue = KHelper.fnGenerateReturnXML("jalnofen", "false", "No role defined for user", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                        }
                        // The connection is closed here only after the role branch completes. An
                        // exception thrown inside the branch leaves this case before this point.
                        if (roleConnection != null)
                        {
                            roleConnection.Close();
                            
                            roleConnection = null;
                        }
                        break;

                    // LOGIN_TO_CORPORATEADMIN logs an individual in normally and then moves the
                    // same token over to the corporate account linked to the user's first key
                    // email. It rewrites the usertype, rolebutton and AttributeFlags in the login
                    // XML to describe a corporate administrator session.
                    case "LOGIN_TO_CORPORATEADMIN":
                        try{

                            // This calls back through LOGIN, so an account with two-factor enabled
                            // must supply a valid OTP here as well. If LOGIN fails, its failure
                            // XML is returned as is and no connection is opened.
                            strReturnValue = fnExecuteCommand("LOGIN", strXMLParameters);
                        if (strReturnValue.ToLower().Contains("<result>true</result>"))
                        {
                            string strMysqlconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                            MySqlConnection connection = KSupportFunctions.fnMySqlConnection(strMysqlconnectionstring);
                            connection.Open();
                            string query = "";
                            MySqlDataReader reader = null;

                            System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                            xmldoc.LoadXml(strReturnValue);

                            string strToken = xmldoc.GetElementsByTagName("token")[0].InnerText;
                            string strUserType = xmldoc.GetElementsByTagName("usertype")[0].InnerText;
                            // This lookup confirms the freshly issued token and refreshes its
                            // tokentime. It yields the individual's user_master_id, which later
                            // goes into the encrypted additional_data and the service-account
                            // lookup.
                            long nUserMasterID = fnGetUserMasterIDFromToken(strToken, connection);
                            int nCurrentUserType = Convert.ToInt32(strUserType);

                            if (nUserMasterID != -1)
                            {
                                // Only the first email in the list is used. If the user has no key
                                // emails, the successful login is replaced by an authentication
                                // failure.
                                List<string> individualEmails = KSupportFunctions.fnListOfKeysEmailsFromUserID(nUserMasterID, connection);
                                if (individualEmails.Count > 0)
                                {
                                    long nCorporateAdminID = KSupportFunctions.fnGetCorporateUserIDFromEmail(individualEmails[0], connection);
                                    // When no corporate account is found, nothing below runs. The
                                    // response stays the plain individual LOGIN result and the
                                    // token keeps pointing at the individual.
                                    if (nCorporateAdminID != -1)
                                    {
                                        // The existing token row is repointed, so the client keeps
                                        // using the same token string. From now on, lookups by
                                        // that token return the corporate admin's id and the
                                        // corporate user type.
                                        query = "UPDATE token_transactions SET additional_data=@additional_data, user_master_id=@user_master_id, user_type=" + ((int)KHelper.KUserType.kCORPORATE_USER_TYPE) + " WHERE token=@token";
                                        MySqlCommand command = new MySqlCommand(query, connection);
                                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateAdminID;
                                        command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                                        // additional_data holds "individualID|email" encrypted
                                        // with the IOSEXCHANGE constant. For user 42 this is "42|"
                                        // followed by the first key email.
                                        // fnGetAdditionalDataFromToken decrypts it back with the
                                        // same constant.
                                        string strCombinedData = KSecure.SymmIOS.Encrypt(nUserMasterID.ToString() + "|" + individualEmails[0], KSecure.Constants.IOSEXCHANGE);
                                        command.Parameters.Add("@additional_data", MySqlDbType.VarChar).Value = strCombinedData;
                                        command.ExecuteNonQuery();

                                        // The swap is a plain text replacement of the exact
                                        // individual usertype element. If the login XML carries
                                        // any other usertype value or spacing, the element stays
                                        // as it was.
                                        strReturnValue = strReturnValue.Replace("<usertype>" + ((int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE) + "</usertype>", "<usertype>" + ((int)KHelper.KUserType.kCORPORATE_USER_TYPE) + "</usertype>");
                                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                                        doc.LoadXml(strReturnValue);
                                        // The rolebutton text is emptied in the corporate session;
                                        // an absent node is simply skipped.
                                        System.Xml.XmlNode roleButtonTextNode = doc.SelectSingleNode(@"/jalnofen/data/login_data/rolebutton");
                                        if (roleButtonTextNode != null)
                                        {
                                            roleButtonTextNode.InnerText = "";
                                        }

                                        // The flag value from the login XML is the starting point.
                                        // Only an AttributeFlags node with text is recalculated,
                                        // and one that is present but empty becomes "0".
                                        System.Xml.XmlNode attrFlagParent = doc.SelectSingleNode(@"/jalnofen/data/login_data/AttributeFlags");
                                        if (attrFlagParent != null)
                                        {
                                            if (!string.IsNullOrEmpty(attrFlagParent.InnerText))
                                            {
                                                try
                                                {
                                                    // A single try covers the parse and all the database
                                                    // reads below. Any exception, whether a non-numeric
                                                    // flag text or a failed query, sets the flags to "0"
                                                    // and the session carries no rights at all.
                                                    int nattrFlag = Convert.ToInt32(attrFlagParent.InnerText);
                                                    Attributes attributes = new Attributes(nattrFlag);
                                                    // Role switching is cleared and the corporate-admin
                                                    // marker is set before any rights are added, so the
                                                    // corporate session cannot switch roles again
                                                    // through these flags.
                                                    attributes.fnResetAttribute(Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED);
                                                    attributes.fnSetAttribute(Attributes.ATTRIBUTES.CORPORATE_ADMIN_LOGIN);
                                                    //for service account
                                                    long nServiceAccountsID = KSupportFunctions.fnGetServiceAccountsID(nUserMasterID, connection);
                                                    if (nServiceAccountsID != -1)
                                                    {
                                                        query = "SELECT * FROM service_accounts WHERE service_accounts_id=@service_accounts_id";
                                                        command = new MySqlCommand(query, connection);
                                                        command.Parameters.Add("@service_accounts_id", MySqlDbType.Int64).Value = nServiceAccountsID;
                                                        reader = command.ExecuteReader();
                                                        if (reader.Read())
                                                        {
                                                            // Convert.ToBoolean(string) accepts only "True" or
                                                            // "False", ignoring case and surrounding spaces. Any
                                                            // other column text throws, and the outer catch then
                                                            // sets the flags to "0".
                                                            bool bIsAdminResetRight = Convert.ToBoolean(reader["rights_allow_reset_admin_password"].ToString());
                                                            if (bIsAdminResetRight)
                                                            {
                                                                attributes.fnSetAttribute(Attributes.ATTRIBUTES.SUPPORT_AUTHENTICATION_FLAG);
                                                            }
                                                            bool bIsManageID = Convert.ToBoolean(reader["rights_allow_manage_identity"].ToString());
                                                            if (bIsManageID)
                                                            {
                                                                attributes.fnSetAttribute(Attributes.ATTRIBUTES.ADMINISTERIDENTITY_FLAG);
                                                            }
                                                            bool bIsManageDomain = Convert.ToBoolean(reader["rights_allow_manage_domains"].ToString());
                                                            if (bIsManageDomain)
                                                            {
                                                                attributes.fnSetAttribute(Attributes.ATTRIBUTES.ADMINISTERDOMAINS_FLAG);
                                                            }
                                                            bool bIsManageConfig = Convert.ToBoolean(reader["rights_allow_manage_configuration"].ToString());
                                                            if (bIsManageConfig)
                                                            {
                                                                attributes.fnSetAttribute(Attributes.ATTRIBUTES.MANAGECONFIG_FLAG);
                                                            }
                                                        }
                                                        if (reader != null)
                                                        {
                                                            reader.Close();
                                                            reader = null;
                                                        }
                                                    }
                                                    //fetch the attribute settings of the corporate admin
                                                    query = "SELECT * FROM user_master WHERE user_master_id=@user_master_id";
                                                    command = new MySqlCommand(query, connection);
                                                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateAdminID;

                                                    reader = command.ExecuteReader();
                                                    if (reader.Read())
                                                    {
                                                        // Each addons_allow_* column that reads True sets
                                                        // one matching flag. A False value leaves that flag
                                                        // as it came from the login XML.
                                                        bool bIsDigitalSignatureRemoteAllowed = Convert.ToBoolean(reader["addons_allow_digital_signature"].ToString());
                                                        bool bIsChangeOfInviteModelAllowed = Convert.ToBoolean(reader["addons_allow_change_of_invite_model"].ToString());
                                                        if (bIsChangeOfInviteModelAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_CHANGE_OF_INVITE_PARAMETER_OUTLOOK);
                                                        }
                                                        bool bIsMarkForEncryptionAllowed = Convert.ToBoolean(reader["addons_allow_outlook_only_mark_for_encryption"].ToString());
                                                        if (bIsMarkForEncryptionAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_MARK_FOR_ENCRYPTION_OUTLOOK);
                                                        }
                                                        if (bIsDigitalSignatureRemoteAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.DIGITAL_SIGNATURE_FLAG);
                                                        }
                                                        bool bIsReviewAttachmentsWithSecondaryPasswordAllowed = Convert.ToBoolean(reader["addons_allow_outlook_review_attachments_with_secondary_password"].ToString());
                                                        if (bIsReviewAttachmentsWithSecondaryPasswordAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_REVIEW_ATTACHMENT_WITH_SECONDARY_FLAG);
                                                        }
                                                        bool bIsValidFromAllowed = Convert.ToBoolean(reader["addons_allow_outlook_valid_from_functionality"].ToString());
                                                        if (bIsValidFromAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_VALID_FROM_FEATURE_OUTLOOK);
                                                        }
                                                        bool bIsRevokeCapabilityAllowed = Convert.ToBoolean(reader["addons_allow_revoke_capability"].ToString());
                                                        if (bIsRevokeCapabilityAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_REVOKE_FLAG);
                                                        }
                                                        bool bIsSecureSignCapabilityAllowed = Convert.ToBoolean(reader["addons_allow_secure_sign_capability"].ToString());
                                                        if (bIsSecureSignCapabilityAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_SECURE_SIGN_FLAG);
                                                        }
                                                        bool bIsAdditionAuthenticationOptionAllowed = Convert.ToBoolean(reader["addons_allow_additional_authentication_option"].ToString());
                                                        if (bIsAdditionAuthenticationOptionAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_ADDITIONAL_AUTHENTICATION_FLAG);
                                                        }

                                                        bool bIsAddServiceUsersAllowed = Convert.ToBoolean(reader["addons_allow_add_user_direct"].ToString());
                                                        if (bIsAddServiceUsersAllowed)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_ADD_SERVICE_USERS_FLAG);
                                                        }

                                                        bool bIsGroupsEnabled = Convert.ToBoolean(reader["addons_allow_group_definition"].ToString());
                                                        if (bIsGroupsEnabled)
                                                        {
                                                            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ENABLE_GROUPS_FLAG);
                                                        }
                                                    }
                                                    if (reader != null)
                                                    {
                                                        reader.Close();
                                                        reader = null;
                                                    }
                                                    // The combined flag value is written back into the
                                                    // same AttributeFlags node, so the document still
                                                    // holds a single element of that name.
                                                    attrFlagParent.InnerText = attributes.AttributeValue.ToString();
                                                }
                                                catch (Exception exp)
                                                {
                                                    attrFlagParent.InnerText = "0";
                                                }
                                            }
                                            else
                                            {
                                                attrFlagParent.InnerText = "0";
                                            }
                                        }
                                        // The edited document replaces the response text only on
                                        // the corporate branch. Its serialized form may differ in
                                        // whitespace from the LOGIN output.
                                        strReturnValue = doc.OuterXml;
                                    }
                                }
                                else
                                {
                                    // This failure replaces a login that has already succeeded,
                                    // although the token issued by that LOGIN stays in
                                    // token_transactions under the individual.
                                    QuatefenShareCommon.CodeBehind.fnLogToFile("Unable to get email addresses from keysdata for user id:" + nUserMasterID, 4, null);
                                    strReturnValue = KHelper.fnGenerateReturnXML("jalnofen", "false", "Authentication Failure! Please try again", "");
                                }
                            }
                            else
                            {
                                QuatefenShareCommon.CodeBehind.fnLogToFile("Unable to get user id from token",  4, null);
                                strReturnValue = KHelper.fnGenerateReturnXML("jalnofen", "false", "Authentication Failure! Please try again", "");
                            }
                            if (connection != null)
                            {
                                connection.Close();
                                connection = null;
                            }
                        }}
                        catch (Exception e)
                        {
                            throw;
                        }
                        break;
                   

                    // GetElementsByTagName finds strtoken at any depth. Once the token has been
                    // read, the reply is always true "ok", because LOGOUT logs its own database
                    // errors instead of throwing.
                    case "LOGOUT":
                        xmlParameters.LoadXml(strXMLParameters);
                        string strLogoutToken = xmlParameters.GetElementsByTagName("strtoken")[0].InnerText;
                        KAuth.LOGOUT(strLogoutToken);
                        strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "");
                        break;
                    case "GET_LOGIN_DETAILS":
                        strReturnValue = fnGetLoginDetails(strXMLParameters);
                        break;
                    case "GENERATE_2FA_KEY":
                        strReturnValue = fnGenerate2faKey(strXMLParameters);
                        break;
                    case "GET_DEVICE_LIST_PAIRED_FOR_2FA":
                        strReturnValue = Get_Device_list_paired_for_2FA(strXMLParameters);
                        break;
                    case "SEND_OTP_2FA":
                        strReturnValue = send_otp_2fa(strXMLParameters);
                        break;
                    case "VALIDATE_OTP_AND_PAIRE_DEVICE":
                        strReturnValue = validate_otp_and_paire_device(strXMLParameters);
                        break;
                    case "SEND_OTP_ON_MOBILE_FOR_LOGIN":
                        strReturnValue = send_otp_on_mobile_for_login(strXMLParameters);
                        break;
                    default:
                        strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Command not recognised.", "");
                        break;
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            return strReturnValue;
        }

        /// <summary>
        /// fnLogin runs the base password login and then, only on success, enriches the login XML.
        /// It adds extra login details, hybrid-domain redirect and geofencing or secure-sign flags,
        /// and group-administration flags, each spliced in after the &lt;login_data&gt; opening
        /// tag.
        /// </summary>
        private string fnLogin(string strXMLParameters)
        {
            string strReturnValue = "";

            System.Xml.XmlDocument xmlParameters = new XmlDocument();
            xmlParameters.LoadXml(strXMLParameters);
            string strLoginID = "";
            string strPassword = "";
            string strDecPassword = "";

            // A missing loginid or password node leaves an empty string, and the base login is
            // still attempted with it.
            if (xmlParameters.SelectSingleNode("/jalnofen/loginid") != null)
            {
                strLoginID = xmlParameters.SelectSingleNode("/jalnofen/loginid").InnerText;
            }

            if (xmlParameters.SelectSingleNode("/jalnofen/password") != null)
            {
                strPassword = xmlParameters.SelectSingleNode("/jalnofen/password").InnerText;
                if (!string.IsNullOrEmpty(strPassword))
                {
                    // The password arrives encrypted with the IOSEXCHANGE constant. An empty
                    // password skips decryption and reaches LOGIN as an empty string.
                    SymmIOS.Decrypt(strPassword, Constants.IOSEXCHANGE, out strDecPassword);
                }
            }

            strReturnValue = KSupportFunctions.LOGIN(strLoginID, strDecPassword, false, true, false, "");

            // A failed login is returned exactly as KSupportFunctions.LOGIN produced it. No
            // connection is opened for it.
            if(strReturnValue.ToLower().Contains("<result>true</result>"))
            {
                //adding this code to add additional fields
                string strMysqlconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                MySqlConnection connection = KSupportFunctions.fnMySqlConnection(strMysqlconnectionstring);
                connection.Open();

                System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                xmldoc.LoadXml(strReturnValue);
                string strToken = xmldoc.GetElementsByTagName("token")[0].InnerText;
                string strUserType = xmldoc.GetElementsByTagName("usertype")[0].InnerText;
                // Looking up the user here refreshes the new token's tokentime. nCurrentUserType
                // decides the hybrid and group branches below.
                long nUserMasterID = fnGetUserMasterIDFromToken(strToken, connection);
                int nCurrentUserType = Convert.ToInt32(strUserType);

                // The additional details are inserted as raw text right after <login_data>, ahead
                // of anything already in that element.
                string strAdditionalLoginDetails = KSupportFunctions.fnGetAdditionalLoginDetails(nUserMasterID, connection);
                if (!string.IsNullOrEmpty(strAdditionalLoginDetails))
                {
                    strReturnValue = strReturnValue.Replace("<login_data>", "<login_data>" + strAdditionalLoginDetails);
                }

                // The hybrid test lower-cases the response, so "<ishybrid>True</ishybrid>" and
                // "<ishybrid>true</ishybrid>" both enter this branch.
                if (strReturnValue.ToLower().Contains("<ishybrid>true</ishybrid>"))
                {
                    if (nCurrentUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                    {
                        string strEmailAddress = "";
                        // Only the first email row returned for the user's keys is used. With no
                        // row, the email stays empty and the hybrid-domain test runs on an empty
                        // string.
                        string query = "SELECT keysdata.email FROM r_retail_users_keys, keysdata WHERE r_retail_users_keys.keys_id=keysdata.keys_id AND r_retail_users_keys.user_master_id=@user_master_id";
                        MySqlCommand command = new MySqlCommand(query, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                        MySqlDataReader reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            strEmailAddress = reader["email"].ToString();
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                        // A hybrid domain gets recomputed flags and possibly a redirect. A
                        // non-hybrid one has its ishybrid value turned to false in the else
                        // branch.
                        if (KSupportFunctions.fnIsHybridDomain(strEmailAddress, connection))
                        {
                            //if hybrid domain - check if the logged on domain is hybrid standalone or hybrid with onsite manager
                            string strOnsiteDisclaimer = "";
                            string strOnPremDisclaimer = "";
                            string strOnpremURL = "";
                            string strOnpremMessage = "";
                            // fnIsHybridImplementation fills the on-premises URL through an out
                            // parameter. Its return value decides whether a redirecttohybridurl
                            // element is added further down.
                            bool bIsOnPremImplementation = KSupportFunctions.fnIsHybridImplementation(strEmailAddress, out strOnpremURL, out strOnsiteDisclaimer, out strOnPremDisclaimer, out strOnpremMessage);

                            // The flags start at zero, and any AttributeFlags value already in the
                            // login XML is copied in next, so earlier bits survive the
                            // recomputation.
                            Attributes objAttributes = new Attributes(0);

                            try
                            {
                                int nTempAttributeFlag = 0;

                                // Example: a login XML holding <AttributeFlags>5</AttributeFlags>
                                // leaves objAttributes at 5 and the element is removed. A single
                                // element holding 5 plus any new bits is added back further down.
                                if (strReturnValue.ToLower().Contains("<attributeflags>"))
                                {
                                    //the onprem login with mailbox has already included a setting for attribute flags.. note it down and remove the attribute flags... else joining two xmls will give errors.
                                    XmlDocument docAttr = new XmlDocument();
                                    docAttr.LoadXml(strReturnValue);
                                    XmlNode attrTempNode = docAttr.SelectSingleNode("//AttributeFlags");

                                    if (attrTempNode != null)
                                    {
                                        string strAtrTemp = attrTempNode.InnerText;
                                        if (!string.IsNullOrEmpty(strAtrTemp))
                                        {
                                            nTempAttributeFlag = Convert.ToInt32(strAtrTemp);
                                            objAttributes.AttributeValue = nTempAttributeFlag;
                                        }
                                        // The AttributeFlags element is removed by parsing the XML
                                        // and serializing it again, so strReturnValue now holds
                                        // the reserialized document.
                                        attrTempNode.ParentNode.RemoveChild(attrTempNode);
                                        strReturnValue = docAttr.OuterXml;
                                    }
                                }
                            }
                            catch (Exception exp)
                            { }

                            //must be SAAS domain or hybrid domain with mailbox onpremise

                            string strCurrentSettings = KSupportFunctions.fnReadConfigurationDetails(strEmailAddress, connection);
                            // Geofencing is switched on by a case-insensitive substring match on
                            // the domain's configuration XML. An empty configuration leaves it
                            // off.
                            if (!string.IsNullOrEmpty(strCurrentSettings) && strCurrentSettings.ToLower().Contains("<geofencing_enabled>true</geofencing_enabled>"))
                            {
                                objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.GEOFENCING_ENABLED);
                            }
                            //the massive part ----- here we determine if it is eligible for securesign.
                            //first calculate the corporate parent account
                            long nCorpAccID;
                            // Secure-sign eligibility comes from the corporate account found for
                            // the user's email. A value of -1 means no corporate account, and the
                            // flag stays unset.
                            nCorpAccID = KSupportFunctions.fnGetCorporateUserIDFromEmail(strEmailAddress, connection);
                            bool bIsAllowedAddonsOption = false;
                            // Any database or conversion exception here is caught without logging,
                            // so a failed check simply leaves ALLOW_SECURE_SIGN_FLAG unset.
                            try
                            {
                                if (nCorpAccID != -1)
                                {
                                    query = "SELECT addons_allow_secure_sign_capability FROM user_master WHERE user_master_id=@user_master_id";
                                    command = new MySqlCommand(query, connection);
                                    command.Parameters.AddWithValue("@user_master_id", nCorpAccID);
                                    reader = command.ExecuteReader();
                                    if (reader.Read())
                                    {
                                        bIsAllowedAddonsOption = Convert.ToBoolean(reader["addons_allow_secure_sign_capability"].ToString());
                                    }
                                    if (reader != null)
                                    {
                                        reader.Close();
                                        reader = null;
                                    }
                                    if (bIsAllowedAddonsOption)
                                    {
                                        objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.ALLOW_SECURE_SIGN_FLAG);
                                    }
                                }
                            }
                            catch (Exception exp)
                            {

                            }

                            //finish secure sign eligibility

                            string strTempAttribute = "<AttributeFlags>" + objAttributes.AttributeValue + "</AttributeFlags>";
                            // The recomputed flags go in straight after <login_data>, so
                            // AttributeFlags comes first inside that element.
                            strReturnValue = strReturnValue.Replace("<login_data>", "<login_data>" + strTempAttribute);

                            if (bIsOnPremImplementation)
                            {
                                // This second insertion also goes straight after <login_data>, so
                                // the redirect ends up before the flags. For example,
                                // "<login_data><AttributeFlags>9</AttributeFlags>" becomes
                                // "<login_data><redirecttohybridurl>U</redirecttohybridurl><AttributeFlags>9</AttributeFlags>".
                                strReturnValue = strReturnValue.Replace("<login_data>", "<login_data><redirecttohybridurl>" + strOnpremURL + "</redirecttohybridurl>");
                            }
                        }
                        else
                        {
                            // Both capitalisations are replaced, which matches the lower-cased
                            // check that led into this branch.
                            strReturnValue = strReturnValue.Replace("<ishybrid>True</ishybrid>", "<ishybrid>False</ishybrid>");
                            strReturnValue = strReturnValue.Replace("<ishybrid>true</ishybrid>", "<ishybrid>false</ishybrid>");
                        }
                    }
                    else if (nCurrentUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                    {
                        //onprem login
                        string strOnPremURL = "";
                        // A corporate user is redirected only when its onsite_configuration row
                        // has a non-empty manager_url. With no row or an empty value, the login
                        // XML is left unchanged.
                        string query = "SELECT manager_url FROM onsite_configuration WHERE user_master_id=@user_master_id";
                        MySqlCommand command = new MySqlCommand(query, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                        MySqlDataReader reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            strOnPremURL = reader["manager_url"].ToString();
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                        if (!string.IsNullOrEmpty(strOnPremURL))
                        {
                            strReturnValue = strReturnValue.Replace("<login_data>", "<login_data><redirecttohybridurl>" + strOnPremURL + "</redirecttohybridurl>");
                        }
                    }
                }

                // The groups section runs for every successful individual login, hybrid or not. It
                // recomputes AttributeFlags once more and takes in whatever the hybrid section
                // inserted. Any exception inside is caught and the result built up to that point
                // is returned.
                try
                {
                    //adding support for groups in the attribute flags
                    if (nCurrentUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                    {
                        string strEmailAddress = "";
                        string query = "SELECT keysdata.email FROM r_retail_users_keys, keysdata WHERE r_retail_users_keys.keys_id=keysdata.keys_id AND r_retail_users_keys.user_master_id=@user_master_id";
                        MySqlCommand command = new MySqlCommand(query, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                        // The reader stays open while the XML flags are handled in memory and is
                        // closed further down, before the next query. That close has to come first
                        // because one connection supports only one open reader.
                        MySqlDataReader reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            strEmailAddress = reader["email"].ToString();
                        }

                        // These flags start from zero again and are then loaded from the
                        // AttributeFlags element currently in the response. For a hybrid
                        // individual, that includes the geofencing and secure-sign bits set above.
                        Attributes objAttributes = new Attributes(0);

                        try
                        {
                            int nTempAttributeFlag = 0;

                            if (strReturnValue.ToLower().Contains("<attributeflags>"))
                            {
                                //the onprem login with mailbox has already included a setting for attribute flags.. note it down and remove the attribute flags... else joining two xmls will give errors.
                                XmlDocument docAttr = new XmlDocument();
                                docAttr.LoadXml(strReturnValue);
                                XmlNode attrTempNode = docAttr.SelectSingleNode("//AttributeFlags");

                                if (attrTempNode != null)
                                {
                                    string strAtrTemp = attrTempNode.InnerText;
                                    if (!string.IsNullOrEmpty(strAtrTemp))
                                    {
                                        nTempAttributeFlag = Convert.ToInt32(strAtrTemp);
                                        objAttributes.AttributeValue = nTempAttributeFlag;
                                    }
                                    attrTempNode.ParentNode.RemoveChild(attrTempNode);
                                    strReturnValue = docAttr.OuterXml;
                                }
                            }
                        }
                        catch (Exception exp)
                        { }

                        // Closing the reader here frees the connection for
                        // fnGetCorporateUserIDFromEmail and the queries after it, which use the
                        // same connection.
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }

                        long nCorpAccID;
                        nCorpAccID = KSupportFunctions.fnGetCorporateUserIDFromEmail(strEmailAddress, connection);

                        // An individual with no corporate account skips the group checks entirely.
                        // The carried-over flags are still put back into the response below.
                        if (nCorpAccID != -1)
                        {
                            //Query to check if enable groups is passed 
                            bool bIsAllowedGroups = false;

                            query = "SELECT * FROM user_master where user_master_id=@user_master_id";
                            command = new MySqlCommand(query, connection);
                            command.Parameters.AddWithValue("@user_master_id", nCorpAccID);
                            reader = command.ExecuteReader();
                            if (reader.Read())
                            {
                                bIsAllowedGroups = Convert.ToBoolean(reader["addons_allow_group_definition"].ToString());
                            }
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }

                            // When the corporate account allows groups, the user gets
                            // ENABLE_GROUPS_FLAG and, further on, must be a group super admin to
                            // be let through.
                            if (bIsAllowedGroups)
                            {
                                //Query to check if the individual user has SA privilege
                                objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.ENABLE_GROUPS_FLAG);


                                long nKeysID = KSupportFunctions.fnGetKeysIDForEmailAddress(strEmailAddress, connection);
                                // A missing keys id (-1) skips the group_members check, so the
                                // login goes ahead with the groups flag and no super-admin flag.
                                if (nKeysID != -1)
                                {
                                   
                                        query = "SELECT * FROM group_members WHERE keys_id=@keys_id";
                                        command = new MySqlCommand(query, connection);
                                        command.Parameters.AddWithValue("@keys_id", nKeysID);
                                        reader = command.ExecuteReader();

                                        // Only the first group_members row for the key is read. A
                                        // super admin gets GROUP_SUPER_ADMIN, while a row with
                                        // is_super_admin false, or no row at all, turns the whole
                                        // response into the "Login to portal not allowed" failure.
                                        if(reader.Read())
                                        {
                                            //check if user is admin
                                            bool bIsAdmin = Convert.ToBoolean(reader["is_admin"].ToString());

                                            //check if user is super admin
                                            bool bIsSuperAdmin = Convert.ToBoolean(reader["is_super_admin"].ToString());
                                            if (bIsSuperAdmin)
                                            {
                                                objAttributes.fnSetAttribute(Attributes.ATTRIBUTES.GROUP_SUPER_ADMIN);
                                            }
                                            else
                                            {
                                                strReturnValue = KHelper.fnGenerateReturnXML("jalnofen", "false", "Login to portal not allowed", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                                            }
                                        }
                                        else
                                        {
                                            strReturnValue = KHelper.fnGenerateReturnXML("jalnofen", "false", "Login to portal not allowed", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                                        }

                                        if (reader != null)
                                        {
                                            reader.Close();
                                            reader = null;
                                        }
                                }
                            }
                        }
                        // The flags are added back after every <login_data> tag. If the response
                        // was just replaced by the refusal XML, this changes it only if that XML
                        // itself contains such a tag.
                        string strTempAttribute = "<AttributeFlags>" + objAttributes.AttributeValue + "</AttributeFlags>";
                        strReturnValue = strReturnValue.Replace("<login_data>", "<login_data>" + strTempAttribute);
                    }
                }
                catch (Exception exp)
                {

                }
                // The connection opened for enrichment is closed here on the normal path. The
                // exceptions caught above do not skip this line.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return strReturnValue;
        }

        /// <summary>
        /// CHECK_LOGIN_ID reports whether a login ID is known to the login-status lookup, turning
        /// status codes into user-facing messages. It returns the redirect URL when the ID is
        /// usable.
        /// </summary>
        private string CHECK_LOGIN_ID(string strXMLParameters)
        {
            // This default true result with "0" is returned when the login ID is empty and when
            // the status lookup gives a code other than -1 or 0.
            string strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "0");
            MySqlConnection connection = null;
            try
            {
                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;

                if (!string.IsNullOrEmpty(strLoginID))
                {
                    string strMysqlconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(strMysqlconnectionstring);
                    connection.Open();

                    string strRedirectURL = "";
                    string strStatus = "";
                    // fnGetLoginStatusWithManagerURL returns a result code and fills
                    // strRedirectURL and strStatus through out parameters. The switch below looks
                    // only at the code.
                    int nResult = KSupportFunctions.fnGetLoginStatusWithManagerURL(strLoginID, connection, out strRedirectURL, out strStatus);

                    switch (nResult)
                    {
                        case -1:
                            //Invalid login ID
                            if (string.IsNullOrEmpty(strStatus))
                            {
                                strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "This login ID is not registered with Quatefen", "");
                            }
                            else
                            {
                                // The two known status codes are turned into explanations,
                                // compared without regard to case. Any other status text is
                                // returned as the message as is.
                                if (strStatus.Equals("SIGNUP_REQUIRED", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    strStatus = "It seems that you have not yet accepted your Quatefen Invitation. To open this encrypted document, you have to first register with Quatefen. You should have received an invitation to register with Quatefen on your email account with email address:" + strLoginID;
                                }
                                else if (strStatus.Equals("ACTIVATION_REQUIRED_FROM_ADMINISTRATOR", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    strStatus = "Login ID needs activation by your corporate Quatefen Administrator.";
                                }
                                strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strStatus, "");
                            }
                            break;
                        // A result of 0 passes strRedirectURL in the fourth argument, the slot
                        // where other calls pass a return code or a data fragment.
                        case 0:
                            //SaaS site - no redirection
                            strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", strRedirectURL);
                            break;
                    }

                }

            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return strReturnValue;
        }

        /// <summary>
        /// CHECK_LOGIN_ID_WITH_2FA works like CHECK_LOGIN_ID, but on success it also reports
        /// two-factor status, and the redirect goes inside a jalnofen_data fragment.
        /// </summary>
        private string CHECK_LOGIN_ID_WITH_2FA(string strXMLParameters)
        {
            string strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "0");
            MySqlConnection connection = null;
            try
            {
                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;

                if (!string.IsNullOrEmpty(strLoginID))
                {
                    string strMysqlconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(strMysqlconnectionstring);
                    connection.Open();

                    string strRedirectURL = "";
                    string strStatus = "";
                    int nResult = KSupportFunctions.fnGetLoginStatusWithManagerURL(strLoginID, connection, out strRedirectURL, out strStatus);

                    switch (nResult)
                    {
                        case -1:
                            //Invalid login ID
                            if (string.IsNullOrEmpty(strStatus))
                            {
                                strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "This login ID is not registered with Quatefen", "");
                            }
                            else
                            {
                                if (strStatus.Equals("SIGNUP_REQUIRED", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    strStatus = "It seems that you have not yet accepted your Quatefen Invitation. To open this encrypted document, you have to first register with Quatefen. You should have received an invitation to register with Quatefen on your email account with email address:" + strLoginID;
                                }
                                else if (strStatus.Equals("ACTIVATION_REQUIRED_FROM_ADMINISTRATOR", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    strStatus = "Login ID needs activation by your corporate Quatefen Administrator.";
                                }
                                strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strStatus, "");
                            }
                            break;
                        case 0:
                            //SaaS site - no redirection
                            strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "<jalnofen_data><twofactor>false</twofactor><redirect_url>" + strRedirectURL + "</redirect_url></jalnofen_data>");
                            string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                            // Judging by how the reply is built, the list's first entry is the
                            // enabled flag, the second goes into ismobile, and the third into
                            // mobno.
                            List<string> response_of_2fa_list = KHelperFunctions.TwoFactorFunctions.fnCheckIfTheLoginIDHas2FAEnabled(strCurrentFolder, strLoginID);
                            // Equals("True") is case-sensitive, matching the test in the LOGIN
                            // case, so both places agree on when an OTP is needed.
                            if (response_of_2fa_list[0].Equals("True"))
                            {
                                strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "<jalnofen_data><twofactor>true</twofactor><ismobile>"+ response_of_2fa_list[1]+ "</ismobile><mobno>" + response_of_2fa_list[2] + "</mobno><redirect_url>" + strRedirectURL + "</redirect_url></jalnofen_data>");
                            }
                            break;
                    }

                }

            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

            return strReturnValue;
        }

        /// <summary>
        /// CHECK_IF_MOBILE_ALREADY_PAIRED answers true only when TwoFactorFunctions finds the phone
        /// already paired to the login ID. An empty login ID or an unpaired phone keeps the default
        /// false result.
        /// </summary>
        private string CHECK_IF_MOBILE_ALREADY_PAIRED(string strXMLParameters)
        {
            string strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "", "0");
            try
            {
                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);

                string strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;
                // The phone number is passed on as received, without the SymmIOS decryption that
                // send_otp_2fa applies to its phone field.
                string strPhone = xmlParameters.SelectSingleNode("/parameters/phone").InnerText;
                if (!string.IsNullOrEmpty(strLoginID))
                {
                    string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                    bool bIsPaired=KHelperFunctions.TwoFactorFunctions.fnCheckIfTheMobileIsAlreadyPaired(strCurrentFolder, strLoginID, strPhone);
                    if (bIsPaired)
                    {
                        strReturnValue = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "");
                    }
                  
                }

            }
            catch (Exception exp)
            {
                throw;
            }
           

            return strReturnValue;
        }


        /// <summary>
        /// Returns the role_access_id of the user behind a live token, or -1. Like the other token
        /// lookups, it refreshes a live token and deletes a stale or unknown one as a side effect.
        /// </summary>
        private static long fnGetRoleAccessIDFromToken(string strToken, MySqlConnection connection)
        {
            int nreturnresult = -1;

            MySqlDataReader reader = null;
            try
            {
                // A token counts as live while under 900 seconds (15 minutes) have passed since
                // tokentime. At 899 seconds it matches; at 900 or more it does not, and the else
                // branch deletes it.
                string query = "SELECT role_access_id FROM token_transactions,user_master WHERE user_master.user_master_id=token_transactions.user_master_id AND token=@token AND TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) < 900 ";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                reader = command.ExecuteReader();


                if (reader.HasRows)
                {
                    reader.Read();
                    nreturnresult = Convert.ToInt32(reader["role_access_id"].ToString());
                    // The reader must be closed before the UPDATE runs on the same connection,
                    // because only one reader can be open on it at a time.
                    reader.Close();

                    // Resetting tokentime to now makes the expiry slide. A token used every 10
                    // minutes never lapses, while one left idle for 15 minutes is removed the next
                    // time it is looked up.
                    query = "UPDATE token_transactions SET tokentime=UTC_TIMESTAMP WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
                else
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    // An expired token's row is deleted on the miss, so later lookups cannot match
                    // it even if the clock check changes.
                    query = "DELETE from token_transactions WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return nreturnresult;
        }

        
        /// <summary>
        /// LOGOUT deletes the given token and also sweeps every token idle for more than 900
        /// seconds. For example, a token last used 901 seconds ago is removed by any user's logout.
        /// </summary>
        public static void LOGOUT(string strToken)
        {
            MySqlConnection connection = null;
            MySqlCommand command = null;
            
            try
            {
                string strMysqlconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = KSupportFunctions.fnMySqlConnection(strMysqlconnectionstring);
                connection.Open();
                string query = "DELETE from token_transactions WHERE token=@token OR TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) > 900";
                command = new MySqlCommand(query, connection);
                command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                command.ExecuteNonQuery();
            }
            catch(Exception exp)
            {
                // Exceptions are logged and not rethrown, so callers such as the LOGOUT command
                // cannot tell whether the delete succeeded.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp,"");
            }
            finally
            {
                if (connection != null)
                    connection.Close();
            }
        }

        /// <summary>
        /// Returns the decrypted additional_data of a live token, such as the "individualID|email"
        /// pair written by LOGIN_TO_CORPORATEADMIN, or an empty string. It refreshes or deletes the
        /// token like the other lookups.
        /// </summary>
        public static string fnGetAdditionalDataFromToken(string strToken, MySqlConnection connection)
        {
            string strReturnResult = "";

            MySqlDataReader reader = null;
            try
            {
                string query = "SELECT additional_data FROM token_transactions WHERE token=@token AND TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) < 900 ";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    reader.Read();
                    strReturnResult = reader["additional_data"].ToString();
                    if (!string.IsNullOrEmpty(strReturnResult))
                    {
                        // The stored text is decrypted in place with the IOSEXCHANGE constant, the
                        // same one used when LOGIN_TO_CORPORATEADMIN encrypted it. An empty column
                        // skips decryption and returns an empty string.
                        SymmIOS.Decrypt(strReturnResult, Constants.IOSEXCHANGE, out strReturnResult);
                    }
                    reader.Close();

                    query = "UPDATE token_transactions SET tokentime=UTC_TIMESTAMP WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
                else
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }

                    query = "DELETE from token_transactions WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strReturnResult;
        }
        /// <summary>
        /// This method gets the username given the user id.
        /// </summary>
        /// <param name="nUserID"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string fnUserNameFromID(long nUserID, MySqlConnection connection)
        {
            // An empty string is returned when no user_master row has this id.
            string strUserName = "";

            MySqlDataReader reader = null;
            try
            {
                string query = "SELECT name FROM user_master WHERE user_master_id=@user_master_id";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                reader = command.ExecuteReader();

                if (reader.Read())
                {
                    strUserName = reader["name"].ToString();
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strUserName;
        }

        public static int fnGetUserTypeFromUserId(long nUserID, MySqlConnection connection)
        {
            // -1 is returned when no user_master row has this id. fnGetLoginDetails then passes it
            // on as the role, which matches none of the role labels.
            int nreturnresult = -1;

            MySqlDataReader reader = null;
            try
            {
                string query = "SELECT user_type FROM user_master WHERE user_master_id=@user_master_id";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                reader = command.ExecuteReader();

                
                if (reader.HasRows)
                {
                    reader.Read();
                    nreturnresult = Convert.ToInt32(reader["user_type"].ToString());
                    reader.Close();
                    reader = null;
                }
              
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return nreturnresult;
        }

        /// <summary>
        /// True when the parameters' strtoken is a live token of the given login ID.
        /// </summary>
        private static bool fnIsTokenOfLoginID(XmlDocument xmlParameters, string strLoginID)
        {
            // A missing strtoken node counts as a mismatch, so the token-bound two-factor commands
            // refuse requests that carry no token.
            XmlNode tokenNode = xmlParameters.SelectSingleNode("/parameters/strtoken");
            if (tokenNode == null)
            {
                return false;
            }
            MySqlConnection connection = KSupportFunctions.fnMySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
            try
            {
                connection.Open();
                // The login ID stored for the token is compared with the trimmed requested ID,
                // ignoring case. So " User@Host " matches a token issued to "user@host".
                return KSupportFunctions.fnGetLoginIDFromToken(tokenNode.InnerText, connection).Equals(strLoginID.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                connection.Close();
            }
        }

        /// <summary>
        /// This method gets the user id from token here.
        /// </summary>
        /// <param name="strToken"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static long fnGetUserMasterIDFromToken(string strToken, MySqlConnection connection)
        {
            // Returns the user_master_id of a live token, or -1. This is the lookup most login
            // paths here use to confirm a token, and each call extends the token's life on
            // success.
            long nUserMasterID = -1;

            MySqlDataReader reader = null;
            try
            {
                string query = "SELECT user_master_id FROM token_transactions WHERE token=@token AND TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) < 900 ";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    reader.Read();
                    nUserMasterID = Convert.ToInt64(reader["user_master_id"].ToString());
                    reader.Close();

                    // This refresh happens on every successful lookup, so several lookups in one
                    // request all keep the same token alive.
                    query = "UPDATE token_transactions SET tokentime=UTC_TIMESTAMP WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
                else
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }

                    // On a miss, the token row is deleted even when it simply never existed.
                    // Deleting a nonexistent token affects no rows.
                    query = "DELETE from token_transactions WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return nUserMasterID;
        }

        /// <summary>
        /// This method gets the user id from the keys ID here..
        /// </summary>
        /// <param name="strKeysID"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string fnGetUserMasterIDForOwnerFromKeysID(string strKeysID, MySqlConnection connection)
        {
            // Only the first owner row for the keys id is read. An empty string means the key is
            // not linked to any user.
            string strUserID = "";
            MySqlDataReader reader = null;
            try
            {
                string query = "SELECT user_master_id FROM r_retail_users_keys WHERE keys_id=@keys_id";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@keys_id", strKeysID);
                reader = command.ExecuteReader();


                if (reader.Read())
                {
                    strUserID = reader["user_master_id"].ToString();
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strUserID;
        }

        public static string fnGetEmail1FromToken(string strToken, MySqlConnection connection)
        {


            string strReturnResult = "";

            MySqlDataReader reader = null;
            try
            {
                // The left join keeps a live token row even when its user_master row is gone. The
                // email then reads as DBNull, whose ToString() is an empty string.
                string query = "SELECT user_master.email1 FROM token_transactions left join user_master on token_transactions.user_master_id=user_master.user_master_id WHERE token=@token AND TIME_TO_SEC(TIMEDIFF(UTC_TIMESTAMP,tokentime)) < 900 ";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                reader = command.ExecuteReader();


                if (reader.HasRows)
                {
                    reader.Read();
                    strReturnResult = reader["email1"].ToString();
                    reader.Close();

                    // Reading the email also refreshes the token, so this call keeps the session
                    // alive just as fnGetUserMasterIDFromToken does.
                    query = "UPDATE token_transactions SET tokentime=UTC_TIMESTAMP WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
                else
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }

                    query = "DELETE from token_transactions WHERE token=@token";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@token", MySqlDbType.VarChar).Value = strToken;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strReturnResult;

        }

        public static string fnGetAdministratorEmail(string strKeysID, MySqlConnection connection)
        {
            string strReturnResult = "";
            MySqlCommand command = null;
            MySqlDataReader reader = null;

            try
            {
                // The administrator is the owner of the domain linked to the key through
                // r_domain_keys. Only the first matching row is used, and an empty string means no
                // link.
                string query = "SELECT user_master.email1 as email1 FROM user_master, domains, r_domain_keys WHERE user_master.user_master_id=domains.user_master_id AND domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=@keys_id";
                command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@keys_id", strKeysID);
                reader = command.ExecuteReader();


                if (reader.Read())
                {
                    strReturnResult = reader["email1"].ToString();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strReturnResult;
        }


        public static bool fnIsLoginIDUnique(long nUserID, string loginid, MySqlConnection connection)
        {
            bool bReturnResult = true;
            MySqlCommand command = null;
            MySqlDataReader reader = null;

            try
            {
                // The user's own row is left out of the count, so re-saving an unchanged loginid
                // stays unique. For example, user 7 taking a loginid already held by user 9 counts
                // 1 and returns false.
                string query = "SELECT count(*) C from user_master WHERE loginid=@loginid AND user_master_id!=@user_master_id";
                command = new MySqlCommand(query, connection);
               
                command.Parameters.Add("loginid", MySqlDbType.VarChar).Value = loginid;
                command.Parameters.Add("user_master_id", MySqlDbType.Int64).Value = nUserID;
                reader = command.ExecuteReader();

                int nCount = 0;

                if (reader.Read())
                {
                    nCount = Convert.ToInt32(reader["C"].ToString());
                }

               
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (nCount > 0)
                {
                    bReturnResult = false;
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return bReturnResult;
        }

        public static string fnGetUserEmail(string keys_id, MySqlConnection connection)
        {
            string strReturnResult = "";
            MySqlCommand command = null;
            MySqlDataReader reader = null;

            try
            {
                // The email comes from the user_master row that owns the key through
                // r_retail_users_keys. Only the first match is used, and an empty string means
                // none.
                string query = "SELECT user_master.email1 as email1 FROM user_master, r_retail_users_keys, keysdata WHERE user_master.user_master_id=r_retail_users_keys.user_master_id AND r_retail_users_keys.keys_id=keysdata.keys_id AND keysdata.keys_id=@keys_id";
                command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@keys_id", keys_id);
                reader = command.ExecuteReader();


                if (reader.Read())
                {
                    strReturnResult = reader["email1"].ToString();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strReturnResult;
        }


        /// <summary>
        /// fnGetLoginDetails checks the token and then builds the role-dependent account summary
        /// XML through fnGetUserLoginDetailsAsPerRole. An invalid token gets ERROR_TOKEN_NOT_VALID.
        /// </summary>
        private string fnGetLoginDetails(string strXMLParameters)
        {
            string strReturnResult = "";
            MySqlConnection connection = null;
            MySqlDataReader reader = null;
            try
            {


                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                // This command reads its token from /jalnofen/parameters/strtoken, a different
                // path from the /parameters/strtoken used by the two-factor commands.
                string strToken = xmlParameters.SelectSingleNode("/jalnofen/parameters/strtoken").InnerText;


                string strMysqlconnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");

                connection = KSupportFunctions.fnMySqlConnection(strMysqlconnectionstring);
                connection.Open();


                //tokenresult will either be less than 0 if invalid or more than 0 if token exists.
                long lTokenResult = KSupportFunctions.fnCheckTokenValidity(strToken, connection);
                // fnCheckTokenValidity returns the user id behind a valid token. That id is used
                // directly as the user id for the type lookup and the summary.
                if (lTokenResult != -1)
                {
                    int nUserType = fnGetUserTypeFromUserId(lTokenResult, connection);

                    //lets get the right credentials as per the access rights here.
                    strReturnResult = fnGetUserLoginDetailsAsPerRole(lTokenResult, nUserType, connection);
                }
                else
                {
                    strReturnResult = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KHelperFunctions.KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }
            }
            catch(Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            return strReturnResult;
        }

        /// <summary>
        /// Builds a user_details parameter XML whose sections depend on nRoleID. Sections that do
        /// not apply to a role get "NA" or "0", so every key is present for every role.
        /// </summary>
        private string fnGetUserLoginDetailsAsPerRole(long nUserID, int nRoleID, MySqlConnection connection)
        {
            MySqlDataReader reader = null;
            string query = "";
            string strUserID = nUserID.ToString();
            MySqlCommand command = null;
            KParameterXmlGenerator objParamXmlGen = new KParameterXmlGenerator();

            string strFinalXMLData = "";

            try
            {
                //we are initialising all the required fields to be NA. This will handle the no case scenarios of looking for the right information and the query and we will be ready for all cases.
                //This also saves us from the trouble of working on each variable only if the role is available etc.....
                string strUserName = "NA";
                string strUserRole = "NA";
                string strLastLoginDetails = "NA";
                string strNoOfResellers = "NA";
                string nNoOfCorpAccounts = "NA";
                string strNoOfIndividualAccounts = "NA";
                List<DOMAIN_STATS> listdomains = new List<DOMAIN_STATS>();
                List<IDENTITY_DETAILS> listIndividualIdentities = new List<IDENTITY_DETAILS>();
                List<IDENTITY_DETAILS> listCorporateIdentities = new List<IDENTITY_DETAILS>();
                List<string> listMessages = new List<string>();


                // The name is looked up whatever the role, and an unknown user id gives an empty
                // name.
                strUserName = fnUserNameFromID(nUserID, connection);
                objParamXmlGen.fnAddParameter("strUserName", strUserName);

                // Each known user type maps to a display label. A type not listed, including -1
                // for an unknown user, keeps "NA".
                switch (nRoleID)
                {
                    case (int)KHelper.KUserType.kADMINISTRATOR:
                        strUserRole = "Quatefen Administrator";
                        break;
                    case (int)KHelper.KUserType.kRESELLER:
                        strUserRole = "Quatefen Authorised Reseller";
                        break;
                    case (int)KHelper.KUserType.kCORPORATE_USER_TYPE:
                        strUserRole = "Corporate Administrator";
                        break;
                    case (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE:
                        strUserRole = "Quatefen Registered User";
                        break;
                    case (int)KHelper.KUserType.kDISTRIBUTOR:
                        strUserRole = "Quatefen Authorised Distributor";
                        break;
                }
                objParamXmlGen.fnAddParameter("strUserRole", strUserRole);

                //Calculate last login time..

                query = "SELECT last_login_details FROM user_master WHERE user_master_id=@user_master_id";
                // The user id goes in as a string parameter and is compared with user_master_id by
                // the database.
                command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@user_master_id", strUserID);
                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    strLastLoginDetails = reader["last_login_details"].ToString();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
                if (command != null)
                {
                    command.Dispose();
                    command = null;
                }
                objParamXmlGen.fnAddParameter("strLastSuccessfulLogin", strLastLoginDetails);


                //Resellers - if this is admin -or distributor- then go and fetch....... all the resellers and calculate and do conflict handling.... here
                String strListOfResellers = "";
                // For an administrator or distributor, strListOfResellers collects the user's
                // direct, undeleted resellers and then the user's own id. Resellers 11 and 12
                // under distributor 5 give "11,12,5" and a reseller count of 2.
                if (nRoleID == (int)KHelper.KUserType.kADMINISTRATOR || nRoleID == (int)KHelper.KUserType.kDISTRIBUTOR)
                {
                    query = "SELECT * FROM user_master WHERE deleted=false AND owner_id=@owner_id AND user_type=" + MySqlHelper.EscapeString(((int)KHelper.KUserType.kRESELLER).ToString());
                    command = new MySqlCommand(query, connection);
                    command.Parameters.AddWithValue("@owner_id", nUserID);
                    reader = command.ExecuteReader();
                    int nResellercount = 0;
                    while (reader.Read())
                    {
                        nResellercount++;
                        strListOfResellers += reader["user_master_id"].ToString() + ",";
                    }
                    strListOfResellers += nUserID.ToString() + ",";
                    // The list always holds at least the user's own id here, so the trimmed text
                    // is never empty when it is used in the IN clause below.
                    if (!string.IsNullOrEmpty(strListOfResellers))
                    {
                        strListOfResellers = strListOfResellers.TrimEnd(',');
                    }

                    strNoOfResellers = nResellercount.ToString();
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    if (command != null)
                    {
                        command.Dispose();
                        command = null;
                    }

                    objParamXmlGen.fnAddParameter("strNoOfResellers", strNoOfResellers);

                }
                else
                {
                    //if he isnt an admin...
                    objParamXmlGen.fnAddParameter("strNoOfResellers", "NA");
                }


                if (nRoleID == (int)KHelper.KUserType.kADMINISTRATOR || nRoleID == (int)KHelper.KUserType.kRESELLER || nRoleID == (int)KHelper.KUserType.kDISTRIBUTOR)
                {
                    if (nRoleID == (int)KHelper.KUserType.kADMINISTRATOR)
                    {
                        query = "SELECT count(*) as C FROM user_master WHERE deleted=false AND user_type=" + MySqlHelper.EscapeString(((int)KHelper.KUserType.kCORPORATE_USER_TYPE).ToString());
                    }
                    else if (nRoleID == (int)KHelper.KUserType.kDISTRIBUTOR)
                    {
                        // A distributor's corporate count covers accounts owned by its resellers
                        // or by itself, using the id list built above.
                        query = "SELECT count(*) as C FROM user_master WHERE deleted=false AND user_type=" + MySqlHelper.EscapeString(((int)KHelper.KUserType.kCORPORATE_USER_TYPE).ToString()) + " AND owner_id in (" + strListOfResellers + ")";
                    }
                    else
                    {
                        query = "SELECT count(*) as C FROM user_master WHERE deleted=false AND user_type=" + MySqlHelper.EscapeString(((int)KHelper.KUserType.kCORPORATE_USER_TYPE).ToString()) + " AND owner_id=@owner_id";
                    }

                    command = new MySqlCommand(query, connection);
                    // @owner_id is bound for all three queries but is referenced only by the
                    // reseller query. The administrator count covers every undeleted corporate
                    // account.
                    command.Parameters.AddWithValue("@owner_id", nUserID);
                    reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        nNoOfCorpAccounts = reader["C"].ToString();
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    if (command != null)
                    {
                        command.Dispose();
                        command = null;
                    }

                    objParamXmlGen.fnAddParameter("strNoOfCorporateAccounts", nNoOfCorpAccounts);
                }
                else
                {
                    objParamXmlGen.fnAddParameter("strNoOfCorporateAccounts", "NA");
                }

                if (nRoleID == (int)KHelper.KUserType.kADMINISTRATOR || nRoleID == (int)KHelper.KUserType.kRESELLER)
                {
                    if (nRoleID == (int)KHelper.KUserType.kADMINISTRATOR)
                    {
                        // An administrator counts every undeleted individual account, and a
                        // reseller counts only the individual accounts it owns.
                        query =  "SELECT count(*) as C FROM user_master WHERE deleted=false AND user_type=" + MySqlHelper.EscapeString(((int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE).ToString());
                    }
                    else
                    {
                        query = "SELECT count(*) as C FROM user_master WHERE deleted=false AND user_type=" + MySqlHelper.EscapeString(((int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE).ToString()) + " AND owner_id=@owner_id";
                    }
                    
                    command = new MySqlCommand(query, connection);
                    command.Parameters.AddWithValue("@owner_id", nUserID);
                    reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        strNoOfIndividualAccounts = reader["C"].ToString();
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    if (command != null)
                    {
                        command.Dispose();
                        command = null;
                    }
                    objParamXmlGen.fnAddParameter("strNoOfIndividualAccounts", strNoOfIndividualAccounts);
                }
                else
                {
                    objParamXmlGen.fnAddParameter("strNoOfIndividualAccounts", "NA");
                }


                    //Domains...if this is a corporate...go fetch domains... and prepare the domain state
                    if (nRoleID == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                {
                    // The domains of a corporate user are collected first and the reader closed,
                    // because counting the identities needs further queries on the same
                    // connection.
                    query = "SELECT * FRom domains WHERE user_master_id=@user_master_id AND deleted=false";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.AddWithValue("@user_master_id", nUserID);
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DOMAIN_STATS objDomainStat = new DOMAIN_STATS();
                        objDomainStat.strDomainName = reader["domain"].ToString();
                        objDomainStat.strIdentityCount = "0";
                        objDomainStat.nDomainID = Convert.ToInt64(reader["domain_id"].ToString());
                        listdomains.Add(objDomainStat);

                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    for (int i = 0; i < listdomains.Count; i++)
                    {
                        DOMAIN_STATS objDomainstat = listdomains[i];
                        // A domain id of 0 is skipped and keeps its identity count of "0".
                        if (objDomainstat.nDomainID != 0)
                        {
                            // The identity count for a domain is the number of r_domain_keys rows
                            // for that domain whose key appears among this user's license_keys.
                            query = "select * from r_domain_keys where keys_id in (SELECT distinct keys_id from  license_keys WHERE user_master_id=@user_master_id order by keys_id) and domain_id=@domain_id";
                            command = new MySqlCommand(query, connection);
                            command.Parameters.Add("@domain_id", MySqlDbType.Int64).Value = objDomainstat.nDomainID;
                            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                            reader = command.ExecuteReader();

                            int nCount = 0;
                            while (reader.Read())
                            {
                                nCount++;
                            } 

                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }

                            objDomainstat.strIdentityCount = nCount.ToString();
                        }

                        // DOMAIN_STATS is a struct, so objDomainstat is a copy. Writing it back is
                        // what keeps the new count in the list; without it, every domain would
                        // still report "0".
                        listdomains[i] = objDomainstat;
                    }
                    if (command != null)
                    {
                        command.Dispose();
                        command = null;
                    }
                    //lets finally generate the xml string and fill it up in the generic paramater.
                    objParamXmlGen.fnAddParameter("strDomainsCount", listdomains.Count.ToString());

                    string strTempAllDomainsDetailsXML = "";

                    //lets build the xml
                    foreach (DOMAIN_STATS objstat in listdomains)
                    {
                        KParameterXmlGenerator tempXMLGen = new KParameterXmlGenerator();

                        tempXMLGen.fnAddParameter("name", objstat.strDomainName);
                        tempXMLGen.fnAddParameter("identity_count", objstat.strIdentityCount);
                        // Each domain becomes a "domain" element holding name and identity_count.
                        // These are joined and added under domain_details.
                        strTempAllDomainsDetailsXML += tempXMLGen.fnGetXml("domain");
                    }

                    objParamXmlGen.fnAddParameter("domain_details", strTempAllDomainsDetailsXML, false);
            }
                else
                {
                    objParamXmlGen.fnAddParameter("strDomainsCount", "0");
                }

                    //individual
                    if (nRoleID == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                {
                    // Undeleted keys with key_type 1 go into the individual identities list, which
                    // is listed only for individual users.
                    query = "select keysdata.email, keysdata.status from r_retail_users_keys, keysdata where user_master_id=@user_master_id AND r_retail_users_keys.keys_id=keysdata.keys_id AND keysdata.deleted=false and keysdata.key_type=" + MySqlHelper.EscapeString("1");
                    command = new MySqlCommand(query, connection);
                    command.Parameters.AddWithValue("@user_master_id", nUserID);
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        IDENTITY_DETAILS objIndiIdentity = new IDENTITY_DETAILS();
                        objIndiIdentity.email = reader["email"].ToString();
                        objIndiIdentity.status = reader["status"].ToString();
                        listIndividualIdentities.Add(objIndiIdentity);

                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    if (command != null)
                    {
                        command.Dispose();
                        command = null;
                    }

                    objParamXmlGen.fnAddParameter("strIndividualIdentitiesCount", listIndividualIdentities.Count.ToString());
                    string strIndividualIdentitiesXML = "";
                    //lets build the xml
                    foreach (IDENTITY_DETAILS objstat in listIndividualIdentities)
                    {
                        KParameterXmlGenerator tempXMLGen = new KParameterXmlGenerator();
                        tempXMLGen.fnAddParameter("email", objstat.email);
                        tempXMLGen.fnAddParameter("status", objstat.status);
                        strIndividualIdentitiesXML += tempXMLGen.fnGetXml("identity");
                    }
                    objParamXmlGen.fnAddParameter("individual_indentities", strIndividualIdentitiesXML, false);
                }
                else
                {
                    objParamXmlGen.fnAddParameter("strIndividualIdentitiesCount", "0");
                }

                if (nRoleID == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                {
                    // The same query with key_type 0 fills the corporate identities list for an
                    // individual user.
                    query = "select keysdata.email, keysdata.status from r_retail_users_keys, keysdata where user_master_id=@user_master_id AND r_retail_users_keys.keys_id=keysdata.keys_id AND keysdata.deleted=false and keysdata.key_type=" + MySqlHelper.EscapeString("0");
                    command = new MySqlCommand(query, connection);
                    command.Parameters.AddWithValue("@user_master_id", nUserID);
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        IDENTITY_DETAILS objCorpIdentity = new IDENTITY_DETAILS();
                        objCorpIdentity.email = reader["email"].ToString();
                        objCorpIdentity.status = reader["status"].ToString();
                        listCorporateIdentities.Add(objCorpIdentity);

                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    if (command != null)
                    {
                        command.Dispose();
                        command = null;
                    }

                    objParamXmlGen.fnAddParameter("strCorporateIdentitiesCount", listCorporateIdentities.Count.ToString());

                    string strCorporateIdentitiesXML = "";
                    //lets build the xml
                    foreach (IDENTITY_DETAILS objstat in listCorporateIdentities)
                    {
                        KParameterXmlGenerator tempXMLGen = new KParameterXmlGenerator();
                        tempXMLGen.fnAddParameter("email", objstat.email);
                        tempXMLGen.fnAddParameter("status", objstat.status);
                        strCorporateIdentitiesXML += tempXMLGen.fnGetXml("identity");
                    }
                    objParamXmlGen.fnAddParameter("corporate_indentities", strCorporateIdentitiesXML, false);
                }
                else
                {
                    objParamXmlGen.fnAddParameter("strCorporateIdentitiesCount", "0");
                }


                //list of messages
                objParamXmlGen.fnAddParameter("strMessageCount", listMessages.Count.ToString());
                // listMessages is never filled in this method, so strMessageCount is "0" and
                // messages_list is empty in every response.
                string strListOfMessages = "";
                foreach (string strText in listMessages)
                {
                    KParameterXmlGenerator tempXMLGen = new KParameterXmlGenerator();
                    tempXMLGen.fnAddParameter("text", strText);
                    strListOfMessages += tempXMLGen.fnGetXml("message");
                }
                objParamXmlGen.fnAddParameter("messages_list", strListOfMessages, false);


                // The user_details XML is wrapped in jalnofen_data and returned as a true "ok"
                // result.
                strFinalXMLData = "<jalnofen_data>" + objParamXmlGen.fnGetXml("user_details") + "</jalnofen_data>";
                strFinalXMLData = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", strFinalXMLData);
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strFinalXMLData;
        }


        /// <summary>
        /// DOMAIN_STATS holds one domain's name, database id and identity count as text while the
        /// summary is being built.
        /// </summary>
        private struct DOMAIN_STATS
        {
            public string strDomainName;
            public string strIdentityCount;
            public long nDomainID;
        };

        internal static string fnGetCompanyNameFromUserID(string strCorporateID, MySqlConnection connection)
        {
            string strReturnResult = "";
            MySqlCommand command = null;
            MySqlDataReader reader = null;

            try
            {
                // Returns the company name of the given user_master id, or an empty string when
                // there is no such row.
                string query = "SELECT user_master.company_name as company_name FROM user_master WHERE user_master.user_master_id=@user_master_id";
                command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@user_master_id", strCorporateID);
                reader = command.ExecuteReader();


                if (reader.Read())
                {
                    strReturnResult = reader["company_name"].ToString();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strReturnResult;
        }

        internal static string fnGetEmail1FromUserMasterID(string strUserMasterID, MySqlConnection connection)
        {
            string strReturnResult = "";
            MySqlDataReader reader = null;

            try
            {
                // Returns the email1 of the given user_master id, or an empty string when there is
                // no such row.
                string query = "SELECT email1 FROM user_master WHERE user_master_id=@user_master_id";
                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.AddWithValue("@user_master_id", strUserMasterID);
                reader = command.ExecuteReader();


                if (reader.Read())
                {
                    strReturnResult = reader["email1"].ToString();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

            }
            catch (Exception exp)
            {
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }


            return strReturnResult;
        }

        /// <summary>
        /// fnGenerate2faKey creates a new two-factor key for the login ID, stores it encrypted
        /// through TwoFactorFunctions, and returns the name of the file it produced.
        /// </summary>
        private string fnGenerate2faKey(string strXMLParameters)
        {
            try
            {
                string strFinalXMLData = string.Empty;
                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;

                // The token check comes before any key is generated, so a request without a live
                // token of this login ID changes nothing.
                if (!fnIsTokenOfLoginID(xmlParameters, strLoginID))
                {
                    return KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }

                string generatedKey = KHelperFunctions.TwoFactorFunctions.GenerateKey();

                // The key is encrypted with the IOSEXCHANGE constant before it is handed to
                // fnGenerate2FAKey for storage.
                string generatedKeyEncrypted = SymmIOS.Encrypt(generatedKey, KSecure.Constants.IOSEXCHANGE);

                string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string errorMsg = "";
                string strFileName = "";
                // On failure, the error message from fnGenerate2FAKey becomes the false result's
                // message.
                bool result = KHelperFunctions.TwoFactorFunctions.fnGenerate2FAKey(strCurrentFolder, strLoginID, generatedKeyEncrypted, out strFileName, out errorMsg);
                if (result)
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<jalnofen_data><filename>"+ strFileName+ "</filename></jalnofen_data>");
                }
                else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", errorMsg , "");
                }
               
                return strFinalXMLData;
            }
            catch (Exception exp)
            {
                // Exceptions are logged under this class's type name and then rethrown to
                // fnExecuteCommand.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs(GetType().Name, "Application", MethodBase.GetCurrentMethod().ToString(), exp,"");
                throw;
            }
         }

        /// <summary>
        /// fnValidateKey checks a one-time code for a login ID. It is the OTP gate used by LOGIN
        /// and LOGIN_WITH_OTP before fnLogin runs.
        /// </summary>
        public string fnValidateKey(string strXMLParameters)
        {
            string strFinalXMLData = string.Empty;
            try
            {

              
                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = "";
                string strOTP = "";
                string strDecOTP = "";

                if (xmlParameters.SelectSingleNode("/jalnofen/loginid") != null)
                {
                    strLoginID = xmlParameters.SelectSingleNode("/jalnofen/loginid").InnerText;
                }

                if (xmlParameters.SelectSingleNode("/jalnofen/OTP") != null)
                {
                    strOTP = xmlParameters.SelectSingleNode("/jalnofen/OTP").InnerText;
                    if (!string.IsNullOrEmpty(strOTP))
                    {
                        // The OTP arrives encrypted with the IOSEXCHANGE constant. A missing or
                        // empty OTP node leaves an empty code, which still goes to validation.
                        SymmIOS.Decrypt(strOTP, KSecure.Constants.IOSEXCHANGE, out strDecOTP);
                    }
                }
                

                string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string errorMessage = "";
                // The login ID is trimmed before validation, so surrounding spaces in the request
                // do not affect which account is checked.
                bool bResult = KHelperFunctions.TwoFactorFunctions.fnValidateOTP(strCurrentFolder, strDecOTP, strLoginID.Trim(), out errorMessage);
                if (bResult)
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "");
                }
                else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", errorMessage, "");
                }
            }
            catch (Exception exp)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp,"");
                throw;
            }
            return strFinalXMLData;
        }

        /// <summary>
        /// remove_2fa_key unpairs one device from the login ID's two-factor setup. It runs only
        /// when the request's token belongs to that login ID.
        /// </summary>
        private string remove_2fa_key(string strXMLParameters)
        {
            string strFinalXMLData = string.Empty;
            try
            {

                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = "";
                string strDeviceID = "";
                string strDecDeviceID = "";

                if (xmlParameters.SelectSingleNode("/parameters/loginid") != null)
                {
                    strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;
                }

                // The token must match before the device id is even read, so a foreign or missing
                // token gets ERROR_TOKEN_NOT_VALID and nothing is removed.
                if (!fnIsTokenOfLoginID(xmlParameters, strLoginID))
                {
                    return KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }

                if (xmlParameters.SelectSingleNode("/parameters/deviceid") != null)
                {
                    strDeviceID = xmlParameters.SelectSingleNode("/parameters/deviceid").InnerText;
                    if (!string.IsNullOrEmpty(strDeviceID))
                    {
                        // The device id arrives encrypted and is decrypted with the IOSEXCHANGE
                        // constant. An empty id is passed on as an empty string.
                        SymmIOS.Decrypt(strDeviceID, KSecure.Constants.IOSEXCHANGE, out strDecDeviceID);
                    }
                }


                string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string errorMessage = "";
                bool bResult = KHelperFunctions.TwoFactorFunctions.fnRemoveDevicefor2FA(strCurrentFolder, strLoginID.Trim(), strDecDeviceID, out errorMessage);
                if (bResult)
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "");
                }
                else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", errorMessage, "");
                }
            }
            catch (Exception exp)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp, "");
                throw;
            }
            return strFinalXMLData;
        }

        /// <summary>
        /// Get_Device_list_paired_for_2FA lists the login ID's paired devices as devinfo elements.
        /// An empty list returns false with "No device Registered".
        /// </summary>
        private string Get_Device_list_paired_for_2FA(string strXMLParameters)
        {
            string strFinalXMLData = string.Empty;
            try
            {

                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = "";

                if (xmlParameters.SelectSingleNode("/parameters/loginid") != null)
                {
                    strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;
                }
               

                string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string strFinalTempXML = "";
                string errorMessage = "";
                // errorMessage is filled by the lookup but not used afterwards. An empty list
                // produces the fixed "No device Registered" message instead.
                List<KHelperFunctions.deviceinfo> res = KHelperFunctions.TwoFactorFunctions.fnGetDevicesRegisteredForTwoFA(strCurrentFolder, strLoginID.Trim(),out errorMessage);
                if (res.Count > 0)
                {
                    foreach(KHelperFunctions.deviceinfo devinfo in res)
                    {
                        // Each device becomes one devinfo element with deviceid, devicename and
                        // twofatype, joined as raw text. Two devices give two devinfo elements
                        // side by side inside jalnofen_data.
                        strFinalTempXML += "<devinfo><deviceid>" + devinfo.deviceId + "</deviceid><devicename>" + devinfo.deviceName + "</devicename><twofatype>" + devinfo.twofatype + "</twofatype></devinfo>";
                    }
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<jalnofen_data>" + strFinalTempXML + "</jalnofen_data>");
                }else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "No device Registered", "");
                }
            }
            catch (Exception exp)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp, "");
                throw;
            }
            return strFinalXMLData;
        }

        /// <summary>
        /// send_otp_2fa sends a pairing OTP to the given phone for a token-verified login ID,
        /// reporting TwoFactorFunctions' result and error message.
        /// </summary>
        private string send_otp_2fa(string strXMLParameters)
        {
            string strFinalXMLData = string.Empty;
            try
            {

                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = "";
                string strPhone = "";
                string strPhoneDec = "";
                

                if (xmlParameters.SelectSingleNode("/parameters/loginid") != null)
                {
                    strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;
                }

                if (!fnIsTokenOfLoginID(xmlParameters, strLoginID))
                {
                    return KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }

                if (xmlParameters.SelectSingleNode("/parameters/phone") != null)
                {
                    strPhone = xmlParameters.SelectSingleNode("/parameters/phone").InnerText;
                    if (!string.IsNullOrEmpty(strPhone))
                    {
                        // The phone arrives encrypted with the IOSEXCHANGE constant. An empty
                        // phone node leaves an empty number for the send call.
                        SymmIOS.Decrypt(strPhone, KSecure.Constants.IOSEXCHANGE, out strPhoneDec);
                    }
                }

                string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string errorMessage = "";
                bool bResult = KHelperFunctions.TwoFactorFunctions.fnSendOTPfor2FAPairing(strCurrentFolder, strLoginID.Trim(), strPhoneDec, out errorMessage);
                if (bResult)
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "");
                }
                else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", errorMessage, "");
                }
            }
            catch (Exception exp)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp, "");
                throw;
            }
            return strFinalXMLData;
        }

        /// <summary>
        /// validate_otp_and_paire_device checks the pairing OTP and, only if it is valid, pairs the
        /// phone as an SMS device under the device id returned by that check.
        /// </summary>
        private string validate_otp_and_paire_device(string strXMLParameters)
        {
            string strFinalXMLData = string.Empty;
            try
            {

                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = "";
                string strOTP = "";
                string strOTPDec = "";
                string strPhone = "";
                string strPhoneTempDec = "";
                if (xmlParameters.SelectSingleNode("/parameters/loginid") != null)
                {
                    strLoginID = xmlParameters.SelectSingleNode("/parameters/loginid").InnerText;
                }

                if (!fnIsTokenOfLoginID(xmlParameters, strLoginID))
                {
                    return KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }

                if (xmlParameters.SelectSingleNode("/parameters/OTP") != null)
                {
                    strOTP = xmlParameters.SelectSingleNode("/parameters/OTP").InnerText;
                    if (!string.IsNullOrEmpty(strOTP))
                    {
                        SymmIOS.Decrypt(strOTP, KSecure.Constants.IOSEXCHANGE, out strOTPDec);
                    }
                }

                // This command reads "Phone" with a capital P, while send_otp_2fa reads "phone".
                // XPath is case-sensitive, so each request must use its own spelling.
                if (xmlParameters.SelectSingleNode("/parameters/Phone") != null)
                {
                    strPhone = xmlParameters.SelectSingleNode("/parameters/Phone").InnerText;
                    if (!string.IsNullOrEmpty(strPhone))
                    {
                        SymmIOS.Decrypt(strPhone, KSecure.Constants.IOSEXCHANGE, out strPhoneTempDec);
                    }
                }


                    string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string errorMessage = "";
                string strDeviceID = "";
                // A successful validation also supplies the device id used for pairing. On
                // failure, the validation message is returned and nothing is paired.
                bool bResult = KHelperFunctions.TwoFactorFunctions.fnValidateOTPfor2FAPairing(strCurrentFolder, strLoginID.Trim(), strOTPDec, out errorMessage, out strDeviceID);

                if (bResult)
                {
                    
                    string strError = "";
                    // The decrypted phone is passed twice, in the two slots before the device id.
                    // The type argument is fixed to "SMS".
                    bool pairresult = KHelperFunctions.TwoFactorFunctions.fnPairDevice(strCurrentFolder, strLoginID.Trim(), strPhoneTempDec, strPhoneTempDec, strDeviceID, "", out strError,"SMS");

                    if (pairresult)
                    {
                        strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true","","");
                    }else
                    {
                        strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", strError, "");
                    }
                }
                else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", errorMessage, "");
                }
            }
            catch (Exception exp)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp, "");
                throw;
            }
            return strFinalXMLData;
        }



        /// <summary>
        /// send_otp_on_mobile_for_login sends a login OTP for the login ID in /jalnofen/loginid. It
        /// needs no token, since it runs before the user has logged in.
        /// </summary>
        private string send_otp_on_mobile_for_login(string strXMLParameters)
        {
            string strFinalXMLData = string.Empty;
            try
            {

                System.Xml.XmlDocument xmlParameters = new XmlDocument();
                xmlParameters.LoadXml(strXMLParameters);
                string strLoginID = "";

                if (xmlParameters.SelectSingleNode("/jalnofen/loginid") != null)
                {
                    strLoginID = xmlParameters.SelectSingleNode("/jalnofen/loginid").InnerText;
                }


                string strCurrentFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder");
                string errorMessage = "";
                // The trimmed login ID alone selects where the OTP goes. Any failure text from
                // TwoFactorFunctions becomes the false result's message.
                bool bResult = KHelperFunctions.TwoFactorFunctions.fnSendOTPforAuthenticationWhileLogin(strCurrentFolder, strLoginID.Trim(), out errorMessage);
                if (bResult)
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", "");
                }
                else
                {
                    strFinalXMLData = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", errorMessage, "");
                }
            }
            catch (Exception exp)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), exp, "");
                throw;
            }
            return strFinalXMLData;
        }

    }
}
