/*
 * Answers login, configuration and invitation questions from MySQL tables for the manager side of
 * the service. fnGetLoginStatusWithManagerURL first asks fnCheckLoginFailure whether the login is
 * locked out. It then resolves the login through user_master or keysdata and, for a hybrid
 * corporate account, takes the manager URL from onsite_configuration. Two methods wrap an XML
 * fragment in a temporary root, append elements under its row_data node and strip the root again.
 * The rest read a password-manager email, an invitation text with its placeholders filled in, and
 * a corporate account's active identity emails, closing each reader before the next command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using ConfigReader;

using MySql.Data.MySqlClient;
using KHelperFunctions;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Function to check blocked,valid,etc
        /// </summary>
        /// <param name="strLoginID">As String.Cannot be Null</param>
        /// <param name="connection">As MySQLConnection.Should not be Null</param>
        /// <param name="strManagerURL">Out As String</param>
        /// <param name="strErrorMessage">As Out String</param>
        /// <returns>0 if the login is allowed, otherwise -1 (strErrorMessage is set where the reason is known)</returns>
        internal static Int32 fnGetLoginStatusWithManagerURL(string strLoginID, MySqlConnection connection,out string strManagerURL, out string strErrorMessage)
        {
            // nReturn starts at -1 and is set to 0 only on the paths that accept the login, so a
            // lockout, an unknown login or a rejected key status all return -1.
            int nReturn = -1;
            // The configured default URL is what the caller receives unless a hybrid corporate
            // account supplies its own manager_url further down.
            strManagerURL = fnGetConfigurationValueFor("manager_url", "https://manager.example");
            strErrorMessage = "";
            MySqlDataReader reader = null;
            MySqlCommand command = null;
            string query = "";
            try
            {
                long nuserMasterID = -1L;
                int nUserType = -1;
                bool bBlockedIDCheck = true;
                // A false result means the login is inside a lockout window or the check itself
                // failed; every lookup below is then skipped and -1 is returned with whatever
                // message the check wrote into strErrorMessage.
                bBlockedIDCheck = fnCheckLoginFailure(strLoginID, ref strErrorMessage, connection);
               
                if (bBlockedIDCheck)
                {
                    //remove stale entries also
                    query = "DELETE from authenticate_failures WHERE next_retry_time<@time";
                    command = new MySqlCommand(query, connection);
                    // Only rows whose next_retry_time lies more than 15 minutes before now are
                    // removed here, while fnCheckLoginFailure has already deleted every row whose
                    // retry time has passed.
                    DateTime time = DateTime.UtcNow.Subtract(new TimeSpan(0, 15, 0));
                    command.Parameters.Add("@time", MySqlDbType.DateTime).Value = time;
                    command.ExecuteNonQuery();

                    query = "SELECT * FROM user_master WHERE loginid=@loginid and deleted = false";
                    command = new MySqlCommand(query, connection);
                    command.Parameters.Add("@loginid", MySqlDbType.String).Value = strLoginID;
                    // Only the first matching row is read; if no row matches, both values stay at
                    // -1 and control goes to the keysdata branch below.
                    reader = command.ExecuteReader();
                    if (reader.Read())
                    {
                        nuserMasterID = Convert.ToInt64(reader["user_master_id"].ToString());
                        nUserType = Convert.ToInt32(reader["user_type"].ToString());

                    }
                    // The reader is closed before the next command because MySQL Connector/NET
                    // allows only one open reader per connection, and the next ExecuteReader would
                    // fail while this one is open.
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }

                    bool bUpdateResponseFields = false;
                    bool bIsCorporateUser = false;

                    // A user_master hit accepts the login at once. Individual users are then
                    // rechecked through their linked key and may be turned back to -1. Corporate
                    // users go on to the hybrid check, and any other user type simply returns 0.
                    if (!(nuserMasterID == -1 || nUserType == -1))
                    {
                        if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                        {
                            bUpdateResponseFields = true;
                        }
                        else if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                        {
                            bIsCorporateUser = true;
                        }
                        nReturn = 0;

                    }
                    else
                    {
                   
                            long nKeyID = -1;
                            long nKeyType = -1;
                            // A login that is not in user_master is looked up as an identity email
                            // in keysdata, again taking only the first row.
                            query = "SELECT * FROM keysdata WHERE email=@email and deleted=false";
                            command = new MySqlCommand(query, connection);
                            command.Parameters.Add("@email", MySqlDbType.String).Value = strLoginID;
                            reader = command.ExecuteReader();
                            if (reader.Read())
                            {
                                nKeyID = Convert.ToInt64(reader["keys_id"].ToString());
                                nKeyType = Convert.ToInt64(reader["key_type"].ToString());
                            }
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                            if (nKeyID != -1)
                            {
                                // Status 0 and 3 count as usable. 1 and 2 set the two message
                                // codes below, and any other value returns -1 with an empty
                                // message.
                                int nStatus = fnCheckStatusOfLoginID(strLoginID, connection);
                                if (nStatus == 0 || nStatus == 3)
                                {//All ok
                                    // Key type 1 accepts the login directly. Any other key type
                                    // resolves the owning corporate account, and nReturn stays -1
                                    // until the hybrid check below sets it.
                                    if (nKeyType == 1)
                                    {//individual user
                                        nReturn = 0;
                                    }
                                    else
                                    {// corporate user

                                        nuserMasterID = fnGetCorporateUserID(nKeyID.ToString(), connection);
                                        bIsCorporateUser = true;
                                    }
                                }
                                else
                                {
                                    nReturn = -1;
                                    if(nStatus == 1)
                                        strErrorMessage = "SIGNUP_REQUIRED";
                                    else if(nStatus == 2)
                                        strErrorMessage = "ACTIVATION_REQUIRED_FROM_ADMINISTRATOR";
                                }
                            }                          
                            else
                            {
                                // Neither user_master nor keysdata knows the login, so -1 is
                                // returned with an empty error message.
                                nReturn = -1;
                            }
                    }
                    if (bUpdateResponseFields)
                    {
                        // For an individual user, the first key linked through r_retail_users_keys
                        // is checked under the same status rules, using that key's email rather
                        // than the login ID.
                        query = "SELECT keysdata.keys_id,key_type,keysdata.status,keysdata.email from r_retail_users_keys,keysdata WHERE user_master_id = @user_master_id and r_retail_users_keys.keys_id=keysdata.keys_id";
                        command = new MySqlCommand(query, connection);

                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nuserMasterID;
                        reader = command.ExecuteReader();

                        long nKeyID2 = -1;
                        int nKeyType = -1;
                        string strStatus2 = "";
                        string strEmail = "";
                        if (reader.Read())
                        {
                            nKeyID2 = Convert.ToInt64(reader["keys_id"].ToString());
                            nKeyType = Convert.ToInt32(reader["key_type"].ToString());
                            strStatus2 = reader["status"].ToString();
                            strEmail = reader["email"].ToString();
                        }

                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }

                        // With no linked key found, the 0 set for the user_master hit stands
                        // unchanged.
                        if (nKeyID2 != -1)
                        {

                            int nStatus = fnCheckStatusOfLoginID(strEmail, connection);
                            if (nStatus == 0 || nStatus == 3)
                            {//All ok
                                // A key of type 1 keeps the login accepted; any other type hands
                                // the decision to its corporate account, as in the keysdata
                                // branch.
                                if (nKeyType == 1)
                                {//Master key
                                    nReturn = 0;
                                }
                                else
                                {
                                    nuserMasterID = fnGetCorporateUserID(nKeyID2.ToString(), connection);
                                    bIsCorporateUser = true;
                                }
                            }
                            else
                            {
                                nReturn = -1;
                                if (nStatus == 1)
                                    strErrorMessage = "SIGNUP_REQUIRED";
                                else if (nStatus == 2)
                                    strErrorMessage = "ACTIVATION_REQUIRED_FROM_ADMINISTRATOR";
                            }
                        }
                    }
                    // Reached from either branch once the login has resolved to a corporate
                    // user_master id, which may be -1 if fnGetCorporateUserID found none; then no
                    // row is read and bIsHybrid stays false.
                    if (bIsCorporateUser)
                    {
                        bool bIsHybrid = false;

                        query = "SELECT * from user_master WHERE user_master_id = @user_master_id";
                        command = new MySqlCommand(query, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nuserMasterID;
                        reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            // The column's text is parsed with Convert.ToBoolean; a missing row
                            // leaves the account treated as non-hybrid.
                            bIsHybrid = Convert.ToBoolean(reader["ishybrid"].ToString());
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }



                        // A hybrid account is accepted only if onsite_configuration has a row for
                        // it, whose manager_url then replaces the default; without a row, -1 is
                        // returned together with the default URL.
                        if (bIsHybrid)
                        {
                            query = "SELECT * from onsite_configuration WHERE user_master_id = @user_master_id";
                            command = new MySqlCommand(query, connection);
                            command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nuserMasterID;
                            reader = command.ExecuteReader();
                            if (reader.Read())
                            {
                                strManagerURL = reader["manager_url"].ToString();
                                nReturn = 0;
                            }
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }
                        else
                        {
                            // A non-hybrid corporate account is accepted with the configured
                            // default URL.
                            nReturn = 0;
                        }
                    }
                    
                }
               
            }
            catch (Exception)
            {
                // Database and conversion errors reach the caller unchanged; finally still closes
                // any reader left open.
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
            return nReturn;
        }
        /// <summary>
        /// Function to check the login failure
        /// </summary>
        /// <param name="strLoginID">As String.Cannot be Null</param>
        /// <param name="strErrorMessage">Ref As String</param>
        /// <returns>True if everything is ok.If the number of login failures is exceeded returns false.</returns>
        private static bool fnCheckLoginFailure(string strLoginID, ref string strErrorMessage, MySqlConnection connection)
        {
            // true lets the login proceed; a lockout or any exception in the check gives false.
            bool bResult = true;
            MySqlDataReader reader = null;
            MySqlCommand command = null;
            string query = "";
            bool bCloseConnection = false;
            try
            {
                // open own connection when none is given
                if (connection == null)
                {
                    string _connectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    
                    connection = fnMySqlConnection(_connectionString);
                    connection.Open();
                    bCloseConnection = true;
                }

                //remove stale entries also
                query = "DELETE from authenticate_failures WHERE next_retry_time<@time";
                command = new MySqlCommand(query, connection);
                // Every row whose retry time has already passed is deleted first, so an expired
                // lockout leaves no row behind and the login is let through.
                DateTime time = DateTime.UtcNow;
                command.Parameters.Add("@time", MySqlDbType.DateTime).Value = time;
                command.ExecuteNonQuery();


                query = "SELECT * from authenticate_failures WHERE loginid=@loginid";
                command = new MySqlCommand(query, connection);

                command.Parameters.Add("@loginid", MySqlDbType.String).Value = strLoginID;

                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    int nFailureCount = Convert.ToInt32(reader["failure_count"].ToString());
                    // Fewer than three recorded failures never block. At three or more, the
                    // remaining minutes decide: a next_retry_time 7.6 minutes ahead gives "try
                    // after 8 minutes", since Convert.ToInt32 rounds to the nearest whole number.
                    if (nFailureCount >= 3)
                    {
                        DateTime nextRetryDateTime = Convert.ToDateTime(reader["next_retry_time"]);
                        DateTime lastRetryDateTime = Convert.ToDateTime(reader["last_login_attempt_time"]);

                        // The stored retry time is compared with UtcNow, the same clock used by
                        // the delete above.
                        double numMins = nextRetryDateTime.Subtract(DateTime.UtcNow).TotalMinutes;
                        if (numMins > 0)
                        {
                            strErrorMessage = "Your login is blocked. Please try after " + Convert.ToInt32(numMins).ToString() + " minutes";
                            bResult = false;
                        }
                    }
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

            }
            catch (Exception ex)
            {
                // Any exception, such as a failed connection or an unparsable column, is logged
                // and blocks the login instead of being thrown.
                bResult = false;
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (bCloseConnection)
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection = null;
                    }
                }
            }
            return bResult;

        }

        /// <summary>
        /// Returns the fragment with eight add-on elements appended to its row_data node. The
        /// values come from the user_master row of the corporate account that owns the user's first
        /// linked key. When no key or account is found, they default to False, and allow_policy is
        /// always True.
        /// </summary>
        internal static String fnGetOtherAttributesAffectingConfiguration(String strRows,long nUserMasterID, MySqlConnection connection)
        {
            String strOut = strRows;
            
            MySqlDataReader reader = null;
            try
            {

                XmlDocument newxmldoc = new XmlDocument();
                // The fragment may hold several top-level elements, so a temporary root makes it
                // one well-formed document; it must contain a row_data element directly under that
                // root, because AppendChild below needs the node.
                newxmldoc.LoadXml("<dummy>" + strRows + "</dummy>");
                XmlNode parentNode = newxmldoc.SelectSingleNode("/dummy/row_data");


                bool bAddonsAllowDigitalSignature = false;
                bool bCorporateUserAddOnsAllowPolicy = true;
                bool bCorporateUserAddonsAllowOutlookOnlyMarkForEncryption = false;
                bool bCorporateUserAddonsAllowOutlookOnlyEnableAttachmentReview = false;
                bool bCorporateUserAddonsAllowOutlookOnlyEnableValidFrom = false;
                bool bCorporateUserAddonsAllowRevokeCapability = false;
                bool bCorporateUserAddonsAllowSecureSignCapability = false;
                bool bCorporateUserAddonsAllowAdditionalAuthenticationOption = false;


                long nCorporateUserID = -1;
                string query = "SELECT keys_id from r_retail_users_keys WHERE user_master_id=@user_master_id";

                MySqlCommand command = new MySqlCommand(query, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                reader = command.ExecuteReader();

                // Only the first linked key is used; a user with no linked key keeps every flag at
                // its default.
                if (reader.Read())
                {
                    nCorporateUserID = Convert.ToInt64(reader["keys_id"].ToString());
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }



                if (nCorporateUserID != -1)
                {
                    // A key that fnGetCorporateUserID cannot map to an account (-1) also keeps
                    // every default.
                    long nCorp_usermasterid = fnGetCorporateUserID(nCorporateUserID.ToString(), connection);
                    if (nCorp_usermasterid != -1)
                    {
                        query = "SELECT * FROM user_master where user_master_id=@user_master_id";
                        command = new MySqlCommand(query, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorp_usermasterid;
                        reader = command.ExecuteReader();

                        if (reader.Read())
                        {
                            // Each add-on column's text is parsed with Convert.ToBoolean, so a
                            // value it cannot parse throws and the exception reaches the caller.
                            bAddonsAllowDigitalSignature = Convert.ToBoolean(reader["addons_allow_digital_signature"].ToString());
                            bCorporateUserAddonsAllowOutlookOnlyMarkForEncryption = Convert.ToBoolean(reader["addons_allow_outlook_only_mark_for_encryption"].ToString());
                            bCorporateUserAddonsAllowOutlookOnlyEnableAttachmentReview = Convert.ToBoolean(reader["addons_allow_outlook_review_attachments_with_secondary_password"].ToString());
                            bCorporateUserAddonsAllowOutlookOnlyEnableValidFrom = Convert.ToBoolean(reader["addons_allow_outlook_valid_from_functionality"].ToString());
                            bCorporateUserAddonsAllowRevokeCapability = Convert.ToBoolean(reader["addons_allow_revoke_capability"].ToString());
                            bCorporateUserAddonsAllowSecureSignCapability = Convert.ToBoolean(reader["addons_allow_secure_sign_capability"].ToString());
                            bCorporateUserAddonsAllowAdditionalAuthenticationOption = Convert.ToBoolean(reader["addons_allow_additional_authentication_option"].ToString());
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                    }
                }

                //Allow Digital Sign
                XmlElement allowdigitalsigntag = newxmldoc.CreateElement("allow_digital_sign_setting");  //Allow Digital Sign
                // bool.ToString writes "True" or "False", so consumers of the fragment see
                // capitalised values.
                allowdigitalsigntag.InnerText = bAddonsAllowDigitalSignature.ToString();
                parentNode.AppendChild(allowdigitalsigntag);

                //Allow Policy
                XmlElement policytag = newxmldoc.CreateElement("allow_policy");  //Allow Policy
                policytag.InnerText = bCorporateUserAddOnsAllowPolicy.ToString();
                parentNode.AppendChild(policytag);


                //Allow Only Mark For Encryption
                XmlElement alloutlookonlymarkforencryptiontag = newxmldoc.CreateElement("corporate_user_addons_allow_outlook_only_mark_for_encryption");
                alloutlookonlymarkforencryptiontag.InnerText = bCorporateUserAddonsAllowOutlookOnlyMarkForEncryption.ToString();
                parentNode.AppendChild(alloutlookonlymarkforencryptiontag);

                
                //Enable Attchment Review
                XmlElement enableattachmentreviewtag = newxmldoc.CreateElement("corporate_user_addons_outlook_only_enable_attachment_review");
                enableattachmentreviewtag.InnerText = bCorporateUserAddonsAllowOutlookOnlyEnableAttachmentReview.ToString();
                parentNode.AppendChild(enableattachmentreviewtag);


                //Enable Valid From
                XmlElement enablevalidfromtag = newxmldoc.CreateElement("corporate_user_addons_outlook_only_enable_valid_from");
                enablevalidfromtag.InnerText = bCorporateUserAddonsAllowOutlookOnlyEnableValidFrom.ToString();
                parentNode.AppendChild(enablevalidfromtag);

                //Enable Allow Revoke Capability
                XmlElement allowrevokecapability = newxmldoc.CreateElement("corporate_user_addons_allow_revoke_capability");
                allowrevokecapability.InnerText = bCorporateUserAddonsAllowRevokeCapability.ToString();
                parentNode.AppendChild(allowrevokecapability);

                //Enable Allow Secure Sign Capability
                XmlElement allowsecuresigncapability = newxmldoc.CreateElement("corporate_user_addons_allow_secure_sign_capability");
                allowsecuresigncapability.InnerText = bCorporateUserAddonsAllowSecureSignCapability.ToString();
                parentNode.AppendChild(allowsecuresigncapability);

                //Allow Additional Authentication Option
                XmlElement allowadditionalauthenticationoption = newxmldoc.CreateElement("corporate_user_addons_allow_additional_authentication_option");
                allowadditionalauthenticationoption.InnerText = bCorporateUserAddonsAllowAdditionalAuthenticationOption.ToString();
                parentNode.AppendChild(allowadditionalauthenticationoption);


                // InnerXml serialises the whole document; removing the wrapper tags as text leaves
                // the original top-level elements with the new children inside row_data.
                strRows = newxmldoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");

                strOut = strRows;

            }
            catch (Exception)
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
            return strOut;
        }


        /// <summary>
        ///  Get Xml Configuration specific data
        /// </summary>
        /// <param name="strRows">As String.Should not be null</param>
        /// <param name="connection">As MySQLConnection.Should not be null</param>
        /// <returns>Out As String.Returns the XmlData</returns>
        internal static String fnGetEmailManagerURL(String strRows, MySqlConnection connection )
        {
            String strOut = strRows;
            MySqlDataReader reader = null;

            try
            {
                XmlDocument newxmldoc = new XmlDocument();
                newxmldoc.LoadXml("<dummy>" + strRows + "</dummy>");
                XmlNode parentNode = newxmldoc.SelectSingleNode("/dummy/row_data");

                // The configured default is used when the fragment has no email element or the
                // email does not belong to a hybrid implementation.
                string strManagerURL = fnGetConfigurationValueFor("manager_url", "https://manager.example");

                // This test only guards the email lookup; row_data must still exist, since the
                // AppendChild below needs the node.
                if(parentNode != null && parentNode.SelectSingleNode("email")!=null)
                {
                    string strEmailInNode = parentNode.SelectSingleNode("email").InnerText;
                    {
                        //Check if it is hybrid configuration, if yes then get manager url from onsite_configuration
                        String strEmail_tmp = "";
                        String strDomain_tmp = "";
                        String strServerURL_tmp = "";
                        // An out argument is always assigned by the callee, so strManagerURL is
                        // overwritten even on a false result, which is why the configured default
                        // is read again in that case.
                        if (!fnIsHybridImplementation(strEmailInNode, out strManagerURL, out strEmail_tmp, out strDomain_tmp, out strServerURL_tmp))
                        {
                            strManagerURL = fnGetConfigurationValueFor("manager_url", "https://manager.example");
                        }
                    }
                }

                XmlElement managerurltag = newxmldoc.CreateElement("manager_url");  //Manager_url
                managerurltag.InnerText = strManagerURL;
                // The manager_url element is appended as the last child of row_data, after any
                // elements already there.
                parentNode.AppendChild(managerurltag);

                strRows = newxmldoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");

                strOut = strRows;
            }
            catch (Exception)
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
            return strOut;
        }
        /// <summary>
        ///  Get the email of the PasswordManagerservice
        /// </summary>
        /// <param name="nCorporateUserMasterID">As Long</param>
        /// <param name="strCorporateAdminEmail">As String</param>
        /// <param name="connection">As MySQLConnection</param>
        /// <returns>Out As String</returns>
        internal static String fnGetPasswordManagerEmailForCorporate(long nCorporateUserMasterID, String strCorporateAdminEmail, MySqlConnection connection)
        {
            String strPasswordManagerEmail = "";
            MySqlDataReader reader = null;
            String sQry = "";
            try
            {

                MySqlCommand command = null;

                sQry = "select passwordmanager_email from corporate_configurations where user_master_id=@user_master_id";
                command = new MySqlCommand(sQry, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nCorporateUserMasterID;
                reader = command.ExecuteReader();
                // No row, or a NULL column, leaves the email empty, which leads to the fallback
                // below.
                if ((reader.Read()) && (!DBNull.Value.Equals(reader["passwordmanager_email"])))
                {
                    strPasswordManagerEmail = reader["passwordmanager_email"].ToString();
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }


                // The result is either a stored email that passes KValidation.ValidateEmail or
                // strCorporateAdminEmail as given; the admin email itself is not validated.
                if(!string.IsNullOrEmpty(strPasswordManagerEmail))
                    {
                          if(!KValidation.ValidateEmail(strPasswordManagerEmail))
                                strPasswordManagerEmail = strCorporateAdminEmail;
                    }
                else
                                strPasswordManagerEmail = strCorporateAdminEmail;

                
            }
            catch (Exception)
            {
                // Errors are not thrown here: any failure in the query falls back to the corporate
                // admin email.
                strPasswordManagerEmail = strCorporateAdminEmail;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strPasswordManagerEmail;
        }
        /// <summary>
        ///  Gets the XML data
        /// </summary>
        /// <param name="strTag">As String</param>
        /// <param name="strXMLParameters">As String</param>
        /// <returns>As String</returns>
        internal static string fnGetXMLTagData(string strTag, string strXMLParameters)
        {
            String strReturn = "";
            try
            {
                if (!string.IsNullOrEmpty(strXMLParameters))
                {
                    // The tag is trimmed and matched case-insensitively, first occurrence only:
                    // tag " Name " in "<x><NAME>ab</name></x>" yields "ab". Tags carrying
                    // attributes, such as <name a='1'>, are not found.
                    string strTagToLookFor = "<" + strTag.Trim() + ">";
                    string strTagToCloseLookFor = "</" + strTag.Trim() + ">";

                    int nIndexStart = strXMLParameters.IndexOf(strTagToLookFor, StringComparison.OrdinalIgnoreCase);
                    if (nIndexStart != -1)
                    {
                        nIndexStart += strTagToLookFor.Length;
                        // The closing tag is searched from the start of the string, so if the
                        // first closing tag comes before the opening tag, nIndexEnd is not past
                        // nIndexStart and "" is returned; empty content also gives "".
                        int nIndexEnd = strXMLParameters.IndexOf(strTagToCloseLookFor, StringComparison.OrdinalIgnoreCase);
                        if (nIndexEnd != -1)
                        {
                            if (nIndexEnd > nIndexStart)
                            {
                                strReturn = strXMLParameters.Substring(nIndexStart, nIndexEnd - nIndexStart);
                                if (!string.IsNullOrEmpty(strReturn))
                                {
                                    // The value is escaped for MySQL first, then for XML. "&" is
                                    // replaced before "<" and ">" so their entities are not
                                    // escaped twice. Every "!" is dropped, so "a<b!" becomes
                                    // "a&lt;b".
                                    strReturn = MySqlHelper.EscapeString(strReturn);
                                    strReturn = strReturn.Replace("&", "&amp;");
                                    strReturn = strReturn.Replace("<", "&lt;");
                                    strReturn = strReturn.Replace(">", "&gt;");
                                    strReturn = strReturn.Replace("!", "");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return strReturn;
        }
        /// <summary>
        /// Get the URL of the WebService
        /// </summary>
        /// <returns>Out As String</returns>
        public static string fnGetManagerURL()
        {

            // The built-in default survives only if reading the setting throws; a null read
            // replaces it and null is returned.
            string strsURL = "https://manager.example/";
            try
            {
                strsURL = ConfigReader.ConfigReader.fnReadWebConfigData("manager_url");
                if (strsURL != null)
                {
                    if (!strsURL.EndsWith("/"))
                        strsURL += "/";
                }
            }
            catch (Exception)
            {
            }
            return strsURL;
        }
        /// <summary>
        /// Function to get the invitation text and replace its tags
        /// </summary>
        /// <param name="strWebURL"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        internal static String fnGetInviteTemplate(String strPersonSendingInviteEmail, String toEmail, String strWebURL, MySqlConnection connection)
        {
            // The built-in text is used when the sender has no corporate account or neither stored
            // template is found; all three templates share the $RECEIVER_EMAIL$, $SENDER_EMAIL$
            // and $WEBURL$ placeholders.
            String strInviteText =  "Welcome to Quatefen! - Incredibly easy to use email and document security solution.\r\n";
            strInviteText += "\r\n";
            strInviteText += "Your email $RECEIVER_EMAIL$ is invited to join the Quatefen security infrastructure. This invitation was sent by $SENDER_EMAIL$\r\n";
            strInviteText += "\r\n";
            strInviteText += "With this invitation, a Free Quatefen Identity has been created for you\r\n";
            strInviteText += "\r\n";
            strInviteText += "You are just one step away from using a world class content security solution.\r\n";
            strInviteText += "\r\n";
            strInviteText += "Copy and paste the following URL in a web browser to get started.\r\n";
            strInviteText += "\r\n";
            strInviteText += "$WEBURL$";
            strInviteText += "\r\n";
            strInviteText += "\r\n";
            strInviteText += "If you have any queries or any issues please email us at support@helpdesk.example. We will be happy to answer any of your queries.\r\n";


            MySqlDataReader reader = null;
            String sQry = "";
            try
            {
                // Only a sender whose email resolves to a corporate account (not -1) can get a
                // stored template.
                long nCorporateUserMasterID = fnGetCorporateUserIDFromEmail(strPersonSendingInviteEmail, connection);
                if (nCorporateUserMasterID != -1)
                {
                    string strCustomInviteText = "";

                    MySqlCommand command = null;

                    sQry = "SELECT * FROM corporate_configurations WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(sQry, connection);
                    command.Parameters.AddWithValue("@user_master_id", nCorporateUserMasterID);
                    reader = command.ExecuteReader();

                    // The account's own custom_invitation_email comes first; a NULL or empty value
                    // falls through to the master template.
                    if ((reader.Read()) && (!DBNull.Value.Equals(reader["custom_invitation_email"])))
                    {
                        strCustomInviteText = reader["custom_invitation_email"].ToString();
                    }

                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }

                    if(String.IsNullOrEmpty(strCustomInviteText))
                    {
                        //fetch the master invite template
                        sQry = "SELECT invitation_text_template FROM quatefen_configurations";
                        command = new MySqlCommand(sQry, connection);
                        reader = command.ExecuteReader();

                        if ((reader.Read()) && (!DBNull.Value.Equals(reader["invitation_text_template"])))
                        {
                            strCustomInviteText = reader["invitation_text_template"].ToString();
                        }

                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                    }

                    // If both stored templates are empty, the built-in text is kept.
                    if (!String.IsNullOrEmpty(strCustomInviteText))
                    {
                        strInviteText = strCustomInviteText;
                    }
                }

                // Placeholders are replaced in whichever template was chosen, every occurrence of
                // each: "Hi $RECEIVER_EMAIL$" with toEmail "a@b" gives "Hi a@b". A stored template
                // without placeholders is sent unchanged.
                strInviteText = strInviteText.Replace("$RECEIVER_EMAIL$", toEmail).Replace("$SENDER_EMAIL$",strPersonSendingInviteEmail).Replace("$WEBURL$", strWebURL);
                
            }
            catch (Exception)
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
            return strInviteText;
        }


        /// <summary>
        /// Function to return the list of active identities
        /// </summary>
        /// <param name="nCorporateUserMasterID"></param>
        /// <returns></returns>
        internal static List<String> fnGetActiveIdentities(long nCorporateUserMasterID, MySqlConnection connection)
        {
            // An account with no domains, or domains with no active keys, yields an empty list.
            List<String> lstActiveIdentities = new List<string>();
            MySqlDataReader reader = null;
            String sQry = "";
            try
            {
                List<long> lstDomains = new List<long>();
                MySqlCommand command = null;

                //Step 1 -  Get a list of all domains
                sQry = "SELECT domain_id from domains WHERE user_master_id=@user_master_id";
                command = new MySqlCommand(sQry, connection);
                command.Parameters.AddWithValue("@user_master_id", nCorporateUserMasterID);
                reader = command.ExecuteReader();
                // All domain ids are collected and the reader closed before the per-domain
                // queries, since only one reader may be open on the connection at a time.
                while (reader.Read())
                {
                    lstDomains.Add(Convert.ToInt64(reader["domain_id"].ToString()));
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                //Now get all the identities from the data base

                foreach (long nDomainID in lstDomains)
                {
                    // One query runs per domain, keeping only keys whose status is 'Active'.
                    // Emails appear in domain order and then in row order, and a key linked to two
                    // domains appears twice.
                    sQry = "SELECT keysdata.email from keysdata, r_domain_keys WHERE r_domain_keys.domain_id=@domain_id AND r_domain_keys.keys_id=keysdata.keys_id AND keysdata.status='Active'";
                    command = new MySqlCommand(sQry, connection);
                    command.Parameters.AddWithValue("@domain_id", nDomainID);
                    reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        lstActiveIdentities.Add(reader["email"].ToString());
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }




            }
            catch (Exception)
            {
                // Errors reach the caller; finally closes any reader left open by a failed query.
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
            return lstActiveIdentities;
            
        }
    }
}
