/*
 * Helpers around a MySQL user and key database. The largest routine creates an email identity for
 * a domain. It writes a keysdata row, generates and stores keys, links the row to a license and a
 * domain, and then either creates a user record directly or stores a temporary invitation
 * reference and sends a welcome email. All of those writes sit inside one transaction that is
 * committed only at the end. Other methods look up names, the domain's hybrid point URL, login and
 * email uniqueness, and account counts. Some of them take the caller's open connection and others
 * open and close their own from the configured connection string. The last methods turn the rows
 * of a data reader into a bracketed list of single-quoted key/value objects or into concatenated
 * XML row fragments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using MySql.Data.MySqlClient;
using System.Security.Cryptography;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Builds a complete HTML email body: a style block, a monospace body, a greeting
        /// paragraph, the message and a fixed sign-off. strMessage is appended verbatim with no
        /// HTML encoding, so markup in it is rendered as markup. An empty message yields just the
        /// greeting and the sign-off.
        /// </summary>
        public static string fnCreateGenericEmailBody(string strMessage)
        {
            string strEmailBody = "";
            strEmailBody = "<html>";
            strEmailBody += "<head>";
            strEmailBody += "    <style type=\"text/css\">";
            strEmailBody += "        .style1";
            strEmailBody += "        {";
            strEmailBody += "            text-align: center;";
            strEmailBody += "            font-weight: bold;";
            strEmailBody += "            color: #FF0000;";
            strEmailBody += "        }";
            strEmailBody += "    </style>";
            strEmailBody += "</head>";
            strEmailBody += "<body style=\"font-family: 'Courier New', Courier, monospace\">";
            strEmailBody += "";
            strEmailBody += "    <p>";
            strEmailBody += "        Hello,</p>";
            strEmailBody += "    <p>";
            // The caller's text lands between the greeting paragraph and the thank-you paragraph,
            // inside a paragraph opened just above it.
            strEmailBody += strMessage;
            strEmailBody += "    <p>";
            strEmailBody += "        Thank you,</p>";
            strEmailBody += "    <p>";
            strEmailBody += "        Quatefen</p>";
            strEmailBody += "";
            strEmailBody += "";
            strEmailBody += "</body>";
            strEmailBody += "</html>";
            return strEmailBody;
        }


        /// <summary>
        /// Creates an email identity under an existing domain and returns true only after the
        /// transaction is committed. It returns false without throwing when the domain is unknown,
        /// the insert yields no id, or key generation fails. It throws when a later step fails, and
        /// the finally block then rolls back. A non-empty strPasswordToBeConfigured, or
        /// bAutoCreateAccount, takes the direct account path. Otherwise the invitation path runs,
        /// and it is the only path that fills strTemporaryReference.
        /// </summary>
        public static bool fnDomainEmail_Insert(MySqlConnection connection, string strDomainAdministratorEmail, string strAdminPassword, string domainName, string email, bool allow_personal_configuration, string notes, string license_id, string user_master_id, out string strTemporaryReference, string strGroup = "DEFAULT GROUP", bool bAutoCreateAccount = false,string strPasswordToBeConfigured="")
        {
            bool bRetVal = false;
            MySqlCommand cmd = null;
            MySqlTransaction trans = null;
            MySqlDataReader reader = null;
            // The out parameter must be assigned on every path, so it starts empty; it stays empty
            // unless the invitation path stores a reference.
            strTemporaryReference = "";

            try
            {
            
             

                string strSQL = "";
                // Supplying a password forces the auto-create path, which skips the temporary hold
                // and the invitation email entirely.
                if (!String.IsNullOrEmpty(strPasswordToBeConfigured))
                {
                    bAutoCreateAccount = true;
                }

                // Only the first matching domain row is used. Its domain_id is needed later for
                // the r_domain_keys link.
                strSQL = "SELECT domain_id,user_master_id FROM domains WHERE domain like '" + MySqlHelper.EscapeString(domainName) + "'";
                cmd = new MySqlCommand(strSQL, connection); //	final check to make sure - does this domain with this reseller user master exist


                reader = cmd.ExecuteReader();

                // No matching domain means nothing has been written and no transaction was
                // started, so the method just returns false.
                if (reader.Read())
                {
                    string strDomainID = reader["domain_id"].ToString();
                    long lUserMasterID = Convert.ToInt64(reader["user_master_id"].ToString());


                    // The reader is closed before issuing the next command, because the connection
                    // serves only one open data reader at a time.
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }


                    // Default validity window: from the start of the current UTC day to the last
                    // second of the same calendar day one year later. It is overwritten below when
                    // the license row exists.
                    DateTime dtFrom = DateTime.UtcNow;
                    string strValidFrom = dtFrom.ToString("yyyy-MM-dd 00:00:00");   //	utc format
                    string strValidTo = dtFrom.AddYears(1).ToString("yyyy-MM-dd 23:59:59");

                    // When the license row exists, its start_date and days define the window
                    // instead. For example, days = 30 gives validfrom at midnight of start_date
                    // and validto at 23:59:59 of the thirtieth day after it.
                    strSQL = "SELECT * FROM corp_license WHERE license_id=@license_id";
                    cmd = new MySqlCommand(strSQL, connection);
                    cmd.Parameters.Add("@license_id", MySqlDbType.VarChar).Value = license_id;
                    reader = cmd.ExecuteReader();

                    if (reader.Read())
                    {
                        DateTime dtRetrievedStartingDate = KHelperFunctions.KHelper.fnConvertToDateTimeAsDateTime(reader["start_date"].ToString());
                        int iDays = Convert.ToInt32(reader["days"].ToString());

                        DateTime dtCorpLicenceEndDate = dtRetrievedStartingDate.AddDays(iDays);

                        strValidFrom = dtRetrievedStartingDate.ToString("yyyy-MM-dd 00:00:00"); 
                        strValidTo = dtCorpLicenceEndDate.ToString("yyyy-MM-dd 23:59:59"); 

                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }


                  


                    // The new row starts with key_type 0, status "Acceptance required", mode
                    // "Live", renew false, an empty lid, deleted false and invite_acceptance_phase
                    // true. The trailing SELECT LAST_INSERT_ID() in the same batch makes the
                    // reader return the new keys_id.
                    strSQL = "INSERT INTO keysdata (key_type,email,status,mode,validfrom,validto,renew,notes,lid,created,modified,deleted,invite_acceptance_phase,user_group) VALUES (0,'";

                    // Addresses are stored lowercased, so mixed-case input maps to the same stored
                    // email.
                    strSQL += MySqlHelper.EscapeString(email.ToLower()) + "','";

                    strSQL += MySqlHelper.EscapeString("Acceptance required") + "','";

                    //removed email notification, mode set to live for now
                    strSQL += MySqlHelper.EscapeString("Live") + "','";

                    strSQL += MySqlHelper.EscapeString(strValidFrom) + "','";

                    strSQL += MySqlHelper.EscapeString(strValidTo) + "',false,'";

                    strSQL += MySqlHelper.EscapeString(notes) + "','',UTC_TIMESTAMP,UTC_TIMESTAMP,false,true,'";

                    strSQL += MySqlHelper.EscapeString(strGroup) + "');SELECT LAST_INSERT_ID()";

                    // The transaction begins only after the read-only lookups. Every write from
                    // here on is kept only if the commit further down is reached.
                    trans = connection.BeginTransaction();
               
                    cmd = new MySqlCommand(strSQL, connection);
                    reader = cmd.ExecuteReader();



                    // If no id comes back, bRetVal stays false and the finally block rolls back
                    // the transaction.
                    if (reader.Read())
                    {

                        string strTempKeysID = reader[0].ToString();
                        // The reader is closed before the helper calls below, which use the same
                        // connection.
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                        string strTempEncryptionKey = "";
                        string strTempDecryptionKey = "";
                        string strKeyDateString = "";

                        //generate keys



                        List<LordaVel.Hybrid.ServiceAccountDetailsHybrid> lst = fnGetServiceAccountEmails(user_master_id + "_admin_no_email@quatefen.com",connection);

                        //add service account emails

                        LordaVel.Hybrid.ServiceAccountDetailsHybrid s = new LordaVel.Hybrid.ServiceAccountDetailsHybrid();
                        // An owner entry derived from user_master_id is added to the service
                        // account list, with its public key looked up by address, so
                        // fnGenerateKeys receives it together with the other service accounts.
                        s.strEmail = user_master_id + "_admin_no_email@quatefen.com";
                        s.strPublicKey = fnGetPublicKeyForEmailAddress(s.strEmail);
                        s.Owner = true;

                        lst.Add(s);

                        // On the invitation path the keys are generated against this placeholder
                        // instead of a real password.
                        string strGeneratedPassword = "PLACEHOLDER_UNUSABLE_PASSWORD";//we don't want people to login using this password

                        string strStatus = "Acceptance required";

                        // On the auto-create path, the supplied password is decrypted with the
                        // KSecure exchange constant. When decryption fails or no password was
                        // supplied, a random 15-character string is used. In both cases the keys
                        // row is marked Active instead of awaiting acceptance.
                        if (bAutoCreateAccount)
                        {
                            if (!String.IsNullOrEmpty(strPasswordToBeConfigured))
                            {
                                if (!KSecure.SymmIOS.Decrypt(strPasswordToBeConfigured, KSecure.Constants.IOSEXCHANGE, out strGeneratedPassword))
                                {
                                    strGeneratedPassword = KHelperFunctions.KHelper.fnRandomString(15, false);
                                }
                            }
                            else
                            {
                                strGeneratedPassword = KHelperFunctions.KHelper.fnRandomString(15, false);
                            }
                            strStatus = "Active";
                        }

                        // The keys come back through the out parameters. If generation fails,
                        // bRetVal is still false, so the method returns false and the finally
                        // block rolls back the keysdata insert.
                        if (fnGenerateKeys(out strTempEncryptionKey, out strTempDecryptionKey, out strKeyDateString, email, strGeneratedPassword, true, "", user_master_id,lst,bAutoCreateAccount))
                        {

                            //generate temporary reference

                            bRetVal = true;
                            //update keysdata table with keys
                            strSQL = "UPDATE keysdata SET keydate='" + MySqlHelper.EscapeString(strKeyDateString);
                            strSQL += "', encryptionkey='" + MySqlHelper.EscapeString(strTempEncryptionKey);
                            strSQL += "', decryptionkey='" + MySqlHelper.EscapeString(strTempDecryptionKey);
                            // An auto-created account has no invitation step, so
                            // invite_acceptance_phase is cleared to 0 in the same update.
                            if (bAutoCreateAccount)
                            {
                                strSQL += "', invite_acceptance_phase='0";
                            }
                            strSQL += "', status='" + MySqlHelper.EscapeString(strStatus);
                            strSQL +="',modified=UTC_TIMESTAMP";
                            // The update targets only the row inserted above, identified by the id
                            // read from LAST_INSERT_ID().
                            strSQL += " WHERE keys_id=" + MySqlHelper.EscapeString(strTempKeysID);



                            cmd = new MySqlCommand(strSQL, connection);
      

                            if (cmd.ExecuteNonQuery() == 1)
                            {
                                bRetVal = true;
                            }

                            // Invitation path: a 50-character random reference is stored in
                            // temporary_hold against the new keys_id together with the inviter's
                            // email (null becomes empty). It is also returned to the caller
                            // through strTemporaryReference.
                            if (bRetVal && !bAutoCreateAccount)
                            {
                                strTemporaryReference = KHelperFunctions.KHelper.fnRandomString(50, false);
                                strSQL = "INSERT INTO temporary_hold (keys_id, temporary_reference,inviteemail,created) VALUES (" + MySqlHelper.EscapeString(strTempKeysID) + ",'" + MySqlHelper.EscapeString(strTemporaryReference) + "','" + MySqlHelper.EscapeString(strDomainAdministratorEmail ?? "") + "',UTC_TIMESTAMP)";

                                cmd = new MySqlCommand(strSQL, connection);
                              
                                if (cmd.ExecuteNonQuery() == 1)
                                {
                                    bRetVal = true;
                                }
                            }

                            // Ties the new keys row to the license and to the domain found at the
                            // start. These two inserts do not alter bRetVal.
                            if (bRetVal)
                            {
                                //add the keysid and licenseid to the corp_license

                                strSQL = "INSERT INTO license_keys (license_id,user_master_id,keys_id) VALUES (@license_id,@user_master_id," + MySqlHelper.EscapeString(strTempKeysID) + ")";
                                cmd = new MySqlCommand(strSQL, connection);
                                cmd.Parameters.Add("@license_id", MySqlDbType.VarChar).Value = license_id;
                                cmd.Parameters.Add("@user_master_id", MySqlDbType.VarChar).Value = user_master_id;
                                cmd.ExecuteNonQuery();

                               

                                // allow_personal_configuration.ToString() yields True or False,
                                // which is placed unquoted in the SQL as a boolean literal.
                                strSQL = "INSERT INTO r_domain_keys (domain_id,keys_id,allow_personal_configuration) VALUES (" + MySqlHelper.EscapeString(strDomainID) + "," + MySqlHelper.EscapeString(strTempKeysID) + "," + MySqlHelper.EscapeString(allow_personal_configuration.ToString()) + ")";

                                cmd = new MySqlCommand(strSQL, connection);
                                cmd.ExecuteNonQuery();

                            }

                            if (bRetVal)
                            {
                                if (bAutoCreateAccount)
                                {
                                    //	Add in user master
                                    string user_master_temp_id = "";
                                    // Auto-create path: a user master row of the individual user
                                    // type is created for the email and bound to strTempKeysID.
                                    // The transaction is passed by ref, and the result becomes
                                    // bRetVal, so a failure here ends in the exception below and a
                                    // rollback.
                                    bRetVal = fnUserMaster_Insert(out user_master_temp_id, connection, ref trans, email, "", "", "", false, null, null, null, null, null, null, null, null, null, null, null, (int)KHelperFunctions.KHelper.KUserType.kINDIVIDUAL_USER_TYPE, null, -1, null, false, strTempKeysID);






                                }

                            }

                            // Invitation path: the reseller's logo URL and replacement target, the
                            // custom invite body and the inviter's display name are gathered
                            // before the welcome email is sent.
                            if (bRetVal && !bAutoCreateAccount)
                            {
                                string strURL = "";
                                string strToReplace = "";
                                fnGetResellerLogoURLAndURLToReplace(Convert.ToInt64(user_master_id), ref strToReplace, ref strURL, connection);

                                string strCustomizedEmailBody = fnGetCustomInviteEmail(strDomainAdministratorEmail, connection);

                                //this will be getting them site reseller, as the admin can't manage sub resellers yet.

                                string strName = fnGetNameFromUserMasterID(user_master_id,connection);


                                // The inviter shown in the email falls back to the administrator's
                                // email when the user master row has no name.
                                string strInvitersName = strDomainAdministratorEmail;
                                if (!String.IsNullOrEmpty(strName))
                                {
                                    strInvitersName = strName;
                                }

                                // Problems reading the hybrid setting are logged and swallowed, so
                                // the invitation is still sent with the inviter details unchanged.
                                try
                                {
                                    //Hybrid email.
                                    string strHybridURL = fnGetHybridURL(email,connection);
                                    if (!String.IsNullOrEmpty(strHybridURL))
                                    {
                                        Boolean boolUseHybridSMTPToSend = false;
                                        // The corporate configuration flag decides whether invites
                                        // go through the hybrid SMTP route; when no row exists it
                                        // stays false.
                                        strSQL = "SELECT use_hybrid_smtp_to_send_invites FROM corporate_configurations where user_master_id=@user_master_id";
                                        cmd = new MySqlCommand(strSQL, connection);
                                        cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = user_master_id;

                                        reader = cmd.ExecuteReader();

                                        if (reader.Read())
                                        {
                                            boolUseHybridSMTPToSend = Convert.ToBoolean(reader["use_hybrid_smtp_to_send_invites"].ToString());
                                        }

                                        if (reader != null)
                                        {
                                            reader.Close();
                                            reader = null;
                                        }

                                        // With hybrid SMTP sending, both the inviter's name and
                                        // the administrator's email are blanked before the email
                                        // is built.
                                        if (boolUseHybridSMTPToSend)
                                        {
                                            strInvitersName = "";//don't show this as it would result in email going into spam
                                            strDomainAdministratorEmail = "";
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (reader != null)
                                    {
                                        reader.Close();
                                        reader = null;
                                    }
                                    //can't invite users using the hybrid SMTP
                                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("JALNOFENService","Application",System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex);
                                }

                                


                                // The hybrid URL is looked up again here and passed to the mailer.
                                // Whether the send succeeds decides whether the whole creation is
                                // committed.
                                if (KHelperFunctions.KMailManager.sendMail_WelcomeEmailToDomainEmailIdentity(email, strTemporaryReference, strDomainAdministratorEmail, strInvitersName, strCustomizedEmailBody, strToReplace, strURL, false,"", fnGetHybridURL(email,connection)))
                                {
                                    bRetVal = true;
                                }
                                else
                                {
                                    //failed to send welcome email
                                    bRetVal = false;
                                    bRetVal = false;
                                }

                            }

                            // The transaction variable is set to null after Commit so that the
                            // finally block does not roll back committed work. The tracking record
                            // is written only after the commit.
                            if (bRetVal)
                            {
                                if (trans != null)
                                {
                                    trans.Commit();
                                    trans = null;
                                }

                                bRetVal = true;

                                bRetVal = true;

                                //tracking 
                                KHelperFunctions.EventTracking objNewIdentity = new KHelperFunctions.EventTracking("NEW IDENTITY", DateTime.UtcNow, email, "");
                                objNewIdentity.fnInsertEventTrackingRecordToDB(null);


                            }
                            else
                            {
                                // Reaching this branch means the update, the hold insert, the user
                                // creation or the email send failed. Throwing leaves the
                                // transaction uncommitted, and the finally block rolls it back.
                                Exception ex = new Exception("Message: Cannot send email to the user. Please contact the administrator");
                                throw ex;
                            }



                        }




                    }
                    else
                    {
                        // The insert returned no id; the pending transaction is rolled back in the
                        // finally block.
                        bRetVal = false;

                    }



                }
                else
                {
                    // The domain was not found, so nothing was written.
                    bRetVal = false;

                }






            }
            catch (Exception)
            {
                // Rethrowing with a bare throw keeps the original stack; the finally block still
                // runs first.
                throw;
            }
            finally
            {
                // Any path that did not reach the commit, whether through a false result or an
                // exception, has its writes rolled back here.
                if (trans != null)
                {
                    trans.Rollback();
                    trans = null;
                }


                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            return bRetVal;
        }


        /// <summary>
        /// Returns the user master's name, or an empty string when the row is missing or the name
        /// is NULL. Every exception is swallowed, including a non-numeric id failing
        /// Convert.ToInt64, and that also yields an empty string.
        /// </summary>
        public static string fnGetNameFromUserMasterID(string user_master_id, MySqlConnection connection)
        {
            string strRetVal = "";
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            string strSQL = "";
            try
            {

                strSQL = "SELECT name FROM user_master WHERE user_master_id=@user_master_id";

                cmd = new MySqlCommand(strSQL, connection);

                cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(user_master_id);

                reader = cmd.ExecuteReader();

                // The DBNull check turns a NULL name into the empty default instead of a value.
                if (reader.Read() && !DBNull.Value.Equals(reader["name"]))
                {

                    strRetVal = reader["name"].ToString();
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strRetVal;
        }


        /*
         * Returns empty string if not found
         * */
        public static string fnGetNameFromEmail(string strInviteEmail, MySqlConnection connection)
        {
            string strRetVal = "";
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            string strSQL = "";
            try
            {

                long lUserMasterID = fnGetUserMasterIDFromEmail(strInviteEmail,connection);

                strSQL = "SELECT name FROM user_master WHERE user_master_id=@user_master_id";

                cmd = new MySqlCommand(strSQL, connection);

                cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = lUserMasterID;

                reader = cmd.ExecuteReader();

                if (reader.Read() && !DBNull.Value.Equals(reader["name"]))
                {

                    strRetVal = reader["name"].ToString();
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return strRetVal;
        }

        /// <summary>
        /// Ignores the connection argument and opens and closes its own connection. The email's
        /// domain is extracted and trimmed, its reseller is found by exact match in domains, and
        /// that reseller's hybrid_point_url is read from onsite_configuration. The result is empty
        /// when the email is empty, no domain can be extracted, or either lookup finds no row.
        /// Exceptions propagate to the caller, and the call and its result are logged.
        /// </summary>
        public static string fnGetHybridURL(string email, MySqlConnection connectionNotUsed=null)
        {
            KHelperFunctions.KHelper.fnCaptureInfoToLogs("Getting hybrid URL for email:"+email);
            string strRetVal = "";
    
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            string strSQL = "";
            MySqlConnection connection=null;
            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnectionString);
                connection.Open();


                if (!String.IsNullOrEmpty(email))
                {
                    string strDomainName = fnExtractDomainFromEmail(email);
                    if(!String.IsNullOrEmpty(strDomainName))
                    {
                        // The value -1 marks "no domain row found" and skips the second query.
                        long lUserMasterIDReseller = -1;

                        //step 1 find the user master id of the reseller

                        strDomainName = strDomainName.Trim();
                        strSQL = "SELECT user_master_id from domains WHERE domain=@domain";
                        cmd = new MySqlCommand(strSQL, connection);
                        cmd.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomainName;
                        reader = cmd.ExecuteReader();
                        if (reader.Read())
                        {
                            lUserMasterIDReseller=Convert.ToInt64(reader["user_master_id"].ToString());
                        }
                        if(reader != null)
                        {
                            reader.Close();
                            reader=null;
                        }
                        //now get the hybrid point url

                        if(lUserMasterIDReseller != -1)
                        {
                            // Only the first configuration row for the reseller is read.
                            strSQL = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
                            cmd = new MySqlCommand(strSQL, connection);
                            cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = lUserMasterIDReseller;
                            reader = cmd.ExecuteReader();
                            
                            bool boolFound = reader.Read();

                            if (boolFound)
                            {
                                // A NULL hybrid_point_url becomes an empty string, because DBNull
                                // converts to an empty string.
                                strRetVal = reader["hybrid_point_url"].ToString();
                                
                            }
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }

                        
                    }
                }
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
                // The private connection is closed whether the lookup succeeded or threw.
                connection.Close();
            }

            KHelperFunctions.KHelper.fnCaptureInfoToLogs("Hybrid URL:" + strRetVal);
            return strRetVal;
        }

        /// <summary>
        /// Returns true when no non-deleted user has this loginid; deleted users do not block reuse
        /// of an id. Query errors propagate to the caller.
        /// </summary>
        public static bool fnIsLoginIDUnique(string strLoginID, MySqlConnection connection)
        {
            bool boolRetVal = false;
            MySqlDataReader dr = null;

            try
            {
                string strQuery = "SELECT user_master_id FROM user_master WHERE loginid='" + MySqlHelper.EscapeString(strLoginID) + "' and deleted=false";
                MySqlCommand cmd = new MySqlCommand(strQuery, connection);


                dr = cmd.ExecuteReader();

                // Only the presence of rows matters; the returned ids are never read.
                if (dr.HasRows)
                {
                    boolRetVal = false;
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                }
                else
                {
                    boolRetVal = true;
                }
            }
            catch (Exception)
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
            }

            return boolRetVal;
        }

        /// <summary>
        /// Returns true when a non-deleted user of type 4 has email1 equal to the trimmed address.
        /// Users of other types with the same address are not counted, and a null strEmail throws
        /// from Trim.
        /// </summary>
        public static bool fnDoesEmailAlreadyExistsInUserMaster(string strEmail, MySqlConnection connection)
        {
            bool boolRetVal = false;
            MySqlDataReader dr = null;

            try
            {
                string strQuery = "SELECT email1 FROM user_master WHERE email1='" + MySqlHelper.EscapeString(strEmail.Trim()) + "' and deleted=false and user_type=4";
                MySqlCommand cmd = new MySqlCommand(strQuery, connection);


                dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    boolRetVal = true;
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                }
                else
                {
                    boolRetVal = false;
                }
            }
            catch (Exception)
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
            }

            return boolRetVal;
        }

        /// <summary>
        /// Counts the non-deleted users of type 3 whose owner_id is the given reseller, using its
        /// own connection. The count is returned as a string and is "0" when nothing is read.
        /// </summary>
        public static string fnGetActiveCorporateAccounts(string strResellerID)
        {
            string strCountOfAccounts = "0";
            MySqlConnection connection = null;
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnectionString);
                connection.Open();

                string strQuery = "SELECT count(*) as c FROM user_master WHERE deleted=false AND user_type=3 AND owner_id=@owner_id";

                cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.Add("@owner_id", MySqlDbType.VarChar).Value = strResellerID;

                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    strCountOfAccounts = reader["c"].ToString();
                }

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


                if (connection != null)
                {
                    connection.Close();
                }

            }

            return strCountOfAccounts;
        }

        /// <summary>
        /// Same as the corporate count but for user type 4. The count is returned as a string, with
        /// "0" as the default.
        /// </summary>
        public static string fnGetActiveIndividualAccounts(string strResellerID)
        {
            string strCountOfAccounts = "0";
            MySqlConnection connection = null;
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnectionString);
                connection.Open();

                string strQuery = "SELECT count(*) as c FROM user_master WHERE deleted = false AND user_type=4 AND owner_id =@owner_id";

                cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.Add("@owner_id", MySqlDbType.VarChar).Value = strResellerID;

                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    strCountOfAccounts = reader["c"].ToString();
                }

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

                if (connection != null)
                {
                    connection.Close();
                }

            }

            return strCountOfAccounts;
        }

        private static string fnGetActiveCorporateAccountsForDistributor(string strUserID)
        {
            string strCountOfAccounts = "0";
            MySqlConnection connection = null;
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnectionString);
                connection.Open();

                string strResellerIDs = "";
                string strQuery = "SELECT user_master_id FROM user_master WHERE  user_type=" + 2.ToString() + " AND owner_id=@owner_id";
                cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.Add("@owner_id", MySqlDbType.VarChar).Value = strUserID;
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    strResellerIDs = strResellerIDs + reader["user_master_id"].ToString() + ",";
                }
                // The distributor's own id is appended as a parameter placeholder, which is bound
                // on the second command below.
                strResellerIDs = strResellerIDs + "@owner_id,";
                if (!String.IsNullOrEmpty(strResellerIDs))
                {
                    strResellerIDs = strResellerIDs.TrimEnd(',');
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                // The reseller ids come straight from the first query's results and are
                // concatenated into the IN list; only the distributor id is bound as a parameter.
                strQuery = "SELECT count(*) as c FROM user_master WHERE deleted=false AND user_type=3 AND owner_id IN (" + strResellerIDs + ")";

                cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.Add("@owner_id", MySqlDbType.VarChar).Value = strUserID;

                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    strCountOfAccounts = reader["c"].ToString();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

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

                if (connection != null)
                {
                    connection.Close();
                }

            }

            return strCountOfAccounts;
        }

        /// <summary>
        /// Returns the company_name of the given user master, or an empty string when there is no
        /// row or the value is NULL. Uses its own connection and propagates errors.
        /// </summary>
        public static string fnGetOwnerName(string strID)
        {
            string strCompanyName = "";
            MySqlConnection connection = null;
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnectionString);
                connection.Open();

                string strQuery = "SELECT company_name FROM user_master WHERE user_master_id =@user_master_id";

                cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.Add("@user_master_id", MySqlDbType.VarChar).Value = strID;

                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    strCompanyName = reader["company_name"].ToString();
                }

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

                if (connection != null)
                {
                    connection.Close();
                }

            }

            return strCompanyName;
        }

        /// <summary>
        /// Serializes every gss_usage row for the user, newest id first, into a bracketed list of
        /// objects. Every column becomes a single-quoted name/value pair, and NULL becomes an empty
        /// string. For example, one row with a=1 and b NULL gives [{'a':'1','b':''}], and no rows
        /// gives [].
        /// </summary>
        public static string fnGetGSGUsage(long user_master_id)
        {
            string strXMLData = "";
            MySqlConnection connection = null;
            MySqlCommand cmd = null;
            MySqlDataReader reader = null;
            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strConnectionString);
                connection.Open();

                string strQuery = "SELECT * FROM gss_usage WHERE user_master_id=@user_master_id order by gss_usage_id desc";

                cmd = new MySqlCommand(strQuery, connection);

                cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = user_master_id;

                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // A comma goes before every object except the first, separating the objects in
                    // the list.
                    if (!String.IsNullOrEmpty(strXMLData))
                    {
                        strXMLData = strXMLData + ",";//to ease our parsing on the client side
                    }

                    strXMLData = strXMLData + "{";
                    //start

                    for (int g = 0; g < reader.FieldCount; g++)
                    {
                        // Each object has just opened with "{", so the first field gets no leading
                        // comma and every later field gets one.
                        if (!strXMLData.EndsWith("{"))
                        {
                            strXMLData = strXMLData + ",";
                        }

                        if (!DBNull.Value.Equals(reader[g]))
                        {
                            strXMLData = strXMLData + "'" + reader.GetName(g) + "':'" + reader[g].ToString() + "'";
                        }
                        else
                        {
                            strXMLData = strXMLData + "'" + reader.GetName(g) + "':''";
                        }
                    }



                    //end
                    strXMLData = strXMLData + "}";


                }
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
                if (connection != null)
                {
                    connection.Close();
                }
            }

            // The brackets are added only after the connection is closed, so an empty result still
            // returns [].
            strXMLData = "[" + strXMLData + "]";

            return strXMLData;
        }

        /// <summary>
        /// Reads the reader to its end and turns each row into one row_data fragment built by
        /// KParameterXmlGenerator. The fragments are concatenated without a root element. NULL
        /// columns become empty values, and DateTime values are normalized to yyyy-MM-dd HH:mm:ss.
        /// The reader is left open for the caller to close, and a reader with no rows gives an
        /// empty string.
        /// </summary>
        public static string fnExtractRowsXMLFromReader(MySqlDataReader reader)
        {
            string strXmlReturnString = "";
            while (reader.Read())
            {
                KHelperFunctions.KParameterXmlGenerator param = new KHelperFunctions.KParameterXmlGenerator();


                for (int g = 0; g < reader.FieldCount; g++)
                {
                    string strColumnDataType = reader.GetDataTypeName(g);
                    string strColumnName = reader.GetName(g);


                    if (!DBNull.Value.Equals(reader[g]))
                    {
                        // The check matches on the runtime type name of the value, so only values
                        // materialized as System.DateTime are re-parsed and reformatted. Every
                        // other type goes through ToString below.
                        if (reader[g].GetType().Name.ToUpper() == "DATETIME")
                        {
                            DateTime dtParsedDate;
                            // The value is round-tripped through its string form under the current
                            // culture before being written in the fixed format.
                            if(DateTime.TryParse(reader[g].ToString(),out dtParsedDate))
                            {
                                param.fnAddParameter(strColumnName, dtParsedDate.ToString("yyyy-MM-dd HH:mm:ss"), true);

                            }
                            else
                            {
                                param.fnAddParameter(strColumnName, "", true);
                                //the date inside db is 0000-00-00 and hence we can't parse in c#
                            }
                           

                        }
                        else
                        {
                            param.fnAddParameter(strColumnName, reader[g].ToString(), true);

                        }
                    }
                    else
                    {
                        param.fnAddParameter(strColumnName, "", true);

                    }
                }

                strXmlReturnString = strXmlReturnString + param.fnGetXml("row_data");

            }
           
            return strXmlReturnString;

        }

        /// <summary>
        /// Behaves the same as the overload above, and additionally reports the number of rows read
        /// through lCount. The count is reset to zero first, so three rows give lCount = 3 and an
        /// empty reader gives 0.
        /// </summary>
        public static string fnExtractRowsXMLFromReader(MySqlDataReader reader, ref Int64 lCount)
        {
            string strXmlReturnString = "";
            lCount = 0;
            while (reader.Read())
            {
                // The row is counted before its columns are converted, so every row read
                // contributes one to lCount.
                lCount = lCount + 1;
                KHelperFunctions.KParameterXmlGenerator param = new KHelperFunctions.KParameterXmlGenerator();

               
                for (int g = 0; g < reader.FieldCount; g++)
                {
                    string strColumnDataType = reader.GetDataTypeName(g);
                    string strColumnName = reader.GetName(g);


                    if (!DBNull.Value.Equals(reader[g]))
                    {
                        // As in the other overload, only values whose runtime type is DateTime
                        // take the date-formatting branch.
                        if (reader[g].GetType().Name.ToUpper() == "DATETIME")
                        {
                            DateTime dtParsedDate;
                            if(DateTime.TryParse(reader[g].ToString(),out dtParsedDate))
                            {
                                param.fnAddParameter(strColumnName, dtParsedDate.ToString("yyyy-MM-dd HH:mm:ss"), true);

                            }
                            else
                            {
                                param.fnAddParameter(strColumnName, "", true);
                                //the date inside db is 0000-00-00 and hence we can't parse in c#
                            }
                           

                        }
                        else
                        {
                            param.fnAddParameter(strColumnName, reader[g].ToString(), true);

                        }
                    }
                    else
                    {
                        param.fnAddParameter(strColumnName, "", true);

                    }
                }

                strXmlReturnString = strXmlReturnString + param.fnGetXml("row_data");

            }
           
            return strXmlReturnString;

        }



        
    }
}
