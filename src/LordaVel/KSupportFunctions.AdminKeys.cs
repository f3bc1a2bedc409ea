/*
 * Creates and maintains the key material for administrator accounts.
 * fnMigrateAdminToNewAccountFormat first calls fnGenerateKeysForNewAdminAccount, which inserts a
 * keysdata row for a placeholder address built from the user master ID and creates its key pair.
 * It then calls fnGenerateGXKForAdminSecurityKeys, which builds GXK data for the keys in the
 * admin's domains, either locally through GXKHandler or, for hybrid users, through a gateway web
 * service. Finally it blanks user_master.pass. Keys the GXK step reports as unmerged are flagged
 * admin_needs_key in keysdata. fnGenerateAdminKeysIfThereIsARequest later finds a retail user's
 * flagged keys, decrypts each private key with that user's password, writes a GXK file and clears
 * the flag. fnTryOpeningKeyWithPassword tests a password against a stored private key and, on
 * success, writes any missing .symm and .symmsensi copies. Every method shares the caller's open
 * MySqlConnection, and exceptions raised inside each try block are caught there.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Caching;
using System.Collections.Generic;
using System.Reflection;
using MySql.Data.MySqlClient;
using KSecure;
using KHelperFunctions;
using ConfigReader;
using KeyManager;
using QuatefenShareCommon;
using ResourceMgr;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        /// <summary>
        /// Runs the migration in a fixed order: create the key row and key files, build the GXK,
        /// then clear the password. The order matters because the GXK step looks up the admin's
        /// keysdata row by strAdminEmail and reads the public key file named in it. The pass column
        /// is blanked only when both earlier steps report success. A GXK failure deletes the
        /// placeholder row and its physical keys, so a retry does not leave a second row for the
        /// same address, since the insert never checks for an existing one.
        /// </summary>
        public static void fnMigrateAdminToNewAccountFormat(long nUserMasterID, string strAdminEmail,
            string strPlainPassword, MySqlConnection connection)
        {
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string sqlStatement = "";

            try
            {
                //Create admin keys 
                if (fnGenerateKeysForNewAdminAccount(nUserMasterID, strPlainPassword, connection))
                {
                    //Now generate gxk for the admin key
                    if (fnGenerateGXKForAdminSecurityKeys(nUserMasterID, strAdminEmail, strPlainPassword, connection))
                    {
                        //We need to clear the password field in this case
                        //So that we can identify if this account is a new style account or old style
                        sqlStatement = "UPDATE user_master SET pass='', modified=@modified WHERE user_master_id=@user_master_id";
                        // An empty pass is the marker that identifies the account as using the new
                        // format, so this update must run only after the keys and the GXK exist.
                        command = new MySqlCommand(sqlStatement, connection);
                        // Uses UTC, which matches the UTC_TIMESTAMP values that the other
                        // statements in this file write.
                        command.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                        command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;

                        // The affected row count is not checked, so an unknown user master ID
                        // makes this a silent no-op.
                        command.ExecuteNonQuery();
                    }
                    else
                    {
                        //error generating gxk
                        string strError = "Cannot generate GXK for admin security keys admin user:" + nUserMasterID;
                        // Passes no exception object, only the message text, because this path is
                        // a reported failure and not an exception.
                        KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);

                        //Remove the added email address
                        string strFakeEmailAddress = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";

                        //Delete the physical
                        fnDeletePhysicalKeysRelatedToEmailAddress(strFakeEmailAddress, connection);

                        // Removes the keysdata row that fnGenerateKeysForNewAdminAccount inserted
                        // under the same placeholder address. The physical key files are removed
                        // just before it.
                        sqlStatement = "DELETE FROM keysdata WHERE email=@email";
                        command = new MySqlCommand(sqlStatement, connection);
                        command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strFakeEmailAddress;
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    //Error generating keys
                    string strError = "Cannot add email address for admin user:" + nUserMasterID;
                    // No cleanup runs here. When fnGenerateKeys reports failure,
                    // fnGenerateKeysForNewAdminAccount has already deleted the row it inserted.
                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                }
            }
            catch (Exception excep)
            {
                //Remove the added email address
                string strFakeEmailAddress = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";
                // Runs the same cleanup as the GXK failure branch, for an exception thrown at any
                // step, including after the keys were created. These calls sit outside any try
                // block, so if one of them throws, the exception reaches the caller and the log
                // call below does not run.
                fnDeletePhysicalKeysRelatedToEmailAddress(strFakeEmailAddress, connection);

                sqlStatement = "DELETE FROM keysdata WHERE email=@email";
                command = new MySqlCommand(sqlStatement, connection);
                command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strFakeEmailAddress;
                command.ExecuteNonQuery();

                // Logs only after the cleanup, using the user master ID as context.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), excep, "User LoginID: " + nUserMasterID);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
        }

        /// <summary>
        /// Collects the decryption key file names for GXK generation. In the default mode these are
        /// all keys linked to domains owned by the user. With bGenerateOnlyForAdminKey set, only
        /// the key rows stored under strAdminEmail are used. It reads the admin's public key file
        /// and encrypts the email, password and public key with SymmIOS under
        /// KSecure.Constants.IOSEXCHANGE. It then calls either the local KAdminGXKManager or, for a
        /// hybrid user, WebServiceCaller. Keys returned as unmerged are flagged
        /// admin_needs_key=true so fnGenerateAdminKeysIfThereIsARequest can process them later.
        /// Returns true when the generator reports success. On the local path, any error text also
        /// makes the result false.
        /// </summary>
        private static bool fnGenerateGXKForAdminSecurityKeys(long nUserMasterIDForCorporateAdmin, string strAdminEmail,
            string strAdminPassword, MySqlConnection connection, bool bGenerateOnlyForAdminKey = false)
        {
            bool bRetVal = false;
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string sqlStatement = "";

            try
            {
                // Stays false unless both hybrid checks below succeed.
                bool bIsHybrid = false;
                // This is the default. When the user is hybrid, it is replaced by the out argument
                // of fnIsHybridImplementationForUserMasterID.
                string strWebServiceUrl = fnGetConfigurationValueFor("manager_url", "https://manager.example");
                string strGatewayHandle = "";
                string strHandleNamespace = "";
                string strError = "";
                long nHybridImplementationID = -1;

                if (fnIsHybridUser(nUserMasterIDForCorporateAdmin, connection, out nHybridImplementationID))
                {
                    // Both checks must pass to choose the gateway path. A hybrid user whose
                    // implementation lookup fails falls back to local generation.
                    if (fnIsHybridImplementationForUserMasterID(nUserMasterIDForCorporateAdmin, out strWebServiceUrl, out strGatewayHandle, out strHandleNamespace, out strError))
                    {
                        bIsHybrid = true;
                    }
                }

                // This folder holds the per-key files. It supplies the admin's public key file
                // below and is the copy source in admin-only mode.
                string strDecryptionKeyFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
                List<string> keysIdList = new List<string>();

                // The three-way join returns a key once for each link to one of the user's
                // domains. With no DISTINCT, a key linked to two domains appears twice in
                // keysIdList.
                if (bGenerateOnlyForAdminKey == false)
                {
                    //Get the list of user keys that are accessible by this user
                    sqlStatement = @"SELECT keysdata.decryptionkey FROM domains, r_domain_keys, keysdata WHERE domains.user_master_id=@user_master_id AND domains.domain_id=r_domain_keys.domain_id and r_domain_keys.keys_id=keysdata.keys_id";
                    command = new MySqlCommand(sqlStatement, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterIDForCorporateAdmin;
                }
                else
                {
                    // Admin-only mode lists only the key rows stored under the admin's own
                    // address.
                    sqlStatement = "SELECT keysdata.decryptionkey FROM keysdata WHERE email=@email";
                    command = new MySqlCommand(sqlStatement, connection);
                    command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strAdminEmail;
                }
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // The decryptionkey column holds a file name. It is later combined with a
                    // folder path, not used as key text.
                    string strDecryptionKeyFile = reader["decryptionkey"].ToString();
                    keysIdList.Add(strDecryptionKeyFile);
                }

                // Closed before the next command runs, because a MySqlConnection allows only one
                // open data reader at a time.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                //Get public / private keys in the format xml
                string strUnsecuredDecryptionKey = "";
                string strUnsecuredPublicKey = "";

                // Only the first matching row is read. Despite the variable name,
                // strUnsecuredDecryptionKey receives the encryptionkey column, which is a file
                // name. The content of that file becomes strUnsecuredPublicKey.
                sqlStatement = "SELECT encryptionkey FROM keysdata WHERE email=@email";
                command = new MySqlCommand(sqlStatement, connection);
                command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strAdminEmail;
                reader = command.ExecuteReader();

                if (reader.Read())
                {
                    strUnsecuredDecryptionKey = reader["encryptionkey"].ToString();
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                // If there is no row or the column is empty, the public key stays empty and is
                // still encrypted and passed on.
                if (!String.IsNullOrEmpty(strUnsecuredDecryptionKey))
                {
                    string strDecryptionKeyFilePath = System.IO.Path.Combine(strDecryptionKeyFolder, strUnsecuredDecryptionKey);
                    using (StreamReader streamReader = new StreamReader(strDecryptionKeyFilePath))
                    {
                        strUnsecuredPublicKey = streamReader.ReadToEnd();
                    }
                }

                //Encrypt the parameters
                strAdminEmail = KSecure.SymmIOS.Encrypt(strAdminEmail, KSecure.Constants.IOSEXCHANGE);
                // After these assignments, the email, password and public key hold SymmIOS
                // ciphertext. Only these encrypted values go to either generator.
                strAdminPassword = KSecure.SymmIOS.Encrypt(strAdminPassword, KSecure.Constants.IOSEXCHANGE);
                strUnsecuredPublicKey = KSecure.SymmIOS.Encrypt(strUnsecuredPublicKey, KSecure.Constants.IOSEXCHANGE);

                //Fire the gateway account
                if (bIsHybrid == false)
                {
                    // This folder receives the locally generated admin key files and the copied
                    // admin key.
                    string strAdminKeyFolderPath = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();

                    //Copy the generated key to the admin keys folder. This ensures that by the time we call gxk generation, all the keys are ready
                    if (bGenerateOnlyForAdminKey && keysIdList.Count > 0)
                    {
                        // In admin-only mode only the first listed key is copied. The destination
                        // is deleted first because File.Copy without the overwrite flag throws if
                        // the file exists, while File.Delete does not throw for a missing file.
                        string strKeyFilePath = Path.Combine(strDecryptionKeyFolder, keysIdList[0]);
                        string strKeyFilePathForAdminDecryption = Path.Combine(strAdminKeyFolderPath, keysIdList[0]);
                        //Delete previous admin unmerggeed key
                        File.Delete(strKeyFilePathForAdminDecryption);
                        File.Copy(strKeyFilePath, strKeyFilePathForAdminDecryption);
                    }

                    // Filled by the generator, through the ref parameter, with the decryption key
                    // file names it could not merge.
                    List<string> unmergedkeys = new List<string>();
                    bRetVal = GXKHandler.KAdminGXKManager.fnGenerateGXKForAdminKey(keysIdList, strAdminPassword, strAdminEmail, strUnsecuredPublicKey, strAdminKeyFolderPath, ref unmergedkeys, ref strError);
                    // Builds an IN list with one parameter per key. For example, two keys give
                    // "(@decryptionkey0,@decryptionkey1)". The list is built only when at least
                    // one key is present, so it is never "()".
                    if(bRetVal &&  unmergedkeys.Count > 0)
                    {
                        //SET ADMIN_NEEDS_KEY=true IN KEYSDATA
                        string strDecryptionKeysList = "(";
                        command = new MySqlCommand();
                        command.Connection = connection;
                        int nKeyIndex = 0;
                        foreach (string strUnMergedDecryptionKey in unmergedkeys)
                        {
                            // A comma goes before every entry except the first. The first entry is
                            // detected by the list still being just "(".
                            if(strDecryptionKeysList != "(")
                            { 
                                strDecryptionKeysList += ",";
                            }
                            string strParamName = "@decryptionkey" + nKeyIndex;
                            nKeyIndex++;
                            strDecryptionKeysList += strParamName;
                            command.Parameters.Add(strParamName, MySqlDbType.VarChar).Value = strUnMergedDecryptionKey;
                        }
                        strDecryptionKeysList += ")";

                        sqlStatement = "UPDATE keysdata SET admin_needs_key=true WHERE decryptionkey in " + strDecryptionKeysList;
                        command.CommandText = sqlStatement;
                        command.ExecuteNonQuery();
                    }

                    // Any error text turns the result false, even after a reported success. The
                    // admin_needs_key update above has already run by this point.
                    if (!String.IsNullOrEmpty(strError))
                    {
                        KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                        bRetVal = false;
                    }
                }
                else
                {
                    // Copies the list into an array because the web service call takes a string
                    // array.
                    string[] keysList = new string[keysIdList.Count];
                    int nIndex = 0;
                    foreach(string strKey in keysIdList)
                    {
                        keysList[nIndex] = strKey;
                        nIndex++;
                    }
                    string[] unmergedKeysList = null;
                    // The gateway gets the admin-only flag itself. No file is copied on this path.
                    // Unlike the local path, a non-empty strError does not turn the result false
                    // here.
                    bRetVal = WebServiceCaller.fnGenerateGXKForAdminKey(keysList, strAdminPassword, strAdminEmail, strUnsecuredPublicKey, bGenerateOnlyForAdminKey,out unmergedKeysList, out strError, strGatewayHandle);
                    // The out array can come back null, so it is checked before its length.
                    if (bRetVal && unmergedKeysList != null && unmergedKeysList.Length > 0)
                    {
                        //SET ADMIN_NEEDS_KEY=true IN KEYSDATA
                        string strDecryptionKeysList = "(";
                        command = new MySqlCommand();
                        command.Connection = connection;
                        int nKeyIndex = 0;
                        foreach (string strUnMergedDecryptionKey in unmergedKeysList)
                        {
                            if (strDecryptionKeysList != "(")
                            {
                                strDecryptionKeysList += ",";
                            }
                            string strParamName = "@decryptionkey" + nKeyIndex;
                            nKeyIndex++;
                            strDecryptionKeysList += strParamName;
                            command.Parameters.Add(strParamName, MySqlDbType.VarChar).Value = strUnMergedDecryptionKey;
                        }
                        strDecryptionKeysList += ")";

                        sqlStatement = "UPDATE keysdata SET admin_needs_key=true WHERE decryptionkey in " + strDecryptionKeysList;
                        command.CommandText = sqlStatement;
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception excep)
            {
                // Returns whatever bRetVal held when the exception was thrown. That is false
                // unless the generator had already reported success, for example when the flagging
                // update fails.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), excep, "User master ID: " + nUserMasterIDForCorporateAdmin.ToString());
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Inserts a keysdata row for the placeholder address as an active, live user key. It then
        /// generates the key pair protected by the password and writes the key file names into that
        /// row. Returns true only after that update runs. If generation fails, the inserted row
        /// is removed again.
        /// </summary>
        private static bool fnGenerateKeysForNewAdminAccount(long nUserMasterID, string strPlainPassword, MySqlConnection connection)
        {
            bool bRetVal = false;
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string sqlStatement = "";

            try
            {
                //Generate key
                string strFakeEmailAddress = nUserMasterID.ToString() + "_admin_no_email@quatefen.com";
                // Validity runs from midnight at the start of today's UTC date to 23:59:59 on the
                // same calendar date ten years later. Both values are formatted as MySQL datetime
                // strings.
                DateTime dtNow = DateTime.UtcNow;
                string strValidFrom = dtNow.ToString("yyyy-MM-dd 00:00:00");
                string strValidTo = dtNow.AddYears(10).ToString("yyyy-MM-dd 23:59:59");

                //Insert into DATABASE
                sqlStatement = "INSERT INTO keysdata (";
                // The column order here must match the order of the values appended below.
                sqlStatement += "key_type,";
                sqlStatement += "email,";
                sqlStatement += "status,";
                sqlStatement += "mode,";
                sqlStatement += "validfrom,";
                sqlStatement += "validto,";
                sqlStatement += "renew,";
                sqlStatement += "notes,";
                sqlStatement += "lid,";
                sqlStatement += "created,";
                sqlStatement += "modified,";
                sqlStatement += "deleted,";
                sqlStatement += "invites_sent,";
                sqlStatement += "invite_acceptance_phase,";
                sqlStatement += "invited_by_keys_id";
                sqlStatement += ") VALUES (";
                // Values are concatenated into the SQL text rather than bound as parameters, so
                // each string goes through MySqlHelper.EscapeString. The email is lowercased
                // before it is stored.
                sqlStatement += ((int)(KGlobalConstants.KEY_TYPE_USER)).ToString() + ",";
                sqlStatement += "'" + MySqlHelper.EscapeString(strFakeEmailAddress.ToLower()) + "',";
                sqlStatement += "'" + MySqlHelper.EscapeString("Active") + "',";
                sqlStatement += "'" + MySqlHelper.EscapeString("Live") + "',";
                sqlStatement += "'" + MySqlHelper.EscapeString(strValidFrom) + "',";
                sqlStatement += "'" + MySqlHelper.EscapeString(strValidTo) + "',";
                sqlStatement += "false,";
                sqlStatement += "'',";
                sqlStatement += "'',";
                sqlStatement += "UTC_TIMESTAMP,";
                sqlStatement += "UTC_TIMESTAMP,";
                sqlStatement += "false,";
                // The invites and phase counters start at zero or false, and invited_by_keys_id is
                // stored as -1.
                sqlStatement += @"0,";
                sqlStatement += "false,";
                sqlStatement += "-1";
                // Both statements run as one command. LAST_INSERT_ID is tracked per connection, so
                // the value read back is the ID of this insert.
                sqlStatement += ");SELECT LAST_INSERT_ID()";

                command = new MySqlCommand(sqlStatement, connection);
                reader = command.ExecuteReader();

                // If no ID comes back, the method returns false and leaves the inserted row in
                // place.
                if (reader.Read())
                {
                    string strKeysID = reader[0].ToString();

                    // Closed before the UPDATE or DELETE below, which use the same connection.
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }

                    string Encryption_Key = "", Decryption_Key = "", sDateTime = "";
                    bool bIsOk = true;

                    // fnGenerateKeys is given the placeholder address and the plain password. Its
                    // out values are written into the new row below.
                    bIsOk = fnGenerateKeys(out Encryption_Key, out Decryption_Key, out sDateTime,
                        strFakeEmailAddress, strPlainPassword);

                    if (bIsOk)
                    {
                        //Update the generated keys
                        sqlStatement = "UPDATE keysdata SET keydate='" + MySqlHelper.EscapeString(sDateTime);
                        sqlStatement += "', encryptionkey='" + MySqlHelper.EscapeString(Encryption_Key);
                        sqlStatement += "', decryptionkey='" + MySqlHelper.EscapeString(Decryption_Key);
                        sqlStatement += "', key_type='" + MySqlHelper.EscapeString(((int)(KGlobalConstants.KEY_TYPE_USER)).ToString());
                        sqlStatement += "', status='" + MySqlHelper.EscapeString("Active") + "',modified=UTC_TIMESTAMP";
                        sqlStatement += " WHERE keys_id=" + MySqlHelper.EscapeString(strKeysID);

                        // keys_id is appended unquoted from the LAST_INSERT_ID string. key_type
                        // and status are written again with the same values the insert used.
                        command = new MySqlCommand(sqlStatement, connection);
                        command.ExecuteNonQuery();
                        // True is set only once the update has executed without throwing.
                        bRetVal = true;
                    }
                    else
                    {
                        // Key generation failed, so the new row is removed and no keysdata row is
                        // left without key file names.
                        sqlStatement = "DELETE FROM keysdata WHERE keys_id=@keys_id";
                        command = new MySqlCommand(sqlStatement, connection);
                        command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception excep)
            {
                // An exception returns false. A row inserted before the exception is not removed
                // here.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), excep, "User ID: " + nUserMasterID);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Tries opening a key with password
        /// </summary>
        internal static bool fnTryOpeningKeyWithPassword(string strEmailAddress, string strPlainPassword,
            string strKeysFolder, MySqlConnection connection)
        {
            bool bRetVal = false;
            MySqlCommand command = null;
            MySqlDataReader reader = null;
            string sqlStatement = "";
            string strDecryptionKeyFile = "";

            try
            {
                // Only the first row for the address is used. No row, or an empty decryptionkey,
                // leaves the result false.
                sqlStatement = "SELECT * from keysdata WHERE email=@email";
                command = new MySqlCommand(sqlStatement, connection);
                command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                reader = command.ExecuteReader();

                if (reader.Read())
                {
                    strDecryptionKeyFile = reader["decryptionkey"].ToString();
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                if (!String.IsNullOrEmpty(strDecryptionKeyFile))
                {
                    // The stored private key is decrypted with the supplied password. A wrong
                    // password or a failed read is expected to leave strUnsecuredDecryptionKey
                    // empty, which gives false.
                    string strPrivatekeyXml = KeyHandler.fnReadPrivateKeyFromStore(strKeysFolder, strDecryptionKeyFile);
                    string strUnsecuredDecryptionKey = "";
                    KSecure.Symm.Decrypt(strPrivatekeyXml, strPlainPassword, out strUnsecuredDecryptionKey);

                    if (!String.IsNullOrEmpty(strUnsecuredDecryptionKey))
                    {
                        //If decryption works with the password, password is right
                        if (fnCheckIfPrivateKeyIsValid(strUnsecuredDecryptionKey))
                        {
                            //Password is probably right
                            bRetVal = true;

                            // Once the password has opened the key, a .symm copy encrypted with
                            // SymmIOS under the plain password is written, but only if no such
                            // file exists yet. An existing copy is never replaced.
                            string strDecryptionKeyFileSymmIOS = strDecryptionKeyFile + ".symm";
                            string strSymmIOSPrivateKeyXml = KeyHandler.fnReadPrivateKeyFromStore(strKeysFolder, strDecryptionKeyFileSymmIOS);
                            if (String.IsNullOrEmpty(strSymmIOSPrivateKeyXml))
                            {
                                string strSymmIOSDecryptionKey = KSecure.SymmIOS.Encrypt(strUnsecuredDecryptionKey, strPlainPassword);

                                if (!String.IsNullOrEmpty(strSymmIOSDecryptionKey))
                                {
                                    KeyHandler.fnWriteSymmIOSorSymmIOSSensiGeneratedKey(strKeysFolder, strDecryptionKeyFileSymmIOS, strSymmIOSDecryptionKey);
                                }
                            }

                            // Does the same for the .symmsensi copy, using SymmIOS_Sens. If either
                            // write throws, the catch logs it and the method still returns true,
                            // because bRetVal was already set.
                            string strDecryptionKeyFileSymmIOSSensi = strDecryptionKeyFile + ".symmsensi";
                            string strSymmIOSSensiPrivateKeyXml = KeyHandler.fnReadPrivateKeyFromStore(strKeysFolder, strDecryptionKeyFileSymmIOSSensi);
                            if (String.IsNullOrEmpty(strSymmIOSSensiPrivateKeyXml))
                            {
                                string strSymmIOSSensiDecryptionKey = KSecure.SymmIOS_Sens.Encrypt_Sens(strUnsecuredDecryptionKey, strPlainPassword);

                                if (!String.IsNullOrEmpty(strSymmIOSSensiDecryptionKey))
                                {
                                    KeyHandler.fnWriteSymmIOSorSymmIOSSensiGeneratedKey(strKeysFolder, strDecryptionKeyFileSymmIOSSensi, strSymmIOSSensiDecryptionKey);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), excep, "");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return bRetVal;
        }

        /// <summary>
        /// Checks only that the text parses as XML with an RSAKeyValue root holding Modulus and
        /// Exponent elements. Public and private RSA XML both contain these, so the check tests
        /// shape rather than the private parts. Malformed XML throws inside the try and yields
        /// false without logging.
        /// </summary>
        private static bool fnCheckIfPrivateKeyIsValid(string strUnsecuredDecryptionKey)
        {
            bool bRetVal = false;

            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.LoadXml(strUnsecuredDecryptionKey);

                System.Xml.XmlNode modulusNode = xmlDoc.SelectSingleNode("/RSAKeyValue/Modulus");
                System.Xml.XmlNode expNode = xmlDoc.SelectSingleNode("/RSAKeyValue/Exponent");

                if (modulusNode != null && expNode != null)
                {
                    bRetVal = true;
                }
            }
            catch (Exception)
            {

            }

            return bRetVal;
        }

        /// <summary>
        /// Generate admin keys if there is a request
        /// </summary>
        private static void fnGenerateAdminKeysIfThereIsARequest(long nUserMasterID, string strPlainPassword, MySqlConnection connection)
        {
            MySqlCommand command = null;
            MySqlDataReader reader = null;

            try
            {
                // Selects this retail user's non-deleted keys whose admin_needs_key flag is set.
                // fnGenerateGXKForAdminSecurityKeys sets that flag for keys it could not merge.
                string strSQLQuery = "SELECT keysdata.* FROM r_retail_users_keys,keysdata WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=@user_master_id AND keysdata.deleted=false AND keysdata.admin_needs_key=true";
                command = new MySqlCommand(strSQLQuery, connection);
                command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;

                reader = command.ExecuteReader();

                // These are parallel lists filled in one pass, so one index refers to the same row
                // in each list.
                List<string> keysIdList = new List<string>();
                List<string> encryptionKeyList = new List<string>();
                List<string> decryptionKeyList = new List<string>();
                List<string> emailList = new List<string>();

                while (reader.Read())
                {
                    string strKeysID = reader["keys_id"].ToString();
                    keysIdList.Add(strKeysID);

                    string strEncryptionKey = reader["encryptionkey"].ToString();
                    encryptionKeyList.Add(strEncryptionKey);

                    string strDecryptionKey = reader["decryptionkey"].ToString();
                    decryptionKeyList.Add(strDecryptionKey);

                    string strEmail = reader["email"].ToString();
                    emailList.Add(strEmail);
                }

                // Closed before the loop, because the loop runs further commands on the same
                // connection.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                bool bUpdatedUserMaster = false;
                for (int nIndex = 0; nIndex < keysIdList.Count; nIndex++)
                {
                    string strKeysID = keysIdList[nIndex];
                    string strDecryptionKeyFile = decryptionKeyList[nIndex];
                    string strEmail = emailList[nIndex];

                    // Set as soon as any flagged key exists, even if processing that key fails.
                    // The backup flag below therefore depends only on the query returning rows.
                    bUpdatedUserMaster = true;

                    string strKeyFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                    string strDecryptionKeyFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

                    //Read into the private key string
                    string data = fnReadKeyFileData(strDecryptionKeyFolder, strDecryptionKeyFile);
                    if (!String.IsNullOrEmpty(data))
                    {
                        string unsec_data = "";
                        // Key data that already begins with PRIVATEKEYSIGNATURE_START is used as
                        // is. Anything else is decrypted with the user's password, and an empty
                        // result is logged as a decryption failure.
                        if (!data.StartsWith(KSecure.Constants.PRIVATEKEYSIGNATURE_START))
                        {
                            KSecure.Symm.Decrypt(data, strPlainPassword, out unsec_data);
                        }
                        else
                        {
                            unsec_data = data;
                        }

                        if (!String.IsNullOrEmpty(unsec_data))
                        {
                            //Get the corporate ID for this key ID
                            long nCorporateID = -1;
                            // A result of -1 means no corporate user was found, and the key is
                            // skipped with a log entry.
                            nCorporateID = fnGetCorporateUserID(strKeysID, connection);

                            if (nCorporateID != -1)
                            {
                                // Uses the same placeholder pattern as
                                // fnGenerateKeysForNewAdminAccount. For example, corporate ID 42
                                // gives "42" followed by the fixed suffix, which addresses the
                                // corporate admin's key row.
                                string strServiceEmail = nCorporateID.ToString() + "_admin_no_email@quatefen.com";

                                List<Hybrid.ServiceAccountDetailsHybrid> listServiceAccountDetails = fnGetServiceAccountEmails(strServiceEmail, connection);
                                string strPublicKey = fnGetPublicKeyForEmailAddress(strServiceEmail, connection);

                                //Add the corporate service email and the public key
                                List<GXKHandler.ServiceAccountDetails> sadServiceAccounts = new List<GXKHandler.ServiceAccountDetails>();

                                // Copies each service account as a non-owner, keeping the first
                                // entry for each address compared case-insensitively.
                                foreach (Hybrid.ServiceAccountDetailsHybrid sadAccount in listServiceAccountDetails)
                                {
                                    GXKHandler.ServiceAccountDetails sadForGXK = new GXKHandler.ServiceAccountDetails();
                                    sadForGXK.strEmail = sadAccount.strEmail;
                                    sadForGXK.strPublicKey = sadAccount.strPublicKey;
                                    sadForGXK.Owner = false;


                                    bool bAlreadyAdded = false;
                                    for (int nServiceAccountIndex = 0; nServiceAccountIndex < sadServiceAccounts.Count; nServiceAccountIndex++)
                                    {
                                        if (sadServiceAccounts[nServiceAccountIndex].strEmail.Equals(sadForGXK.strEmail, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            //Account is already added to the list, skip it
                                            sadServiceAccounts[nServiceAccountIndex].Owner = false;
                                            bAlreadyAdded = true;
                                            break;
                                        }
                                    }

                                    if (!bAlreadyAdded)
                                    {
                                        sadServiceAccounts.Add(sadForGXK);
                                    }
                                }

                                // The corporate service account is appended last as the owner,
                                // without the duplicate check. If the fetched list already held
                                // that address, it appears twice.
                                GXKHandler.ServiceAccountDetails sadServiceAccount = new GXKHandler.ServiceAccountDetails();
                                sadServiceAccount.strEmail = strServiceEmail;
                                sadServiceAccount.strPublicKey = strPublicKey;
                                sadServiceAccount.Owner = true;
                                sadServiceAccounts.Add(sadServiceAccount);

                                //Generate gxk and copy it to keys folder with corporate...
                                string strFilePath = System.IO.Path.Combine(strKeyFolder, Path.GetFileNameWithoutExtension(strDecryptionKeyFile) + ".gxk");
                                // The GXK file is named after the decryption key file with its
                                // extension replaced, so "abc.key" becomes "abc.gxk" in the
                                // corporate admin folder. Any existing file is deleted first so
                                // that a fresh one is written.
                                if (System.IO.File.Exists(strFilePath))
                                {
                                    System.IO.File.Delete(strFilePath);
                                }

                                string strError = "";
                                string strGatewayHandle = "";
                                string strHandleNamespace = "";
                                string strPublicKeyForIdentity = "";

                                bool bIsHybrid = false;
                                // Hybrid status is decided by the corporate ID here, not by the
                                // retail user.
                                bIsHybrid = fnIsHybridImplementationForUserMasterID(nCorporateID, out strHandleNamespace, out strGatewayHandle, out strPublicKeyForIdentity, out strError);
                                if (bIsHybrid == false)
                                {
                                    // On success the flag is cleared and generated_new_admin_key
                                    // is set. On failure the flag stays set, so a later call
                                    // selects the key again.
                                    if (GXKHandler.KAdminGXKManager.fnCreateGXKForKey(unsec_data, strServiceEmail, sadServiceAccounts, strFilePath, ref strError))
                                    {
                                        strSQLQuery = "UPDATE keysdata SET admin_needs_key=false,generated_new_admin_key=true,modified=@modified WHERE keys_id=@keys_id";
                                        command = new MySqlCommand(strSQLQuery, connection);
                                        command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);
                                        command.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                                        command.ExecuteNonQuery();
                                    }
                                    else
                                    {
                                        strError = "Unable to generate admin gxk key for keys id:" + strKeysID + ". Error: " + strError;
                                        KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                                    }
                                }
                                else
                                {
                                    // The gateway receives the key's email, the fetched service
                                    // account list without the owner entry, the key file name and
                                    // the SymmIOS-encrypted password. The locally decrypted key is
                                    // not sent.
                                    if(WebServiceCaller.fnCreateGXKForKey(strEmail, listServiceAccountDetails.ToArray(), strDecryptionKeyFile, KSecure.SymmIOS.Encrypt(strPlainPassword,KSecure.Constants.IOSEXCHANGE), out strError, strGatewayHandle))
                                    {
                                        strSQLQuery = "UPDATE keysdata SET admin_needs_key=false,generated_new_admin_key=true,modified=@modified WHERE keys_id=@keys_id";
                                        command = new MySqlCommand(strSQLQuery, connection);
                                        command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);
                                        command.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                                        command.ExecuteNonQuery();
                                    }
                                    else
                                    {
                                        strError = "Unable to generate admin gxk key for keys id:" + strKeysID+ ". Error: " + strError;
                                        KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                                    }

                                }
                            }
                            else
                            {
                                string strError = "Unable to get corporate id for keysid:" + strKeysID;
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                            }
                        }
                        else
                        {
                            string strError = "Unable to decrypt the key for the identity " + strDecryptionKeyFile;
                            KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                        }
                    }
                    else
                    {
                        string strError = "Unable to read the private keyfor the identity " + strDecryptionKeyFile;
                        KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strError);
                    }
                }

                // Marks the user's keys as needing a backup, once after the loop rather than once
                // per key.
                if (bUpdatedUserMaster == true)
                {
                    strSQLQuery = "UPDATE user_master set need_to_back_up_keys=true WHERE user_master_id=@user_master_id";
                    command = new MySqlCommand(strSQLQuery, connection);
                    command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception excep)
            {
                // An exception stops the remaining keys from being processed. Updates already made
                // for earlier keys stay in place.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), excep, "User id: "+nUserMasterID.ToString());
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }
        }
    }
}
