/*
 * Checks whether an email is already taken, maps an email to its stored key files and keys,
 * decides whether an address belongs to an on-site (hybrid) installation, and creates 2048-bit RSA
 * key pairs. fnGenerateKeys is the main path. It asks fnIsHybridImplementation or
 * fnIsHybridImplementationForUserMasterID whether the owning user_master_id has an
 * onsite_configuration row. With such a row, key creation goes to a remote HybridTools web
 * service; without one, an RSACryptoServiceProvider is created in process. The key files are
 * written under the configured individual folder, with names built from the email and a UTC
 * timestamp. The keysdata encryptionkey and decryptionkey columns hold such file names, and the
 * fnGet* readers resolve them against that same folder. Helpers that are given a connection leave
 * it open, while those given null, and all three hybrid lookups, open and close their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Web.UI;
using System.Xml.Serialization;
using ConfigReader;
using KHelperFunctions;
using TalriTec.Common;
using MySql.Data.MySqlClient;
using GXKHandler;
using KSecure;
using System.Net.Mail;
using LordaVel.Hybrid;

namespace LordaVel
{
    /// <summary>
    /// Class containing support functions for Secure Service
    /// </summary>
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Returns true when no non-deleted user_master row of the given user_type has email1 equal
        /// to strEmail. A non-empty strUserID excludes that user's own row, so saving a user with
        /// an unchanged address still counts as unique; an empty strUserID compares against every
        /// row. The caller's connection is used and left open, only the reader is closed here, and
        /// any database error is rethrown to the caller.
        /// </summary>
        public static bool fnIsEmail1Unique(string strEmail, MySqlConnection connection, string strUserType, string strUserID = "")
        {
            bool bIsUnique = false;
            MySqlDataReader drData = null;
            try
            {
                string strQuery;
                // Two query texts are kept so that @user_master_id is added only when the query
                // actually refers to it; the same strUserID != "" test picks both the text and the
                // parameter.
                if (strUserID != "")
                    strQuery = "SELECT email1 FROM user_master WHERE user_master_id != @user_master_id AND email1=@email and deleted=false and user_type=@user_type";
                else
                    strQuery = "SELECT email1 FROM user_master WHERE email1=@email and deleted=false and user_type=@user_type";
                MySqlCommand mySqlCommand = new MySqlCommand(strQuery, connection);
                if (strUserID != "")
                    mySqlCommand.Parameters.AddWithValue("@user_master_id", strUserID);
                mySqlCommand.Parameters.AddWithValue("@email", strEmail);
                mySqlCommand.Parameters.AddWithValue("@user_type", strUserType);
                drData = mySqlCommand.ExecuteReader();
                // HasRows is enough to decide: any matching row makes the email a duplicate, and
                // the matched value itself is never read.
                if (drData.HasRows)
                {
                    bIsUnique = false;
                    // The reader is closed as soon as the answer is known; setting it to null
                    // keeps the finally block from closing it a second time.
                    if (drData != null)
                    {
                        drData.Close();
                        drData = null;
                    }
                }

                else
                {
                    bIsUnique = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Covers the unique path and any exception, where the reader is still open when
                // control reaches here.
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }
            }
            return bIsUnique;
        }

        /// <summary>
        /// Same pattern as fnIsEmail1Unique but against keysdata.email with no user type filter:
        /// true when no non-deleted keysdata row has this email, ignoring the row whose keys_id
        /// equals strKeysId when one is given. The caller's connection stays open and errors are
        /// rethrown.
        /// </summary>
        public static bool fnIsEmailUniqueInKeysData(string strEmail, MySqlConnection connection, string strKeysId = "")
        {
            bool bIsUnique = false;
            MySqlDataReader drData = null;
            try
            {
                string strQuery;
                // The keys_id exclusion lets an existing key record keep its own email when it is
                // updated; with an empty strKeysId every non-deleted row counts.
                if (strKeysId != "")
                    strQuery = "SELECT email FROM keysdata WHERE keys_id != @keys_id AND email=@email and deleted=false";
                else
                    strQuery = "SELECT email FROM keysdata WHERE email=@email and deleted=false";
                MySqlCommand mySqlCommand = new MySqlCommand(strQuery, connection);
                if (strKeysId != "")
                    mySqlCommand.Parameters.AddWithValue("@keys_id", strKeysId);
                mySqlCommand.Parameters.AddWithValue("@email", strEmail);
                drData = mySqlCommand.ExecuteReader();
                // Only the presence of a row matters, so the email column is never read from the
                // reader.
                if (drData.HasRows)
                {
                    bIsUnique = false;
                    if (drData != null)
                    {
                        drData.Close();
                        drData = null;
                    }
                }

                else
                {
                    bIsUnique = true;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }
            }
            return bIsUnique;
        }

        /// <summary>
        /// Generate keys
        /// </summary>
        /// <param name="strEncryptionKeyFileName">Encryption key file name</param>
        /// <param name="strDecryptionKeyFileName">Decryption key file name</param>
        /// <param name="strKeyDate">Key store date</param>
        /// <param name="strEmail">Email for which keys to  be generated</param>
        /// <param name="password">Passord</param>
        /// <param name="bCopyAdministratorKeySetAlso">Copy administrators keyset also?</param>
        /// <param name="strPasswordForAdministratorKeySet">Password for administrator keyset</param>
        /// <param name="strAdministratorsUserMasterID">Administrators user master id</param>
        /// <param name="lstSharedIdentities">List of shared identities</param>
        /// <returns>true for success</returns>
        public static bool fnGenerateKeys(out string strEncryptionKeyFileName, out string strDecryptionKeyFileName, out string strKeyDate, string strEmail, string password, bool bCopyAdministratorKeySetAlso = false, string strPasswordForAdministratorKeySet = "", string strAdministratorsUserMasterID = "", List<ServiceAccountDetailsHybrid> lstSharedIdentities = null, bool bAutoCreate = false)
        {
            // bRetStatus becomes true only after the local key files, and when requested the
            // administrator copies, have all been written. A failed hybrid call or a rejected
            // email returns false, while exceptions are rethrown.
            bool bRetStatus = false;
            string sAdministratorsEmail = "";
            // A corporate administrator is addressed by a synthetic email: the user master id
            // followed by a fixed no-email suffix, so id 42 gives "42" plus that suffix. The same
            // suffix is recognised further down to route the hybrid lookup by id instead of by
            // domain.
            if (!string.IsNullOrEmpty(strAdministratorsUserMasterID))
            {
                sAdministratorsEmail = strAdministratorsUserMasterID + "_admin_no_email@quatefen.com";
            }
                
            // The individual and administrator folders are joined to file names by plain
            // concatenation below, so the configured values must end with a path separator for the
            // files to land inside those folders.
            string strKeysBaseFolder = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder") as string;
            string strAdministratorsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder") as string;
            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder") as string;

            // The outputs are cleared before the try so that every return, including the failure
            // ones, leaves them assigned.
            strEncryptionKeyFileName = "";
            strDecryptionKeyFileName = "";
            string encryptionKeyBlob = "";
            string decryptionKeyBlob = "";
            strKeyDate = "";
            try
            {
                DateTime dt = DateTime.UtcNow;
                // One UtcNow reading feeds both forms, so strKeyDate and the timestamp inside the
                // file names always describe the same second. The file-name form swaps the date
                // and time separators for underscores.
                strKeyDate = dt.ToString("yyyy-MM-dd HH:mm:ss");
                string dateTimFileNamePart = dt.ToString("yyyy_MM_dd_HH_mm_ss");
                string strEmail2 = strEmail;
                // A '*' in the email is replaced by '#' only in the file names; the unchanged
                // email is still used for the hybrid lookup and is sent to the web service.
                strEmail2 = strEmail2.Replace("*", "#");
                // The names share one pattern: the email, then _DECRYPT_ or _ENCRYPT_, then the
                // timestamp, then .txt. Files for the same email therefore sort by creation time.
                strDecryptionKeyFileName = strEmail2 + "_DECRYPT_" + dateTimFileNamePart + ".txt";
                strEncryptionKeyFileName = strEmail2 + "_ENCRYPT_" + dateTimFileNamePart + ".txt";

                bool succeeded = true;
                string strHybridManagerurl = "";
                string strServicePoint = "";
                string strErrorData = "";
                string strManagerURL = "";
                bool bIsHybrid = false;
                // For a synthetic administrator address, the digits before the first underscore
                // are parsed as the user master id. A non-numeric prefix makes Convert.ToInt64
                // throw, and the outer catch rethrows it.
                if (strEmail.Contains("_admin_no_email@quatefen.com"))
                {
                    int nStartIndex = strEmail.IndexOf("_");
                    string sNumberStr = strEmail.Substring(0, nStartIndex);
                    Int64 nUserMasterID = Convert.ToInt64(sNumberStr);
                    bIsHybrid = fnIsHybridImplementationForUserMasterID(nUserMasterID, out strManagerURL, out strHybridManagerurl, out strServicePoint, out strErrorData);
                }
                else
                    bIsHybrid = fnIsHybridImplementation(strEmail, out strManagerURL, out strHybridManagerurl, out strServicePoint, out strErrorData);
                // Hybrid branch: the key pair is created on the on-site server, and only the
                // public key comes back to be stored here.
                if (bIsHybrid)
                {
                    // Normalises the hybrid point to the web service endpoint. A base URL with or
                    // without a trailing slash gets "/HybridTools.asmx" appended exactly once, and
                    // a URL already ending in .asmx, in any case, is used as is.
                    if (!strHybridManagerurl.ToLower().EndsWith(".asmx"))
                    {
                        if (!strHybridManagerurl.EndsWith("/"))
                        {
                            strHybridManagerurl = strHybridManagerurl + "/";
                        }
                        strHybridManagerurl = strHybridManagerurl + "HybridTools.asmx";
                    }

                    // The user's password is encrypted with the shared exchange constant before it
                    // leaves the process. The administrator keyset password is encrypted only when
                    // one was supplied and stays an empty string otherwise.
                    string sSecuredPassword = KSecure.SymmIOS.Encrypt(password, KSecure.Constants.IOSEXCHANGE);
                    string sSecuredAdminPassword = "";
                    if (!string.IsNullOrEmpty(strPasswordForAdministratorKeySet))
                        sSecuredAdminPassword = KSecure.SymmIOS.Encrypt(strPasswordForAdministratorKeySet, KSecure.Constants.IOSEXCHANGE);

                    int len = 0;
                    ServiceAccountDetailsHybrid[] sharedIdentityArray = null;
                    // When an administrator id was given, the administrator identity, with the
                    // public key read from its stored key file, is appended to the caller's
                    // lstSharedIdentities. The list passed in is therefore modified by this call.
                    if (!string.IsNullOrEmpty(sAdministratorsEmail))
                    {
                        ServiceAccountDetailsHybrid objAdminService = new ServiceAccountDetailsHybrid();
                        objAdminService.strEmail = sAdministratorsEmail;
                        objAdminService.strPublicKey = KSupportFunctions.fnGetPublicKeyForEmailAddress(sAdministratorsEmail);

                        lstSharedIdentities.Add(objAdminService);
                    }

                    // The web service works with an array, so the list is copied into one. A null
                    // list leaves sharedIdentityArray null and len at 0.
                    if (lstSharedIdentities != null)
                    {
                        len = lstSharedIdentities.Count;
                        sharedIdentityArray = new ServiceAccountDetailsHybrid[len];
                        lstSharedIdentities.CopyTo(sharedIdentityArray, 0);
                    }

                    bool ret = false;
                    // fnCheckKeysFolders reports through strErrorData. The value NEWFORMAT selects
                    // the XML command protocol, and anything else falls back to the typed
                    // fnGenerateKeys call. Both branches reset strErrorData, so this probe result
                    // is never logged as an error.
                    WebServiceCaller.fnCheckKeysFolders(out strErrorData, strHybridManagerurl);
                    if (strErrorData == "NEWFORMAT")
                    {
                        strErrorData = "";
                        string strIdentities = "";
                        // Builds the identities as an XML fragment with one identity element per
                        // entry, carrying the email, the base64-encoded public key and the Owner
                        // flag. A null array yields an empty fragment.
                        foreach (ServiceAccountDetailsHybrid sad in sharedIdentityArray ?? new ServiceAccountDetailsHybrid[0])
                        {
                            strIdentities = strIdentities + "<identity>";
                            strIdentities = strIdentities + "<strEmail>" + sad.strEmail + "</strEmail>";
                            strIdentities = strIdentities + "<strPublicKey>" + KHelperFunctions.KHelper.fnConvertToBase64(sad.strPublicKey) + "</strPublicKey>";
                            strIdentities = strIdentities + "<Owner>" + sad.Owner.ToString() + "</Owner>";
                            strIdentities = strIdentities + "</identity>";
                        }

                        // The key size is fixed at 2048, the same size as the local RSA path. The
                        // encrypted administrator keyset password is passed only on the older
                        // typed call in the else branch.
                        KParameterXmlGenerator kXMLParams = new KParameterXmlGenerator();
                        kXMLParams.fnAddParameter("strDecryptionKeyFileName", strDecryptionKeyFileName, true);
                        kXMLParams.fnAddParameter("strEncryptionKeyFileName", strEncryptionKeyFileName, true);
                        kXMLParams.fnAddParameter("strSecuredPassword", sSecuredPassword, true);
                        kXMLParams.fnAddParameter("nKeySize", "2048", true);
                        kXMLParams.fnAddParameter("bCopyAdministratorKeySetAlso", bCopyAdministratorKeySetAlso.ToString(), true);
                        kXMLParams.fnAddParameter("strAdministratorsUserMasterID", strAdministratorsUserMasterID, true);
                        kXMLParams.fnAddParameter("sharedidentities", strIdentities, false);
                        kXMLParams.fnAddParameter("bAutoCreate", bAutoCreate.ToString(), true);
                        kXMLParams.fnAddParameter("email", strEmail, true);

                        // The whole parameter XML is itself encrypted with the exchange constant
                        // and wrapped in a parameters element, then sent as the HYBRID
                        // GENERATE_KEYS command to the normalised endpoint.
                        string strKXML = kXMLParams.fnGetXml("jalnofen");

                        string ret1 = WebServiceCaller.fnExecuteCommand("HYBRID", "GENERATE_KEYS", "<parameters>" + KSecure.SymmIOS.Encrypt(strKXML, KSecure.Constants.IOSEXCHANGE) + "</parameters>", strHybridManagerurl);
                        KCommEventArgs objCommEventArgs = new KCommEventArgs();
                        // fnParseResult splits the response into the success flag and
                        // m_strResultData. That data is then loaded as XML with a return root, and
                        // LoadXml throws if it is not well-formed, which reaches the outer
                        // rethrow.
                        objCommEventArgs.fnParseResult(ret1);
                        ret = objCommEventArgs.m_bResult;
                        System.Xml.XmlDocument xmlResult = new XmlDocument();
                        xmlResult.LoadXml(objCommEventArgs.m_strResultData);
                        // The public key comes back base64-encoded under /return/strEncryptionKey.
                        // A missing node leaves encryptionKeyBlob empty, and that empty string is
                        // still written as the encryption file if the call reported success.
                        if (xmlResult.SelectSingleNode("/return/strEncryptionKey") != null)
                        {
                            string strTemp = xmlResult.SelectSingleNode("/return/strEncryptionKey").InnerText;
                            encryptionKeyBlob = KHelperFunctions.KHelper.fnConvertFromBase64(strTemp);
                        }
                        else
                            encryptionKeyBlob = "";

                        // A base64 error text from the server is decoded into strErrorData, so
                        // that the failure branch below logs a readable message.
                        if (xmlResult.SelectSingleNode("/return/strError") != null)
                        {
                            string strErr = xmlResult.SelectSingleNode("/return/strError").InnerText;
                            strErrorData = KHelperFunctions.KHelper.fnConvertFromBase64(strErr);
                        }
                        else
                            strErrorData = "";
                    }
                    else
                    {
                        strErrorData = "";
                        // Older server protocol: the same inputs, plus the administrator keyset
                        // password, go as typed arguments, and the public key and error text come
                        // back through out parameters.
                        ret = WebServiceCaller.fnGenerateKeys(strDecryptionKeyFileName, strEncryptionKeyFileName, sSecuredPassword, sSecuredAdminPassword, 2048, bCopyAdministratorKeySetAlso, strAdministratorsUserMasterID, sharedIdentityArray, out encryptionKeyBlob, out strErrorData, strHybridManagerurl);
                    }
                    // The flag is cleared after any hybrid call, so the administrator copy step
                    // below only runs for locally generated keys. That step wraps
                    // decryptionKeyBlob, which on this path holds only a marker.
                    bCopyAdministratorKeySetAlso = false;
                    if (ret)
                    {
                        // On success the local decryption file holds only a marker: the
                        // private-key signature start, the decryption file name and the signature
                        // end. The StartsWith check below recognises this marker and writes it
                        // without password encryption.
                        decryptionKeyBlob = KSecure.Constants.PRIVATEKEYSIGNATURE_START + strDecryptionKeyFileName + KSecure.Constants.PRIVATEKEYSIGNATURE_END;
                    }
                    else
                    {
                        // A hybrid failure is logged with the server's error text and a null
                        // exception. The method then returns false without throwing and writes no
                        // files.
                        KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, strErrorData);
                        succeeded = false;
                    }
                }
                else
                {
                    // A non-empty strErrorData here means the hybrid lookup rejected the email as
                    // invalid, so no local key is created and the method returns false.
                    if (strErrorData != "")
                    {
                        succeeded = false;
                    }
                    else
                    {
                        // A fresh 2048-bit RSA pair. ToXmlString(true) includes the private
                        // parameters for the decryption file, and ToXmlString(false) carries only
                        // the modulus and exponent for the encryption file.
                        RSACryptoServiceProvider key = null;
                        CspParameters p = new CspParameters(1);
                        p.Flags = System.Security.Cryptography.CspProviderFlags.NoPrompt;
                        p.ProviderName = "Microsoft Strong Cryptographic Provider";
                        key = new RSACryptoServiceProvider(2048);
                        decryptionKeyBlob = key.ToXmlString(true);
                        encryptionKeyBlob = key.ToXmlString(false);
                    }
                }
                if (succeeded)
                {
                    // A real private key is encrypted with the user's password before it is
                    // written, while the hybrid marker is written as is. This is the only
                    // difference in how the two paths store the decryption file.
                    string sEncryptedDecryptionKeyBlob = decryptionKeyBlob;

                    if (!decryptionKeyBlob.StartsWith(KSecure.Constants.PRIVATEKEYSIGNATURE_START))
                        sEncryptedDecryptionKeyBlob = KSecure.Symm.Encrypt(decryptionKeyBlob, password);

                    // StreamWriter creates or overwrites the file. Names are unique only to the
                    // second, so two generations for one email within the same second reuse the
                    // same two files.
                    using (StreamWriter sw = new StreamWriter(strIndividualsFolder + strDecryptionKeyFileName))
                    {
                        sw.Write(sEncryptedDecryptionKeyBlob.ToString());
                    }

                    using (StreamWriter sw = new StreamWriter(strIndividualsFolder + strEncryptionKeyFileName))
                    {
                        sw.Write(encryptionKeyBlob.ToString());
                    }

                    // Administrator copy, reached only on the local path: the private key is
                    // wrapped for the administrator and the listed identities, and the public key
                    // is duplicated into the administrator folder.
                    if (bCopyAdministratorKeySetAlso)
                    {
                        List<ServiceAccountDetails> lstKShareCommonSharedIDs = new List<ServiceAccountDetails>();
                        bool bPresent = false;
                        // Without an administrator id, the .gxk step is skipped and only the
                        // public key is copied to the administrator folder.
                        if (!string.IsNullOrEmpty(sAdministratorsEmail))
                        {
                            // Converts each hybrid identity to ServiceAccountDetails, carrying
                            // over email and public key and dropping Owner. Duplicate emails are
                            // removed with a case-insensitive match, keeping the first occurrence.
                            foreach (ServiceAccountDetailsHybrid sadh in lstSharedIdentities)
                            {
                                ServiceAccountDetails sah = new ServiceAccountDetails();
                                sah.strEmail = sadh.strEmail;
                                sah.strPublicKey = sadh.strPublicKey;

                                bPresent = false;
                                // A linear scan of the list built so far, so the whole dedupe is
                                // quadratic in the number of shared identities.
                                for (int i = 0; i < lstKShareCommonSharedIDs.Count; i++)
                                {
                                    if (lstKShareCommonSharedIDs[i].strEmail.Equals(sadh.strEmail, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        bPresent = true;
                                        break;
                                    }
                                }

                                if (bPresent == false)
                                    lstKShareCommonSharedIDs.Add(sah);
                            }

                            // The administrator identity is appended after the dedupe without
                            // being checked against the list, and it gets its public key through
                            // the same email-to-file lookup as any other address.
                            ServiceAccountDetails objAdminService = new ServiceAccountDetails();
                            objAdminService.strEmail = sAdministratorsEmail;
                            objAdminService.strPublicKey = KSupportFunctions.fnGetPublicKeyForEmailAddress(sAdministratorsEmail);           
                            lstKShareCommonSharedIDs.Add(objAdminService);

                            // Receives the unencrypted private key XML. The .gxk file takes the
                            // decryption file name with its extension swapped, so
                            // NAME_DECRYPT_TIME.txt becomes NAME_DECRYPT_TIME.gxk in the
                            // administrator folder. A false result throws, so the public key copy
                            // below is skipped, although the individual files above have already
                            // been written.
                            if (!KAdminGXKManager.fnCreateGXKForKeyWithIdentitiesInStringList(decryptionKeyBlob,
                                                                               sAdministratorsEmail,
                                                                               lstKShareCommonSharedIDs,
                                                                               Path.Combine(strAdministratorsFolder, Path.GetFileNameWithoutExtension(strDecryptionKeyFileName) + ".gxk"),
                                                                               ref strErrorData))
                            {
                                Exception ex = new Exception("Cannot generate key for administrator");
                                throw ex;
                            }
                        }
                        
                        // Same public key text as the individual encryption file, written under
                        // the same name into the administrator folder by plain concatenation.
                        using (StreamWriter sw = new StreamWriter(strAdministratorsFolder + strEncryptionKeyFileName))
                        {
                            sw.Write(encryptionKeyBlob.ToString());
                        }
                    }
                    bRetStatus = true;
                }
               
               
            }
            catch (Exception)
            {
                // Rethrown unchanged. Key files written before the exception remain on disk.
                throw;
            }

            return bRetStatus;
        }

        /// <summary>
        /// Returns the encryptionkey column of the first keysdata row whose email matches, or an
        /// empty string when there is no row. Errors are logged and also give an empty string,
        /// never an exception. Rows marked deleted are matched too, since the query has no deleted
        /// filter.
        /// </summary>
        private static string fnGetEncryptionFileName(string strEmailAddress, MySqlConnection connection = null)
        {
            string sEncFileName = "";
            MySqlDataReader drData = null;
            bool bCloseConnection = false;
            string str_query = "";
            MySqlCommand cmd_keys = null;
            try
            {
                // With no connection given, one is opened from the configured connection string.
                // bCloseConnection makes sure the finally block closes only a connection opened
                // here, never the caller's.
                if (connection == null)
                {
                    string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(strConnection);
                    connection.Open();
                    bCloseConnection = true;
                }

                str_query = "SELECT encryptionkey FROM keysdata where email=@email";
                cmd_keys = new MySqlCommand(str_query, connection);
                cmd_keys.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                drData = cmd_keys.ExecuteReader();
                // Only the first row is read. When several keysdata rows share an email, which
                // file name comes back depends on the order the database returns them in.
                if (drData.Read())
                {
                    sEncFileName = drData["encryptionkey"].ToString();
                }
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }
            }
            catch (Exception exception)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exception, "");
            }
            finally
            {
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }

                if (bCloseConnection)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return sEncFileName;
        }

        /// <summary>
        /// Mirror of fnGetEncryptionFileName for the decryptionkey column, with the same connection
        /// handling, first-row rule and logged-not-thrown errors.
        /// </summary>
        public static string fnGetDecryptionFileName(string strEmailAddress, MySqlConnection connection = null)
        {

            string sDecFileName = "";
            MySqlDataReader drData = null;
            bool bCloseConnection = false;
            string str_query = "";
            MySqlCommand cmd_keys = null;
            try
            {
                if (connection == null)
                {
                    string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(strConnection);
                    connection.Open();
                    bCloseConnection = true;
                }

                str_query = "SELECT decryptionkey FROM keysdata where email=@email";
                cmd_keys = new MySqlCommand(str_query, connection);
                cmd_keys.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                drData = cmd_keys.ExecuteReader();
                // An email without a keysdata row returns an empty string rather than failing.
                if (drData.Read())
                {
                    sDecFileName = drData["decryptionkey"].ToString();
                }
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }
            }
            catch (Exception exception)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exception, "");
            }
            finally
            {
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }

                if (bCloseConnection)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return sDecFileName;
        }

        /// <summary>
        /// Helper function to fetch the keys for particular email addresss.
        /// </summary>
        /// <param name="strEmailAddress"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string fnGetPublicKeyForEmailAddress(string strEmailAddress, MySqlConnection connection = null)
        {
            // Resolves the email to its encryption file name in keysdata, then reads the public
            // key from that file in the individual folder. The result is empty when there is no
            // row, an empty file name, or any error, which is logged.
            string sRetPubKey = "";
            MySqlDataReader drData = null;
            bool bCloseConnection = false;
            string str_query = "";
            MySqlCommand cmd_keys = null;
            try
            {
                if (connection == null)
                {
                    string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(strConnection);
                    connection.Open();
                    bCloseConnection = true;
                }

                string sPubKeyFileName = "";
                str_query = "SELECT encryptionkey FROM keysdata where email=@email";
                cmd_keys = new MySqlCommand(str_query, connection);
                cmd_keys.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                drData = cmd_keys.ExecuteReader();
                if (drData.Read())
                {
                    sPubKeyFileName = drData["encryptionkey"].ToString();
                }
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }

                // No store read is attempted without a file name. This is how an unknown email
                // ends with an empty public key, which fnGenerateKeys then passes along as the
                // administrator identity's key.
                if (!string.IsNullOrEmpty(sPubKeyFileName))
                {
                    // The folder is read from configuration each call. A missing value makes
                    // ToString throw, which the catch logs before the method returns an empty
                    // string.
                    string strPublicKeyFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString() ;
                    sRetPubKey = KeyManager.KeyHandler.fnReadPublicKeyFromStore(strPublicKeyFolder, sPubKeyFileName);                    
                }
            }
            catch (Exception exception)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exception, "");
            }
            finally
            {
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }

                if (bCloseConnection)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return sRetPubKey;
        }

        /// <summary>
        /// Helper function to fetch the keys for a particular email address.
        /// </summary>
        /// <param name="strEmailAddress">The email address for which to retrieve the keys</param>
        /// <param name="connection">Mysql connection object to use. Pass null if not using an existing connection object.</param>
        /// <returns></returns>
        public static string fnGetPrivateKeyForEmailAddress(string strEmailAddress, MySqlConnection connection = null)
        {
            // Same two-step lookup as fnGetPublicKeyForEmailAddress, but using the decryptionkey
            // file name and fnReadPrivateKeyFromStore. Errors are logged and give an empty string.
            string sRetPrivKey = "";
            MySqlDataReader drData = null;
            bool bCloseConnection = false;
            string str_query = "";
            MySqlCommand cmd_keys = null;
            try
            {
                if (connection == null)
                {
                    string strConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(strConnection);
                    connection.Open();
                    bCloseConnection = true;
                }

                string sPrivKeyFileName = "";
                str_query = "SELECT decryptionkey FROM keysdata where email=@email";
                cmd_keys = new MySqlCommand(str_query, connection);
                cmd_keys.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                drData = cmd_keys.ExecuteReader();
                if (drData.Read())
                {
                    sPrivKeyFileName = drData["decryptionkey"].ToString();
                }
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }

                // For a hybrid key the stored decryption file holds only the signature marker, so
                // whatever the store makes of that marker is what comes back.
                if (!string.IsNullOrEmpty(sPrivKeyFileName))
                {
                    string strPrivateKeyFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();                    
                    sRetPrivKey = KeyManager.KeyHandler.fnReadPrivateKeyFromStore(strPrivateKeyFolder, sPrivKeyFileName, false, null, null, null);
                }
            }
            catch (Exception exception)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), exception, "");
            }
            finally
            {
                if (drData != null)
                {
                    drData.Close();
                    drData = null;
                }

                if (bCloseConnection)
                {
                    connection.Close();
                    connection = null;
                }
            }
            return sRetPrivKey;
        }

        /// <summary>
        /// Function to determine whether on site Quatefen environment for a mail id exists or not.
        /// </summary>
        /// <param name="strEmail">Email to check</param>
        /// <param name="strManagerURL">Manager URL to Return</param>
        /// <param name="strHybridPoint">Hybrid Point to return</param>
        /// <param name="strServicePoint">Service point to return</param>
        /// <returns></returns>
        public static bool fnIsHybridImplementation(string strEmail, out string strManagerURL, out string strHybridPoint, out string strServicePoint, out string strError)
        {
            // Reports whether the email's owner has an onsite_configuration row and, if so,
            // returns its hybrid point, service point and manager URLs. The owner is the user
            // master id taken from a synthetic administrator address or found through the domains
            // table. An invalid email sets strError and returns false, while database errors are
            // rethrown after the connection is closed.
            bool bisonSiteImplementation = false;
            strManagerURL = "";
            strHybridPoint = "";
            strServicePoint = "";
            strError = "";
            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string strQuery = "";
            try
            {
                // A revoked address carries ".revoked." followed by more text. Everything from
                // that marker on is cut off, so the lookup uses the original address.
                if (strEmail.ToLower().Contains(".revoked."))
                {
                    int nStartIndex = strEmail.IndexOf(".revoked.");
                    strEmail = strEmail.Substring(0, nStartIndex);
                }
                // Only a validated address gets to the database. An invalid one is logged, and the
                // non-empty strError makes fnGenerateKeys stop without creating keys.
                if (KHelperFunctions.KValidation.ValidateEmail(strEmail))
                {
                    Int64 nUserMasterID = -1;
                    // For a synthetic administrator address, the digits before the first
                    // underscore become the owner id. Without an underscore the id stays -1, and
                    // the domain lookup below runs instead.
                    if (strEmail.ToLower().Contains("_admin_no_email@quatefen.com"))
                    {
                        int nStartIndex = strEmail.IndexOf("_");
                        if (nStartIndex != -1)
                        {
                            string sNumberStr = strEmail.Substring(0, nStartIndex);
                            nUserMasterID = Convert.ToInt64(sNumberStr);
                        }

                    }
                    string connectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(connectionString);
                    connection.Open();
                    // For an ordinary address the owner is the user master id registered for the
                    // part after '@' in domains. The query uses LIKE, so '%' or '_' in the domain
                    // act as wildcards, and only the first matching row is taken.
                    if (nUserMasterID == -1)
                    {
                        //Get Administrator for that domain
                        string sDomain = strEmail.Split(new char[] { '@' })[1];
                        strQuery = "SELECT user_master_id FROM domains WHERE domain like @domain";
                        command = new MySqlCommand(strQuery, connection);
                        command.Parameters.Add("@domain", MySqlDbType.Text).Value = sDomain.ToString();
                        reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            nUserMasterID = Convert.ToInt64(reader["user_master_id"].ToString());
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                    }
                    // With a known owner, an onsite_configuration row marks the email as hybrid
                    // and supplies the three URLs. No owner, or no row, returns false with empty
                    // outputs, which fnGenerateKeys treats as local generation.
                    if (nUserMasterID != -1)
                    {
                        strQuery = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
                        command = new MySqlCommand(strQuery, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                        reader = command.ExecuteReader();
                        // Only the first configuration row for the owner is read. The URLs are
                        // returned exactly as stored, and fnGenerateKeys appends the .asmx
                        // endpoint itself.
                        if (reader.Read())
                        {
                            strHybridPoint = reader["hybrid_point_url"].ToString();
                            strServicePoint = reader["service_point_url"].ToString();
                            strManagerURL = reader["manager_url"].ToString();
                            bisonSiteImplementation = true;
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }

                    }
                }
                else
                {
                    strError = "Passed email address is not valid: " + strEmail;
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, strError);
                    bisonSiteImplementation = false;
                }

            }
            catch (Exception)
            {
                // Rethrown after the finally block closes the reader and the connection this
                // method opened.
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
                    connection = null;
                }
            }
            return bisonSiteImplementation;
        }

        /// <summary>
        /// The same onsite_configuration lookup, keyed directly by a user master id. fnGenerateKeys
        /// uses it for synthetic administrator addresses. It opens and closes its own connection,
        /// never sets strError, and rethrows database errors.
        /// </summary>
        private static bool fnIsHybridImplementationForUserMasterID(Int64 nUserMasterIDForCorporateAdmin, out string strManagerURL, out string strHybridPoint, out string strServicePoint, out string strError)
        {
            bool bisonSiteImplementation = false;
            strManagerURL = "";
            strHybridPoint = "";
            strServicePoint = "";
            strError = "";
            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string strQuery = "";
            try
            {
                string connectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = KSupportFunctions.fnMySqlConnection(connectionString);
                connection.Open();
                
                strQuery = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
                command = new MySqlCommand(strQuery, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterIDForCorporateAdmin;
                reader = command.ExecuteReader();
                // A row means hybrid and fills the three URLs; no row returns false with empty
                // outputs.
                if (reader.Read())
                {
                    strHybridPoint = reader["hybrid_point_url"].ToString();
                    strServicePoint = reader["service_point_url"].ToString();
                    strManagerURL = reader["manager_url"].ToString();
                    bisonSiteImplementation = true;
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
                    connection = null;
                }
            }
            return bisonSiteImplementation;
        }

        /// <summary>
        /// The same hybrid lookup, starting from a login id: user_master gives the owner id, and
        /// onsite_configuration then gives the URLs. An empty or null login id logs an error, sets
        /// strError and returns false without opening a connection.
        /// </summary>
        internal static bool fnIsHybridImplementationForLoginID(string LoginID, out string strManagerURL, out string strHybridPoint, out string strServicePoint, out string strError)
        {
            bool bisonSiteImplementation = false;
            strManagerURL = "";
            strHybridPoint = "";
            strServicePoint = "";
            strError = "";
            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string strQuery = "";
            try
            {
                if (!string.IsNullOrEmpty(LoginID))
                {
                    string connectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = KSupportFunctions.fnMySqlConnection(connectionString);
                    connection.Open();
                    Int64 nUserMasterID = -1;
                    strQuery = "SELECT user_master_id FROM user_master WHERE loginid=@loginid";
                    command = new MySqlCommand(strQuery, connection);
                    command.Parameters.Add("@loginid", MySqlDbType.VarChar).Value = LoginID.ToString() ;
                    reader = command.ExecuteReader();
                    // An unknown login id leaves the id at -1, so the configuration query is
                    // skipped and the result is false with no error text.
                    if (reader.Read())
                    {
                        nUserMasterID = Convert.ToInt64(reader["user_master_id"].ToString());
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                    if (nUserMasterID != -1)
                    {
                        strQuery = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
                        command = new MySqlCommand(strQuery, connection);
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                        reader = command.ExecuteReader();
                        // Only the first configuration row counts, and it fills the same three
                        // URLs as fnIsHybridImplementation.
                        if (reader.Read())
                        {
                            strHybridPoint = reader["hybrid_point_url"].ToString();
                            strServicePoint = reader["service_point_url"].ToString();
                            strManagerURL = reader["manager_url"].ToString();
                            bisonSiteImplementation = true;
                        }
                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                    }
                }
                else
                {
                    strError = "Passed login id is not valid: " + LoginID;
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), null, strError);
                    bisonSiteImplementation = false;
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
                    connection = null;
                }
            }
            return bisonSiteImplementation;
        }

        /// <summary>
        /// Returns the keys_id held in temporary_hold for a temporary reference, but only when the
        /// matching keysdata row is still in the invite acceptance phase. No match gives an empty
        /// string, as does any error, which is logged rather than thrown. The caller's connection
        /// is used and left open.
        /// </summary>
        internal static string fnGetKeysIDForTref(string strTemporaryReference, MySqlConnection connection)
        {
            string strKeysID = "";
            MySqlDataReader reader = null;
            MySqlCommand command = null;
            try
            {
                // The join to keysdata enforces the invite phase, so a reference whose key has
                // left that phase resolves to an empty string, just like an unknown reference.
                string strQuery = "SELECT temporary_hold.keys_id FROM temporary_hold, keysdata WHERE temporary_hold.temporary_reference=@temporary_reference and keysdata.keys_id=temporary_hold.keys_id AND keysdata.invite_acceptance_phase=true";
                command = new MySqlCommand(strQuery, connection);
                command.Parameters.AddWithValue("@temporary_reference", strTemporaryReference);
                reader = command.ExecuteReader(); 
                if (reader.Read())
                {
                    strKeysID = reader["keys_id"].ToString();
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodInfo.GetCurrentMethod().ToString(), ex, "");
                // The result is reset on error, so a failure after the read still returns an empty
                // string instead of a partly obtained id.
                strKeysID = "";
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
            return strKeysID;
        }
    }
}
