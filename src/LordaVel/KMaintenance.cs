/*
 * Re-encrypts, exports and restores the key files that hold a user's identities, keeping them in
 * step with user_master and keysdata rows in MySQL. The password-change methods update user_master
 * inside the caller's transaction, then call fnReplacePasswordOnIdentities, which stages
 * re-encrypted copies as ".NEW" files and returns FILENAME_PAIRS. The callers swap those in with
 * File.Replace, keeping a ".BAK", then commit and delete the ".BAK" files, or put the ".BAK" files
 * back and roll back. The backup methods gather decrypted keys into XML encrypted with a backup
 * password, and fnSecureKeys writes the secondary copies that the two reset methods later read.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using static ConfigReader.ConfigReader;
using static KHelperFunctions.KHelper;
using static KSecure.Constants;
using static KSecure.Symm;
using static KSecure.SymmIOS;
using static KSecure.SymmIOS_Sens;
using static KSecure.SimpleHash;
using KHelperFunctions;
using static LordaVel.KSupportFunctions;

namespace LordaVel
{
    /// <summary>
    /// All members are static and share no fields. Each method reads its folder paths from
    /// configuration on every call and works on the open MySqlConnection it is given. MySql.Data
    /// allows one open data reader per connection, so every reader is closed and nulled before the
    /// next command runs on the same connection, and again in each finally block.
    /// </summary>
    class KMaintenance
    {
        /// <summary>
        /// Re-encrypts key files that an administrator can open, so that their owner gets a new
        /// password. With strUserMasterID empty, it finds the user master that owns strKeysID,
        /// lists that master's non-deleted keys and splits them by whether they are linked to a
        /// domain whose user_master_id is nUserID. With strUserMasterID set, strKeysID alone is
        /// treated as linked. Linked keys get a staged ".NEW" file and a FILENAME_PAIRS entry;
        /// unlinked keys are flagged in keysdata. Nothing is swapped in here, because the caller
        /// applies lisFiles. Returns false with strError set when any step throws.
        /// </summary>
        internal static bool fnResetKeysForDomainIdentities(long nUserID, MySqlConnection connection, string strAdminPassword, string strAdminsEmailAddress, string strKeysID, string strNewPasswordToSet, out List<FILENAME_PAIRS> lisFiles, ref string strError, string strUserMasterID = "")
        {
            bool bSuccess = false;
            MySqlDataReader reader = null;
            MySqlCommand cmdIndividual = null;

            string strSQLIndividual = "";
            // lisFiles is assigned before the try, so the out parameter holds a list on every
            // return path, including the ones that return false.
            lisFiles = new List<FILENAME_PAIRS>();

            string strDecryptionFolder = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder");
            // Paths below are built by plain string concatenation, as in strIndividualsFolder +
            // name + ".NEW". The configured folder values must therefore end with a directory
            // separator for the files to land inside the folder.
            string strAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
            
            bool bDecryptionKey = false;


            try
            {
                List<string> lisUserMasters = new List<string>();
                List<string> lisMatchingKeys = new List<string>();
                List<string> lisNONMatchingKeys = new List<string>();

                // A supplied master ID skips both lookups and the domain check. strKeysID is then
                // taken as linked without checking that one of nUserID's domains holds it, and no
                // key is flagged as non-matching.
                if (!string.IsNullOrEmpty(strUserMasterID))
                {
                    bDecryptionKey = true;
                    lisMatchingKeys.Add(strKeysID);
                }

                if (!bDecryptionKey)
                {
                    // Finds the owner of strKeysID, reading only the first row. If there is none,
                    // strUserMasterID stays empty, the block below is skipped and the method
                    // returns false without setting strError.
                    strSQLIndividual = "SELECT user_master_id from r_retail_users_keys WHERE keys_id=@keys_id";

                    cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                    cmdIndividual.Parameters.AddWithValue("@keys_id", strKeysID);
                    reader = cmdIndividual.ExecuteReader();

                    if (reader.Read())
                    {
                        strUserMasterID = reader["user_master_id"].ToString();
                    }

                    // The reader is closed here because the next command runs on the same
                    // connection.
                    if (reader != null)
                    {
                        reader.Close();
                        reader = null;
                    }
                }


                if (!string.IsNullOrEmpty(strUserMasterID))
                {

                    if (!bDecryptionKey)
                    {
                        // The join with keysdata drops deleted keys, so a deleted key of this
                        // master is neither re-encrypted nor flagged.
                        strSQLIndividual = "SELECT keysdata.keys_id FROM r_retail_users_keys,keysdata WHERE user_master_id=@user_master_id AND keysdata.keys_id=r_retail_users_keys.keys_id AND keysdata.deleted=false";

                        cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                        cmdIndividual.Parameters.AddWithValue("@user_master_id", strUserMasterID);
                        reader = cmdIndividual.ExecuteReader();

                        while (reader.Read())
                        {
                            lisUserMasters.Add(reader["keys_id"].ToString());
                        }

                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }

                        foreach (string strKeyIDK in lisUserMasters)
                        {
                            // A key counts as linked when at least one domain owned by nUserID is
                            // tied to it through r_domain_keys; HasRows is enough and no row is
                            // read. Example: master 7 has keys 11 and 12, and only 11 sits in one
                            // of nUserID's domains, so 11 goes to lisMatchingKeys and 12 to
                            // lisNONMatchingKeys.
                            strSQLIndividual = "SELECT domains.domain_id FROM domains, r_domain_keys WHERE domains.user_master_id=" + nUserID.ToString() +
                                " AND domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=" + MySqlHelper.EscapeString(strKeyIDK);

                            cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                            reader = cmdIndividual.ExecuteReader();

                            if (reader.HasRows)
                            {
                                lisMatchingKeys.Add(strKeyIDK);
                            }
                            else
                            {
                                lisNONMatchingKeys.Add(strKeyIDK);
                            }

                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }
                    }

                    // Each linked key's keysdata row supplies the file name held in decryptionkey.
                    // A key with no row is passed over without error.
                    foreach (string strKeysIDMatch in lisMatchingKeys)
                    {
                        strSQLIndividual = "SELECT keysdata.* from keysdata WHERE keys_id=@keys_id";

                        cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                        cmdIndividual.Parameters.AddWithValue("@keys_id", strKeysIDMatch);
                        reader = cmdIndividual.ExecuteReader();

                        if (reader.Read())
                        {

                            string strDecryptionKey = "";

                            // A NULL column leaves the name empty, and the file read below then
                            // uses that empty name.
                            if (!DBNull.Value.Equals(reader["decryptionkey"]))
                            {
                                strDecryptionKey = reader["decryptionkey"].ToString();
                            }

                            // The reader is closed inside this branch, before the admin key lookup
                            // and the UPDATE run on the same connection. It is also set to null,
                            // so the close after the branch is skipped.
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }


                            if (strDecryptionKey != null)
                            {

                                bool bOK = true;

                                string strDecryptionFileData = "";

                                // The admin's private key is fetched by email and opened with the
                                // admin password. The plain private key, the email and the
                                // password then go to fnReadKeyFileData with its flag set to true,
                                // and what it returns is decrypted once more with the admin
                                // password. This whole sequence is repeated for every linked key.
                                string strPrivateKey = KSupportFunctions.fnGetPrivateKeyForEmailAddress(strAdminsEmailAddress, connection);

                                string strPrivateKeyPlain = "";
                                KSecure.Symm.Decrypt(strPrivateKey, strAdminPassword, out strPrivateKeyPlain);

                                strDecryptionFileData = KSupportFunctions.fnReadKeyFileData(strAdminFolder, strDecryptionKey, true, strAdminsEmailAddress, strPrivateKeyPlain, strAdminPassword);

                                string strDecryptionFilePlain = "";
                                // A failed decrypt throws; the catch below turns the message into
                                // strError and returns false. Files already written for earlier
                                // keys in the loop stay on disk, and their pairs stay in lisFiles.
                                if (KSecure.Symm.Decrypt(strDecryptionFileData, strAdminPassword, out strDecryptionFilePlain))
                                {
                                    // Only the main Symm format is produced here under
                                    // strNewPasswordToSet; no ".symm" or ".symmsensi" copies are
                                    // written by this method.
                                    string strDecryptionFileNew = KSecure.Symm.Encrypt(strDecryptionFilePlain, strNewPasswordToSet);

                                    FILENAME_PAIRS pairs = new FILENAME_PAIRS();

                                    string strTempFileName = "";


                                    // The key is read from the admin folder, but its re-encrypted
                                    // copy is staged in the individuals folder, next to the file
                                    // it will replace. For a decryptionkey of "k1", the staged
                                    // file is "k1.NEW" and strOldFileName is "k1", both under
                                    // strIndividualsFolder.
                                    strTempFileName = strIndividualsFolder + strDecryptionKey + ".NEW";
                                    using (StreamWriter writer = new StreamWriter(strTempFileName))
                                    {
                                        writer.Write(strDecryptionFileNew);
                                    }

                                    pairs.strOldFileName = strIndividualsFolder + strDecryptionKey;
                                    pairs.strNewFileName = strTempFileName;
                                    // strKeysID ties the pair to its key, so the caller can tell
                                    // which key each swapped file belongs to.
                                    pairs.strKeysID = strKeysIDMatch;
                                    lisFiles.Add(pairs);

                                }
                                else
                                {
                                    bOK = false;
                                    strError = "Not able to recover keys using the administrative credentials. Please contact administrator";


                                    Exception ex = new Exception(strError);
                                    throw ex;
                                }

                                if (bOK)
                                {
                                    // Forces the owning master to choose a password at next login
                                    // and clears the stored hash. It runs once per linked key, so
                                    // a master with three linked keys is updated three times with
                                    // the same values.
                                    strSQLIndividual = "UPDATE user_master SET changepassword=true, pass='', " + "modified=@modified WHERE user_master_id=@user_master_id";

                                    cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                                    cmdIndividual.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                                    cmdIndividual.Parameters.AddWithValue("@user_master_id", strUserMasterID);
                                    cmdIndividual.ExecuteNonQuery();
                                }
                            }
                        }

                        if (reader != null)
                        {
                            reader.Close();
                            reader = null;
                        }
                    }

                    // Keys of the master that are not in nUserID's domains are not re-encrypted.
                    // They are only marked as no longer opening with the right password.
                    foreach (string strKeysIDNotMatching in lisNONMatchingKeys)
                    {
                        strSQLIndividual = "UPDATE keysdata SET is_key_valid_with_right_pass=false WHERE keys_id=@keys_id";
                        cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                        cmdIndividual.Parameters.AddWithValue("@keys_id", strKeysIDNotMatching);
                        cmdIndividual.ExecuteNonQuery();
                    }

                    // Success only means the owner was found and no step threw. It is also reached
                    // when no key was linked and lisFiles is empty.
                    bSuccess = true;
                }
            }
            catch (Exception ex)
            {
                // Every exception ends up here, including the one thrown for a failed decrypt, so
                // callers read the reason from strError.
                strError = ex.Message;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Builds an encrypted export of an individual user's keys. For each non-deleted key, it
        /// reads the two key files from the individuals folder, decrypts the decryption file with
        /// strPassword and appends both to a "&lt;keys&gt;" XML string; with bHybrid it appends
        /// only the file names. It then adds the ring keys that need no securing and encrypts the
        /// whole XML with strBackupPassword inside the jalnofen return XML. On success it writes an
        /// audit entry and clears the need-to-backup flag. Database and file errors are rethrown.
        /// </summary>
        internal static string fnGetAllKeysBackUpForIndividualUser(long nUserID, MySqlConnection connection, string strPassword, string strBackupPassword, bool bHybrid)
        {
            string strXML = "";

            string strDecryptionFolder = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder");
            string strAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

            MySqlDataReader reader = null;
            MySqlCommand cmd = null;
            try
            {
                string strSQL = "SELECT keysdata.* FROM keysdata, r_retail_users_keys ";
                // nUserID is a long, so its string form holds only digits and an optional sign.
                strSQL += " WHERE r_retail_users_keys.user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString()) + " ";
                strSQL += " AND keysdata.keys_id = r_retail_users_keys.keys_id ";
                strSQL += " AND keysdata.deleted = false ";

                cmd = new MySqlCommand(strSQL, connection);
                reader = cmd.ExecuteReader();

                string strXMLIndividuals = "<keys>";

                while (reader.Read())
                {
                    string strEmail = reader["email"].ToString();
                    string strDecryptionFileName = "";
                    string strEncryptionFileName = "";

                    if (!DBNull.Value.Equals(reader["decryptionkey"]))
                    {
                        strDecryptionFileName = reader["decryptionkey"].ToString();
                    }

                    if (!DBNull.Value.Equals(reader["encryptionkey"]))
                    {
                        strEncryptionFileName = reader["encryptionkey"].ToString();
                    }

                    // A row with no encryption key file name is left out of the export.
                    if (strEncryptionFileName != "" && strDecryptionFileName != null)
                    {
                        if (!bHybrid)
                        {
                            string strEncryptionFile = null;
                            string strDecryptionFile = null;

                            strEncryptionFile = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strEncryptionFileName, false, null, null, null);
                            strDecryptionFile = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strDecryptionFileName, false, null, null, null);

                            // The encryption file goes into the export exactly as read; only the
                            // decryption file is decrypted.
                            string strEncryptionFilePlain = strEncryptionFile;

                            string strDecryptionFilePlain = "";

                            // One key that strPassword cannot open aborts the whole export. An
                            // error XML is returned, no audit entry is written and the backup flag
                            // is not cleared. The finally block still closes the reader.
                            if (KSecure.Symm.Decrypt(strDecryptionFile, strPassword, out strDecryptionFilePlain))
                            {
                                strXMLIndividuals += "<key>";
                                strXMLIndividuals += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                strXMLIndividuals += strDecryptionFilePlain;
                                strXMLIndividuals += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                strXMLIndividuals += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                strXMLIndividuals += strEncryptionFilePlain;
                                strXMLIndividuals += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                strXMLIndividuals += "</key>";
                            }
                            else
                            {
                                strXML = KHelper.fnGenerateReturnXML("jalnofen", "false", "Error obtaining the identities backup: Cannot use password to decrypt the stored identity", KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
                                return strXML;
                            }
                        }
                        else
                        {
                            // In hybrid mode the element contents are the file names themselves,
                            // so the export carries no key material for these keys.
                            strXMLIndividuals += "<key>";
                            strXMLIndividuals += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                            strXMLIndividuals += strDecryptionFileName;
                            strXMLIndividuals += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                            strXMLIndividuals += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                            strXMLIndividuals += strEncryptionFileName;
                            strXMLIndividuals += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                            strXMLIndividuals += "</key>";
                        }
                    }
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }


                // Adds the ring keys of the same non-deleted keys, limited to rows whose
                // user_needs_to_secure_key is false.
                strSQL = "SELECT quatefenring.* FROM quatefenring, keysdata, r_retail_users_keys ";
                strSQL += " WHERE r_retail_users_keys.user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString()) + " ";
                strSQL += " AND keysdata.keys_id = r_retail_users_keys.keys_id ";
                strSQL += " AND keysdata.deleted = false ";
                strSQL += " AND keysdata.keys_id = quatefenring.keys_id ";
                strSQL += " AND quatefenring.user_needs_to_secure_key = false ";

                cmd = new MySqlCommand(strSQL, connection);
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // keyfilename serves both as the file to read and as the element name.
                    string strExchangeKeyName = reader["keyfilename"].ToString();

                    string strEncryptionFile;
                    strEncryptionFile = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strExchangeKeyName, false, null, null, null);
                    // The file holds base64 text. It is decoded, decrypted with SymmIOS and
                    // re-encoded as base64, so the binary key fits in XML text. Unlike the main
                    // keys above, a file that reads empty or does not decrypt is skipped without
                    // any error.
                    if (!string.IsNullOrEmpty(strEncryptionFile))
                    {
                        byte[] fileContents = Convert.FromBase64String(strEncryptionFile);

                        byte[] srPlainTextBytes;
                        if (KSecure.SymmIOS.Decrypt(fileContents, strPassword, out srPlainTextBytes))
                        {
                            string strDecryptionKey = Convert.ToBase64String(srPlainTextBytes);
                            strXMLIndividuals += "<galakeyringkey>";
                            strXMLIndividuals += "<EMAIL_" + strExchangeKeyName.Replace("@", "___") + ">";
                            strXMLIndividuals += strDecryptionKey;
                            strXMLIndividuals += "</EMAIL_" + strExchangeKeyName.Replace("@", "___") + ">";
                            strXMLIndividuals += "</galakeyringkey>";
                        }
                    }
                }

                // The closing tag must follow the last ring key and come before encryption, or the
                // exported XML would be cut short.
                strXMLIndividuals += "</keys>";

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }


                // The plain XML does not leave this method: only its encryption under
                // strBackupPassword is placed inside the identitiesbackup element of the reply.
                string strIDEncrypted = KSecure.Symm.Encrypt(strXMLIndividuals, strBackupPassword);
                strXML = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<jalnofen_data><identitiesbackup>" + strIDEncrypted + "</identitiesbackup></jalnofen_data>");

                // Audit Trial component
                fnWriteToAuditTrial(Convert.ToInt64(nUserID), "Backed up identities", "", "", "Quatefen Portal", "", "", "", "", "", "", false);

                // lets update its status for dirty bit
                fnSetNeedToBackupKeys(nUserID, false, connection);
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack, and the finally block still releases the
                // reader.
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
            return strXML;
        }

        /// <summary>
        /// Builds an encrypted export for a corporate administrator in three parts. First come the
        /// keys of the domains the user owns that the admin does not still need, read from the
        /// admin folder. Next comes the admin's own key, read from the individuals folder, and last
        /// the ring keys of those domain keys. Missing files and keys that cannot be decrypted are
        /// logged and left out rather than failing the export. The XML is encrypted with
        /// strBackupPassword, an audit entry is written and the need-to-backup flag is cleared;
        /// other exceptions are rethrown.
        /// </summary>
        internal static string fnGetAllKeysBackUpForCorporateAdminUser(long nUserID, MySqlConnection connection, string strPassword, string strBackupPassword, bool bHybrid)
        {
            string strXML = "";

            string strDecryptionFolder = ConfigReader.ConfigReader.fnReadWebConfigData("keysbasefolder");
            string strAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

            MySqlDataReader reader = null;
            MySqlCommand cmd = null;
            try
            {
                // The admin's own identity is found through a synthetic email address made from
                // the user ID and a fixed suffix. The same string is used for the private key
                // lookup, the admin-file reads and the keysdata query further down.
                string strAdminNoEmail = nUserID + "_admin_no_email@quatefen.com";

                // The admin private key is opened with strPassword once and reused for every
                // domain key read below.
                string strAdminPrivateKey = KSupportFunctions.fnGetPrivateKeyForEmailAddress(strAdminNoEmail, connection);


                string strAdminPrivateKeyPlain = "";
                KSecure.Symm.Decrypt(strAdminPrivateKey, strPassword, out strAdminPrivateKeyPlain);


                string strSQL = "SELECT keysdata.* FROM keysdata, r_domain_keys, domains ";
                strSQL += " WHERE domains.user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString()) + " ";
                strSQL += " AND keysdata.keys_id = r_domain_keys.keys_id ";
                strSQL += " AND r_domain_keys.domain_id = domains.domain_id ";
                // admin_needs_key=false keeps out keys the admin does not yet hold, and deleted
                // keys are dropped as well.
                strSQL += " AND keysdata.deleted = false AND keysdata.admin_needs_key=false ";

                cmd = new MySqlCommand(strSQL, connection);
                reader = cmd.ExecuteReader();

                string strXMLDomains = "<keys>";

                while (reader.Read())
                {
                    if (!DBNull.Value.Equals(reader["status"]))
                    {
                        string strStatus = reader["status"].ToString();
                    }

                    // strPassPhrase starts as the account password and is the first passphrase
                    // tried on each decryption file.
                    string strPassPhrase = strPassword;

                    string strDecryptionFileName = "";
                    string strEncryptionFileName = "";

                    if (!DBNull.Value.Equals(reader["decryptionkey"]))
                    {
                        strDecryptionFileName = reader["decryptionkey"].ToString();
                    }

                    if (!DBNull.Value.Equals(reader["encryptionkey"]))
                    {
                        strEncryptionFileName = reader["encryptionkey"].ToString();
                    }

                    // Whatever extension the stored name has, the domain decryption file is looked
                    // up with ".gxk": "abc.key" becomes "abc.gxk", and an empty or NULL name
                    // becomes ".gxk". GetFileNameWithoutExtension also strips any directory part.
                    strDecryptionFileName = System.IO.Path.GetFileNameWithoutExtension(strDecryptionFileName) + ".gxk";

                    // With the name forced above, only an empty encryption file name keeps a row
                    // out.
                    if (strEncryptionFileName != "" && strDecryptionFileName != null)
                    {
                        if (!bHybrid)
                        {
                            string strEncryptionFile = "";
                            string strDecryptionFile = "";

                            // The files may not be on the machine and hence we will log and continue
                            bool bToContinue = true;


                            // Each read sits in its own try, so a file missing on this machine is
                            // logged with the user ID and the key is skipped while the rest of the
                            // export goes on.
                            try
                            {
                                strEncryptionFile = KSupportFunctions.fnReadKeyFileData(strAdminFolder, strEncryptionFileName, false, null, null, null);
                            }
                            catch (Exception ex)
                            {
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "User ID:" + nUserID.ToString());
                                bToContinue = false;
                            }

                            try
                            {
                                // The decryption file is read with admin credentials: the flag is
                                // set to true, and the admin address, plain private key and
                                // password are passed.
                                strDecryptionFile = KSupportFunctions.fnReadKeyFileData(strAdminFolder, strDecryptionFileName, true, strAdminNoEmail, strAdminPrivateKeyPlain, strPassword);
                            }
                            catch (Exception ex)
                            {
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "User ID:" + nUserID.ToString());
                                bToContinue = false;
                            }

                            if (bToContinue)
                            {
                                string strEncryptionFilePlain = strEncryptionFile;

                                string strDecryptionFilePlain = "";

                                // Try decrypting using the admin account with password
                                if (KSecure.Symm.Decrypt(strDecryptionFile, strPassPhrase, out strDecryptionFilePlain))
                                {
                                    // Three passphrases are tried in turn: strPassPhrase, then
                                    // strPassword, then a constant written in the code. Each
                                    // success appends the same element pair.
                                    strXMLDomains += "<key>";
                                    strXMLDomains += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += strDecryptionFilePlain;
                                    strXMLDomains += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += strEncryptionFilePlain;
                                    strXMLDomains += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += "</key>";
                                }
                                else
                                {
                                    // Try decrypting using the admin account with password
                                    if (KSecure.Symm.Decrypt(strDecryptionFile, strPassword, out strDecryptionFilePlain))
                                    {
                                        strXMLDomains += "<key>";
                                        strXMLDomains += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                        strXMLDomains += strDecryptionFilePlain;
                                        strXMLDomains += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                        strXMLDomains += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                        strXMLDomains += strEncryptionFilePlain;
                                        strXMLDomains += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                        strXMLDomains += "</key>";
                                    }
                                    else
                                    {
                                        // Try decrypting using the admin account with fixed password
                                        if (KSecure.Symm.Decrypt(strDecryptionFile, "REPLACE_WITH_FIXED_COMMUNICATIONS_KEY", out strDecryptionFilePlain))
                                        {
                                            strXMLDomains += "<key>";
                                            strXMLDomains += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                            strXMLDomains += strDecryptionFilePlain;
                                            strXMLDomains += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                            strXMLDomains += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                            strXMLDomains += strEncryptionFilePlain;
                                            strXMLDomains += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                            strXMLDomains += "</key>";
                                        }
                                        else
                                        {
                                            // When all three attempts fail, the key is logged and
                                            // left out, and the export still succeeds without it.
                                            string strMessage = "Keys seem to be corrupt or a situation where the key cannot be decrypted: " + strAdminFolder + strDecryptionFileName;
                                            KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strMessage);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Hybrid mode exports names only, and the decryption name here carries
                            // the ".gxk" extension set above.
                            strXMLDomains += "<key>";
                            strXMLDomains += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += strDecryptionFileName;
                            strXMLDomains += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += strEncryptionFileName;
                            strXMLDomains += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += "</key>";
                        }
                    }
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                // Lets get the Admin account
                strSQL = "SELECT keysdata.* from keysdata WHERE email=@email";

                // Only the first keysdata row with the admin address is used.
                cmd = new MySqlCommand(strSQL, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strAdminNoEmail;

                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    if (!DBNull.Value.Equals(reader["status"]))
                    {
                        string strStatus = reader["status"].ToString();
                    }

                    string strPassPhrase = strPassword;

                    string strDecryptionFileName = "";
                    string strEncryptionFileName = "";

                    if (!DBNull.Value.Equals(reader["decryptionkey"]))
                    {
                        strDecryptionFileName = reader["decryptionkey"].ToString();
                    }

                    if (!DBNull.Value.Equals(reader["encryptionkey"]))
                    {
                        strEncryptionFileName = reader["encryptionkey"].ToString();
                    }

                    // The admin's own decryption file is taken with a ".txt" extension, so
                    // "abc.key" is read as "abc.txt".
                    strDecryptionFileName = System.IO.Path.GetFileNameWithoutExtension(strDecryptionFileName) + ".txt";

                    if (strEncryptionFileName != "" && strDecryptionFileName != null)
                    {
                        if (!bHybrid)
                        {

                            string strEncryptionFile = "";
                            string strDecryptionFile = "";

                            // The files may not be on the machine and hence we will log and continue
                            bool bToContinue = true;

                            try
                            {
                                // Unlike the domain keys, the admin's own files come from the
                                // individuals folder and are read without admin credentials. The
                                // decryption file is then tried with strPassword alone.
                                strEncryptionFile = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strEncryptionFileName, false, null, null, null);

                            }
                            catch (Exception ex)
                            {
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "User ID:" + nUserID.ToString());
                                bToContinue = false;
                            }

                            try
                            {
                                strDecryptionFile = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strDecryptionFileName, false, null, null, null);
                            }
                            catch (Exception ex)
                            {
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "User ID:" + nUserID.ToString());
                                bToContinue = false;
                            }

                            if (bToContinue)
                            {
                                string strEncryptionFilePlain = strEncryptionFile;

                                string strDecryptionFilePlain = "";
                                if (KSecure.Symm.Decrypt(strDecryptionFile, strPassPhrase, out strDecryptionFilePlain))
                                {
                                    strXMLDomains += "<key>";
                                    strXMLDomains += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += strDecryptionFilePlain;
                                    strXMLDomains += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += strEncryptionFilePlain;
                                    strXMLDomains += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                                    strXMLDomains += "</key>";
                                }
                                else
                                {
                                    // When the admin key cannot be opened, it is logged and left
                                    // out, and the export goes on.
                                    string strMessage = "Keys seem to be corrupt or a situation where the key cannot be decrypted: " + strAdminFolder + strDecryptionFileName;
                                    KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strMessage);
                                }
                            }
                        }
                        else
                        {
                            strXMLDomains += "<key>";
                            strXMLDomains += "<EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += strDecryptionFileName;
                            strXMLDomains += "</EMAIL_" + strDecryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += "<EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += strEncryptionFileName;
                            strXMLDomains += "</EMAIL_" + strEncryptionFileName.Replace("@", "___") + ">";
                            strXMLDomains += "</key>";
                        }
                    }
                }

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }


                // Uses the same domain-key filter as the first query, further limited to ring rows
                // whose admin_needs_to_secure_key is false. These files are read from the admin
                // folder.
                strSQL = "SELECT quatefenring.* FROM quatefenring, keysdata, r_domain_keys, domains ";
                strSQL += " WHERE domains.user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString()) + " ";
                strSQL += " AND keysdata.keys_id = r_domain_keys.keys_id ";
                strSQL += " AND r_domain_keys.domain_id = domains.domain_id ";
                strSQL += " AND keysdata.deleted = false AND keysdata.admin_needs_key=false ";
                strSQL += " AND keysdata.keys_id = quatefenring.keys_id ";
                strSQL += " AND quatefenring.admin_needs_to_secure_key = false ";


                cmd = new MySqlCommand(strSQL, connection);
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    string strExchangeKeyName = reader["keyfilename"].ToString();

                    string strEncryptionFile;
                    strEncryptionFile = KSupportFunctions.fnReadKeyFileData(strAdminFolder, strExchangeKeyName, false, null, null, null);
                    if (!string.IsNullOrEmpty(strEncryptionFile))
                    {
                        byte[] fileContents = Convert.FromBase64String(strEncryptionFile);

                        byte[] srPlainTextBytes;
                        // Ring keys are opened with strPassword, and any that fail are skipped
                        // without a log entry.
                        if (KSecure.SymmIOS.Decrypt(fileContents, strPassword, out srPlainTextBytes))
                        {
                            string strDecryptionKey = Convert.ToBase64String(srPlainTextBytes);
                            strXMLDomains += "<galakeyringkey>";
                            strXMLDomains += "<EMAIL_" + strExchangeKeyName.Replace("@", "___") + ">";
                            strXMLDomains += strDecryptionKey;
                            strXMLDomains += "</EMAIL_" + strExchangeKeyName.Replace("@", "___") + ">";
                            strXMLDomains += "</galakeyringkey>";
                        }
                    }
                }


                strXMLDomains += "</keys>";


                // The three parts are exported together under the backup password, in the same
                // reply shape as the individual export.
                string strIDEncrypted = KSecure.Symm.Encrypt(strXMLDomains, strBackupPassword);
                strXML = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<jalnofen_data><identitiesbackup>" + strIDEncrypted + "</identitiesbackup></jalnofen_data>");


                fnWriteToAuditTrial(Convert.ToInt64(nUserID), "Backed up identities", "", "", "Quatefen Portal", "", "", "", "", "", "", false);

                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                // lets update its status for dirty bit
                fnSetNeedToBackupKeys(nUserID, false, connection);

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
            return strXML;
        }

        /// <summary>
        /// Re-encrypts a user's decryption key files from oldPassword to newPassword and reports
        /// which files to swap. Corporate users get the admin identity's key; individual users get
        /// their non-deleted keys, or only strKeysIDToChangePassword when it is not blank. Hybrid
        /// keys are changed through a web service. Local keys are decrypted with oldPassword,
        /// staged as ".NEW" and added to lisFiles, and an individual user's mobile copies are
        /// rewritten at once. Returns false when any key fails, after putting the mobile copies
        /// back; the database is only read.
        /// </summary>
        internal static bool fnReplacePasswordOnIdentities(long nUserID, long nUserType, string oldPassword, string newPassword, MySqlConnection connection, out List<FILENAME_PAIRS> lisFiles, string strKeysIDToChangePassword = "")
        {
            bool bSucceeded = true;

            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

            lisFiles = new List<FILENAME_PAIRS>();

            MySqlDataReader reader = null;
            MySqlCommand cmdIndividual = null;


            try
            {
                string strSQLIndividual = "";

                // For any user type other than corporate or individual, the query text stays
                // empty.
                if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                {
                    // For corporate users, only the admin identity row found through the synthetic
                    // address built from nUserID is used; strKeysIDToChangePassword is ignored.
                    strSQLIndividual = "SELECT keysdata.* FROM keysdata WHERE email='" + nUserID.ToString() + "_admin_no_email@quatefen.com'";
                }
                else if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                {
                    strSQLIndividual = "SELECT keysdata.* FROM keysdata, r_retail_users_keys ";
                    strSQLIndividual += " WHERE r_retail_users_keys.user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString()) + " ";
                    strSQLIndividual += " AND keysdata.keys_id = r_retail_users_keys.keys_id AND keysdata.deleted=false ";

                    // strKeysIDToChangePassword must not be null: Trim on null throws, and the
                    // catch below rethrows it.
                    if (strKeysIDToChangePassword.Trim() != "")
                    {
                        strSQLIndividual += " AND keysdata.keys_id = @keys_id";
                    }
                }

                cmdIndividual = new MySqlCommand(strSQLIndividual, connection);
                // The parameter is added under the same two conditions that appended @keys_id, so
                // the SQL and its parameters match.
                if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE && strKeysIDToChangePassword.Trim() != "")
                {
                    cmdIndividual.Parameters.AddWithValue("@keys_id", strKeysIDToChangePassword);
                }
                reader = cmdIndividual.ExecuteReader();

                // bSucceeded starts true, so a query returning no rows gives true and an empty
                // lisFiles.
                while (reader.Read())
                {

                    string strDecryptionKey = "";
                    string keys_id = reader["keys_id"].ToString();

                    string strEmail = reader["email"].ToString();

                    string strExchangeServerURL = "";
                    string URLPortnumber = "";
                    string strHybridError = "";
                    string strHybridCheckSuffix = "";
                    // Whether a key is hybrid is decided per key from its email, and the same call
                    // returns the server URL used below.
                    bool bHybrid = KSupportFunctions.fnIsHybridImplementation(strEmail, out strHybridCheckSuffix, out strExchangeServerURL, out URLPortnumber, out strHybridError);

                    if (bHybrid)
                    {
                        // Get the Decryption Key
                        if (!DBNull.Value.Equals(reader["decryptionkey"]))
                        {
                            strDecryptionKey = reader["decryptionkey"].ToString();
                        }


                        if (strDecryptionKey != null)
                        {
                            // The service address is completed to its endpoint: "srv/app" and
                            // "srv/app/" both become "srv/app/HybridTools.asmx". An address
                            // already ending in ".asmx", in any letter case, is kept as it is.
                            if (!strExchangeServerURL.ToLower().EndsWith(".asmx"))
                            {
                                if (!strExchangeServerURL.EndsWith("/"))
                                {
                                    strExchangeServerURL += "/";
                                }
                                strExchangeServerURL += "HybridTools.asmx";
                            }


                            // Both passwords travel encrypted with SymmIOS under the IOSEXCHANGE
                            // constant, so the service side must decrypt them with the same
                            // constant.
                            string newPasswordEncrypted = KSecure.SymmIOS.Encrypt(newPassword, KSecure.Constants.IOSEXCHANGE);
                            string oldPasswordEncrypted = KSecure.SymmIOS.Encrypt(oldPassword, KSecure.Constants.IOSEXCHANGE);

                            FILENAME_PAIRS pairs = new FILENAME_PAIRS();
                            pairs.bHybrid = true;

                            // The remote side performs the change. The returned file names land in
                            // a local pair that is not added to lisFiles, so the caller swaps
                            // nothing for a hybrid key. A failure is logged and marks the whole
                            // call failed, but the loop goes on with the next key.
                            if(!WebServiceCaller.fnReplacePasswordOnKeyFile(strDecryptionKey, nUserType, oldPasswordEncrypted, newPasswordEncrypted, out pairs.strNewFileName, out pairs.strOldFileName, strExchangeServerURL))
                            {
                                strHybridError = "Unable to replace the key on the Hybrid key: " + strDecryptionKey + " with usertype: " + nUserType.ToString();
                                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, strHybridError);

                                bSucceeded = false;
                            }

                        }
                    }
                    else
                    {

                        // Get the Decryption Key
                        if (!DBNull.Value.Equals(reader["decryptionkey"]))
                        {
                            strDecryptionKey = reader["decryptionkey"].ToString();
                        }


                        if (strDecryptionKey != null)
                        {

                            string strDecryption;
                            // Local keys are read from the individuals folder for both user types.
                            strDecryption = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strDecryptionKey, false, null, null, null);


                            string strDecryptionPlain = "";
                            // Decrypting with oldPassword is what checks the old password. If it
                            // fails, the key is marked failed and nothing is written for it.
                            if (KSecure.Symm.Decrypt(strDecryption, oldPassword, out strDecryptionPlain))
                            {
                                // The same plain key is encrypted three ways with newPassword: the
                                // main format, the SymmIOS form for ".symm" and the Encrypt_Sens
                                // form for ".symmsensi".
                                string strDecryptionEncrypted = KSecure.Symm.Encrypt(strDecryptionPlain, newPassword);
                                string strDecryptionEncryptedIOS = KSecure.SymmIOS.Encrypt(strDecryptionPlain, newPassword);
                                string strDecryptionEncryptedIOSSense = KSecure.SymmIOS_Sens.Encrypt_Sens(strDecryptionPlain, newPassword);

                                FILENAME_PAIRS pairs = new FILENAME_PAIRS();

                                string strTempFileName = "";
                                if (nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                                {
                                    // Corporate users get only the main file staged as ".NEW"; the
                                    // other two encodings are not written for them.
                                    strTempFileName = strIndividualsFolder + strDecryptionKey + ".NEW";
                                    using (StreamWriter writer = new StreamWriter(strTempFileName))
                                    {
                                        writer.Write(strDecryptionEncrypted);
                                    }

                                    pairs.strOldFileName = strIndividualsFolder + strDecryptionKey;
                                }
                                else if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                                {
                                    strTempFileName = strIndividualsFolder + strDecryptionKey + ".NEW";
                                    using (StreamWriter writer = new StreamWriter(strTempFileName))
                                    {
                                        writer.Write(strDecryptionEncrypted);
                                    }

                                    // The ".symm" copy is not staged. It is first copied to
                                    // ".symm.BAK", overwriting any earlier backup, and then
                                    // rewritten in place. Its pair holds only the old name and key
                                    // ID, so callers skip it when swapping but still restore or
                                    // delete its ".BAK". If the copy fails, no pair is added but
                                    // the file is still rewritten. All errors here are swallowed,
                                    // so a mobile copy cannot fail the change.
                                    string strDecryptionFileNameIOS = strIndividualsFolder + strDecryptionKey + ".symm";
                                    try
                                    {
                                        if (File.Exists(strDecryptionFileNameIOS))
                                        {
                                            try
                                            {
                                                File.Copy(strDecryptionFileNameIOS, strDecryptionFileNameIOS + ".BAK", true);
                                                lisFiles.Add(new FILENAME_PAIRS { strOldFileName = strDecryptionFileNameIOS, strKeysID = keys_id });
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }
                                        using (StreamWriter writer2 = new StreamWriter(strDecryptionFileNameIOS))
                                        {
                                            writer2.Write(strDecryptionEncryptedIOS);
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }


                                    {
                                        // The ".symmsensi" copy is handled like ".symm": backup
                                        // first, a pair with no new file, a rewrite in place, and
                                        // errors swallowed.
                                        string strDecryptionFileNameIOSSense = strIndividualsFolder + strDecryptionKey + ".symmsensi";
                                        try
                                        {
                                            if (File.Exists(strDecryptionFileNameIOSSense))
                                            {
                                                try
                                                {
                                                    File.Copy(strDecryptionFileNameIOSSense, strDecryptionFileNameIOSSense + ".BAK", true);
                                                    lisFiles.Add(new FILENAME_PAIRS { strOldFileName = strDecryptionFileNameIOSSense, strKeysID = keys_id });
                                                }
                                                catch (Exception)
                                                {

                                                }
                                            }

                                            using (StreamWriter writer2 = new StreamWriter(strDecryptionFileNameIOSSense))
                                            {
                                                writer2.Write(strDecryptionEncryptedIOSSense);
                                            }
                                        }
                                        catch (Exception)
                                        {

                                        }

                                        // The surrounding braces only scope the variables; the
                                        // main file's name is set here for individual users.
                                        pairs.strOldFileName = strIndividualsFolder + strDecryptionKey;

                                    }
                                }
                                // The main key's pair is added after its mobile pairs, with the
                                // staged ".NEW" file as its new file.
                                pairs.strNewFileName = strTempFileName;
                                pairs.strKeysID = keys_id;
                                lisFiles.Add(pairs);
                            }
                            else
                            {
                                // The loop goes on after a failure, so later keys still get staged
                                // files and pairs.
                                bSucceeded = false;
                            }
                        }

                    }
                }


                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }

                // The mobile copies were rewritten in place, each after a .BAK of it was made: when
                // the change fails they are put back here. Otherwise each goes in the list as a pair
                // without a new file, so the caller keeps or restores its .BAK with the keys.
                if (!bSucceeded)
                {
                    // File.Replace with a null backup name moves each ".BAK" back over its file,
                    // so the ".BAK" no longer exists afterwards. A pair is restored only when both
                    // its ".BAK" and its live file exist.
                    foreach (FILENAME_PAIRS pairs in lisFiles)
                    {
                        if (File.Exists(pairs.strOldFileName + ".BAK") && File.Exists(pairs.strOldFileName))
                        {
                            File.Replace(pairs.strOldFileName + ".BAK", pairs.strOldFileName, null);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions pass to the caller unchanged; only the reader is released here.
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


            return bSucceeded;
        }



        /// <summary>
        /// This resets the users password and also resets all his identities key password to new password given
        /// </summary>
        public static bool fnReplacePasswordOnTheKeys(ref MySqlTransaction transaction, MySqlConnection connection, string oldPassword, string newPassword, long nUserID, long nUserType)
        {
            // Runs inside the caller's transaction and ends it here: after a commit or rollback
            // the ref variable is set to null, so the caller must not commit or roll back again.
            // Returns true only after the commit.
            bool bSuccess = false;
            MySqlCommand cmdTransaction = null;


            List<FILENAME_PAIRS> listFile = null;

            try
            {
                int nRowsAffected = 0;
                // Only user types other than individual and corporate keep a password hash in
                // user_master. Individual and corporate accounts get an empty pass, and their key
                // files are re-encrypted below instead.
                if (nUserType != (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE && nUserType != (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                {
                    string strPassword = KSecure.SimpleHash.ComputeHash(newPassword, "SHA512", false);

                    string strSQL = "UPDATE user_master SET pass='" + MySqlHelper.EscapeString(strPassword) + "',changepassword=false, " +
                        "modified=UTC_TIMESTAMP WHERE user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString());
                    cmdTransaction = new MySqlCommand(strSQL, connection, transaction);
                    nRowsAffected = cmdTransaction.ExecuteNonQuery();
                }
                else
                {
                    string strSQL = "UPDATE user_master SET pass='',changepassword=false, " + "modified=UTC_TIMESTAMP WHERE user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString());
                    cmdTransaction = new MySqlCommand(strSQL, connection, transaction);
                    nRowsAffected = cmdTransaction.ExecuteNonQuery();
                }

                // A user ID that matches no row leaves nRowsAffected at 0. Nothing is
                // re-encrypted, bSuccess stays false, and the finally block rolls back the
                // still-open transaction with listFile null.
                if (nRowsAffected > 0)
                {

                    bool bSucceeded = true;

                    if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE || nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                    {
                        // lets go and read the identities and also do this
                        bSucceeded = KMaintenance.fnReplacePasswordOnIdentities(nUserID, nUserType, oldPassword, newPassword, connection, out listFile);
                    }
                    else
                    {
                        // Such an account holds no identity keys: its password hash alone changes.
                        bSucceeded = true;
                    }

                    if (bSucceeded)
                    {
                        if (listFile != null)
                        {
                            // File.Replace moves the staged ".NEW" over the live file and keeps
                            // the old content as ".BAK". Pairs whose staged or live file is
                            // missing are skipped, which covers the mobile-copy pairs that have no
                            // staged file.
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                string strTemporaryFile = pairs.strNewFileName;
                                string strActual = pairs.strOldFileName;
                                if (File.Exists(strTemporaryFile) && File.Exists(strActual))
                                {
                                    File.Replace(strTemporaryFile, strActual, strActual + ".BAK");
                                }
                            }
                        }


                        // Files are swapped before the commit, so a failed swap throws while the
                        // transaction is still open, and the finally block then restores from
                        // ".BAK" and rolls back. A failing Commit also leaves the transaction set,
                        // with the same result.
                        if (transaction != null)
                        {
                            transaction.Commit();
                            transaction = null;
                        }

                        // By now all replaces are quite clear, lets remove the previous backup file
                        if (listFile != null)
                        {

                            // Once committed, the ".BAK" files are no longer needed and are
                            // deleted, including those of the mobile copies.
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                if (File.Exists(pairs.strOldFileName + ".BAK"))
                                {
                                    File.Delete(pairs.strOldFileName + ".BAK");
                                }
                            }
                        }
                        bSuccess = true;
                    }
                    else
                    {
                        // On this path no file has been swapped yet, so rolling back and clearing
                        // the transaction is enough, and the finally block skips its restore.
                        if (transaction != null)
                        {
                            transaction.Rollback();
                            transaction = null;
                        }
                        bSuccess = false;
                    }

                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown. A thrown error leaves the transaction set for the
                // finally block to handle.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
                bSuccess = false;
            }
            finally
            {
                // Lets copy back the backup data from the file if the transaction could not be committed
                if (transaction != null)
                {
                    // Runs only when the transaction is still open, that is after an exception or
                    // when no user row was updated. Each swapped file is put back from its ".BAK",
                    // leftover ".BAK" and ".NEW" files are deleted, and the transaction is rolled
                    // back. The ".NEW" name is rebuilt as strOldFileName + ".NEW", which matches
                    // how the files were staged.
                    if (listFile != null)
                    {
                        foreach (FILENAME_PAIRS pairs in listFile)
                        {
                            string strBackup = pairs.strOldFileName + ".BAK";
                            string strActual = pairs.strOldFileName;
                            if (File.Exists(strBackup) && File.Exists(strActual))
                            {
                                File.Replace(strBackup, strActual, null);
                            }
                        }
                    }

                    // Clean Up the Files
                    if (listFile != null)
                    {
                        {
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                if (File.Exists(pairs.strOldFileName + ".BAK"))
                                {
                                    File.Delete(pairs.strOldFileName + ".BAK");
                                }

                                if (File.Exists(pairs.strOldFileName + ".NEW"))
                                {
                                    File.Delete(pairs.strOldFileName + ".NEW");
                                }
                            }
                        }
                    }

                    transaction.Rollback();
                    transaction = null;
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Follows the same commit-or-restore flow as fnReplacePasswordOnTheKeys, with three
        /// differences. user_master always gets an empty pass, whatever the user type. The identity
        /// step runs without a type check. After each file swap, fnSecureKeys rewrites that key's
        /// secondary copy under the new password with the chosen protection. A failed fnSecureKeys
        /// is only logged and does not stop the commit. The transaction is ended here and set to
        /// null through ref.
        /// </summary>
        internal static bool fnReplacePasswordOnTheKeysWithBackup(ref MySqlTransaction transaction, MySqlConnection connection, string oldPassword, string newPassword, long nUserID, long nUserType,
            bool bAllowQuatefenToManageIdentity, string strQuestion1ID, string strQuestion2ID, string strQuestion3ID, string strAnswer1,
            string strAnswer2, string strAnswer3)
        {
            bool bSuccess = false;
            MySqlCommand cmdTransaction = null;


            List<FILENAME_PAIRS> listFile = null;

            try
            {
                int nRowsAffected = 0;
                
                    string strSQL = "UPDATE user_master SET pass='',changepassword=false, " + "modified=UTC_TIMESTAMP WHERE user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString());
                    cmdTransaction = new MySqlCommand(strSQL, connection, transaction);
                    nRowsAffected = cmdTransaction.ExecuteNonQuery();               

                if (nRowsAffected > 0)
                {

                    bool bSucceeded = true;

                    // Unlike fnReplacePasswordOnTheKeys, the identity step here is called for
                    // every user type.
                    bSucceeded = fnReplacePasswordOnIdentities(nUserID, nUserType, oldPassword, newPassword, connection, out listFile);

                    if (bSucceeded)
                    {
                        if (listFile != null)
                        {
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                string strTemporaryFile = pairs.strNewFileName;
                                string strActual = pairs.strOldFileName;
                                if (File.Exists(strTemporaryFile) && File.Exists(strActual))
                                {
                                    File.Replace(strTemporaryFile, strActual, strActual + ".BAK");
                                }

                                // fnSecureKeys builds its own path under the individuals folder,
                                // so only the bare file name is passed. It must run after
                                // File.Replace, because it opens the live file with newPassword,
                                // and that works only once the re-encrypted content is in place.
                                string strDecryptionKey = Path.GetFileName(strActual);

                                // Now lets also secure it (a key's pair, not that of a mobile copy)
                                if(strTemporaryFile != "" && !fnSecureKeys(strDecryptionKey, newPassword, bAllowQuatefenToManageIdentity, strQuestion1ID, strAnswer1, strQuestion2ID, strAnswer2, strQuestion3ID, strAnswer3))
                                {
                                    KHelper.fnCaptureExceptionToLogs("Maintenance", "Maintenance", "fnReplacePasswordOnTheKeysWithBackup", null, "Could not generate the secure keys for: " + strDecryptionKey);
                                }
                            }
                        }


                        if (transaction != null)
                        {
                            transaction.Commit();
                            transaction = null;
                        }

                        // By now all replaces are quite clear, lets remove the previous backup file
                        if (listFile != null)
                        {

                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                if (File.Exists(pairs.strOldFileName + ".BAK"))
                                {
                                    File.Delete(pairs.strOldFileName + ".BAK");
                                }
                            }
                        }
                        bSuccess = true;
                    }
                    else
                    {
                        if (transaction != null)
                        {
                            transaction.Rollback();
                            transaction = null;
                        }
                        bSuccess = false;
                    }

                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
                bSuccess = false;
            }
            finally
            {
                // Lets copy back the backup data from the file if the transaction could not be committed
                if (transaction != null)
                {
                    if (listFile != null)
                    {
                        foreach (FILENAME_PAIRS pairs in listFile)
                        {
                            string strBackup = pairs.strOldFileName + ".BAK";
                            string strActual = pairs.strOldFileName;
                            if (File.Exists(strBackup) && File.Exists(strActual))
                            {
                                File.Replace(strBackup, strActual, null);
                            }
                        }
                    }

                    // Clean Up the Files
                    if (listFile != null)
                    {
                        {
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                if (File.Exists(pairs.strOldFileName + ".BAK"))
                                {
                                    File.Delete(pairs.strOldFileName + ".BAK");
                                }

                                if (File.Exists(pairs.strOldFileName + ".NEW"))
                                {
                                    File.Delete(pairs.strOldFileName + ".NEW");
                                }
                            }
                        }
                    }

                    transaction.Rollback();
                    transaction = null;
                }
            }

            return bSuccess;
        }




        /// <summary>
        /// Works like fnReplacePasswordOnTheKeys, but can target a single key and can skip the
        /// account update. With bChangePasswordOnUserMasterAccount false, nRowsAffected starts at
        /// 1, so the key work runs without touching user_master. strKeysID narrows the work only
        /// for individual users. The transaction is ended here and set to null through ref.
        /// </summary>
        internal static bool fnReplacePasswordOnSingleKey(ref MySqlTransaction transaction, MySqlConnection connection, string oldPassword, string newPassword, bool bChangePassword, long nUserID, long nUserType, string strKeysID, bool bChangePasswordOnUserMasterAccount = true)
        {
            bool bSuccess = false;
            MySqlCommand cmdTransaction = null;

            List<FILENAME_PAIRS> listFile = null;

            try
            {
                // The hash is computed even when it is not stored.
                string strPassword = KSecure.SimpleHash.ComputeHash(newPassword, "SHA512", false);

                int nRowsAffected = 1;

                if (bChangePasswordOnUserMasterAccount)
                {
                    string strSQL = "";
                    // Here corporate users also get the SHA512 hash stored, whereas
                    // fnReplacePasswordOnTheKeys gives them an empty pass; only individual users
                    // get an empty pass.
                    if (nUserType != (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE)
                    {
                        // bChangePassword.ToString() yields "True" or "False", which MySQL accepts
                        // as the boolean literals TRUE and FALSE.
                        strSQL = "UPDATE user_master SET pass='" + MySqlHelper.EscapeString(strPassword) + "',changepassword=" + bChangePassword.ToString() + ", " +
                            "modified=UTC_TIMESTAMP WHERE user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString());
                    }
                    else
                    {
                        strSQL = "UPDATE user_master SET pass='',changepassword=" + bChangePassword.ToString() + ", " +
                            "modified=UTC_TIMESTAMP WHERE user_master_id=" + MySqlHelper.EscapeString(nUserID.ToString());
                    }
                    cmdTransaction = new MySqlCommand(strSQL, connection, transaction);
                    nRowsAffected = cmdTransaction.ExecuteNonQuery();
                }


                if (nRowsAffected > 0)
                {

                    bool bSucceeded = true;

                    if (nUserType == (int)KHelper.KUserType.kINDIVIDUAL_USER_TYPE || nUserType == (int)KHelper.KUserType.kCORPORATE_USER_TYPE)
                    {
                        // lets go and read the identities and also do this
                        bSucceeded = KMaintenance.fnReplacePasswordOnIdentities(nUserID, nUserType, oldPassword, newPassword, connection, out listFile, strKeysID);
                    }
                    else
                    {
                        // Such an account holds no identity keys: its password hash alone changes.
                        bSucceeded = true;
                    }

                    // Swaps, commits and deletes the ".BAK" files in the same order, and for the
                    // same reasons, as fnReplacePasswordOnTheKeys.
                    if (bSucceeded)
                    {
                        if (listFile != null)
                        {
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                string strTemporaryFile = pairs.strNewFileName;
                                string strActual = pairs.strOldFileName;
                                if (File.Exists(strTemporaryFile) && File.Exists(strActual))
                                {
                                    File.Replace(strTemporaryFile, strActual, strActual + ".BAK");
                                }
                            }
                        }

                        if (transaction != null)
                        {
                            transaction.Commit();
                            transaction = null;
                        }

                        // By now all replaces are quite clear, lets remove the previous backup file
                        if (listFile != null)
                        {

                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                if (File.Exists(pairs.strOldFileName + ".BAK"))
                                {
                                    File.Delete(pairs.strOldFileName + ".BAK");
                                }
                            }
                        }
                        bSuccess = true;
                    }
                    else
                    {
                        if (transaction != null)
                        {
                            transaction.Rollback();
                            transaction = null;
                        }
                        bSuccess = false;
                    }

                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
                bSuccess = false;
            }
            finally
            {
                // Lets copy back the backup data from the file if the transaction could not be committed
                if (transaction != null)
                {
                    // When the transaction is still open, the swapped files are restored from
                    // ".BAK", leftovers are deleted and the transaction is rolled back, as in
                    // fnReplacePasswordOnTheKeys.
                    if (listFile != null)
                    {
                        foreach (FILENAME_PAIRS pairs in listFile)
                        {
                            string strBackup = pairs.strOldFileName + ".BAK";
                            string strActual = pairs.strOldFileName;
                            if (File.Exists(strBackup) && File.Exists(strActual))
                            {
                                File.Replace(strBackup, strActual, null);
                            }
                        }
                    }

                    // Clean Up the Files
                    if (listFile != null)
                    {
                        {
                            foreach (FILENAME_PAIRS pairs in listFile)
                            {
                                if (File.Exists(pairs.strOldFileName + ".BAK"))
                                {
                                    File.Delete(pairs.strOldFileName + ".BAK");
                                }

                                if (File.Exists(pairs.strOldFileName + ".NEW"))
                                {
                                    File.Delete(pairs.strOldFileName + ".NEW");
                                }
                            }
                        }
                    }

                    transaction.Rollback();
                    transaction = null;
                }
            }

            return bSuccess;
        }



        /// <summary>
        /// Re-protects one ring key that is stored under a constant passphrase, so that it opens
        /// with strPasswordPlain. The row is loaded by its ID, and bUser picks the individuals or
        /// admin folder. The file's base64 content is decrypted, encrypted with the new password
        /// and written back as base64 under the same name. Returns true only after the rewrite. A
        /// missing row, an empty file or a failed decrypt returns false, and errors are logged
        /// rather than thrown.
        /// </summary>
        internal static bool fnReplacePasswordOnSMIMEKey(long nQuatefenRingID, MySqlConnection connection, string strOldPassword, string strPasswordPlain, bool bUser)
        {
            bool bOk = false;
            MySqlDataReader reader = null;
            MySqlCommand cmd = null;

            string strQuery = "";

            string strCorporateFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

            try
            {
                strQuery = "SELECT * from quatefenring where quatefenring_id=@quatefenring_id";

                cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.Add("@quatefenring_id", MySqlDbType.Int64).Value = nQuatefenRingID;
                reader = cmd.ExecuteReader();

                if (reader.Read())
                {
                    string keyfilename = reader["keyfilename"].ToString();

                    string strFolderToLook = "";
                    string strData = "";

                    if (bUser)
                    {
                        strFolderToLook = strIndividualsFolder;
                    }
                    else
                    {
                        strFolderToLook = strCorporateFolder;
                    }

                    // The file name comes from keyfilename and is joined to the folder by
                    // concatenation.
                    strData = KSupportFunctions.fnReadKeyFileData(strFolderToLook, keyfilename, false, null, null, null);
                    if (!string.IsNullOrEmpty(strData))
                    {
                        byte[] fileContents = Convert.FromBase64String(strData);

                        byte[] srPlainTextBytes;

                        // Old password is Hard-coded on Quatefen Services. We need to decrypt with this and encrypt with the password user supplied
                        if (KSecure.SymmIOS.Decrypt(fileContents, "REPLACE_WITH_FIXED_COMMUNICATIONS_KEY", out srPlainTextBytes))
                        {
                            // The bytes are encrypted with SymmIOS, the scheme the backup methods
                            // use to open ring keys with the account password.
                            byte[] encryptedBytes = KSecure.SymmIOS.Encrypt(srPlainTextBytes, strPasswordPlain);
                            string strEncryptedSMIMEKey = Convert.ToBase64String(encryptedBytes);

                            // The old file is deleted before the new one is written under the same
                            // name.
                            File.Delete(strFolderToLook + keyfilename);
                            using (StreamWriter writer = new StreamWriter(strFolderToLook + keyfilename))
                            {
                                writer.Write(strEncryptedSMIMEKey);
                            }

                            bOk = true;
                        }
                        else
                        {
                            KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Unable to decrypt file:" + fileContents);
                        }
                    }
                    else
                    {
                        KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), null, "Could not read the key file data from: " + strFolderToLook + " filename: " + keyfilename);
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
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "nQuatefenRingID:" + nQuatefenRingID);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return bOk;
        }

        /// <summary>
        /// Writes a second copy of a key that can be opened without the account password. The live
        /// decryption file is read from the individuals folder and decrypted with strPassword. If
        /// that yields text, it is re-encrypted and saved as "&lt;name&gt;.quatefen" under a
        /// constant passphrase when bAllowQuatefenToManageIdentity is set, and otherwise as
        /// "&lt;name&gt;.user" under a hash of the three answers. Any earlier file of the chosen
        /// kind is deleted first. Returns false and logs when the key cannot be decrypted.
        /// </summary>
        public static bool fnSecureKeys(string decryptionkey, string strPassword, bool bAllowQuatefenToManageIdentity,
            string strQuestion1ID, string strAnswer1, string strQuestion2ID, string strAnswer2, string strQuestion3ID, string strAnswer3)
        {
            bool bSuccess = false;
            string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

            try
            {
                string strDecryptionFileData = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, decryptionkey, false, null, null, null);

                string strDecryptionFilePlain = "";
                // The flag returned by Decrypt is not used; success is judged by a non-empty
                // plaintext.
                KSecure.Symm.Decrypt(strDecryptionFileData, strPassword, out strDecryptionFilePlain);

                if (!string.IsNullOrEmpty(strDecryptionFilePlain))
                {
                    string strFilePath = "";
                    string key = "";

                    if (bAllowQuatefenToManageIdentity)
                    {
                        // Delet eold secure file
                        strFilePath = Path.Combine(strIndividualsFolder, decryptionkey + ".quatefen");
                        if (File.Exists(strFilePath))
                        {
                            try
                            {
                                File.Delete(strFilePath);

                            }
                            catch (Exception)
                            {
                            }
                        }

                        key = "REPLACE_WITH_MANAGED_BACKUP_KEY";
                    }
                    else
                    {
                        // Delet old secure file
                        strFilePath = Path.Combine(strIndividualsFolder, decryptionkey + ".user");
                        if (File.Exists(strFilePath))
                        {
                            try
                            {
                                File.Delete(strFilePath);

                            }
                            catch (Exception)
                            {
                            }
                        }

                        // The answers are upper-cased, stripped of spaces and trimmed, then joined
                        // in order and hashed with SHA512. Example: " Blue sky ", "rex" and
                        // "Paris" give "BLUESKY" + "REX" + "PARIS" = "BLUESKYREXPARIS" before
                        // hashing. fnResetPasswordWithAnswerBackup builds the key the same way, so
                        // both must change together. A null answer throws and is logged by the
                        // catch below.
                        key = strAnswer1.ToUpper().Replace(" ", "").Trim() + strAnswer2.ToUpper().Replace(" ", "").Trim() + strAnswer3.Replace(" ", "").ToUpper().Trim();
                        key = KSecure.SimpleHash.ComputeHash(key, "SHA512", false);
                    }

                    string fileDataNew = KSecure.Symm.Encrypt(strDecryptionFilePlain, key);

                    // StreamWriter creates the file at strFilePath, or overwrites it if it exists.
                    using (StreamWriter writer = new StreamWriter(strFilePath))
                    {
                        writer.Write(fileDataNew.ToString());
                    }

                    bSuccess = true;
                }
                else
                {
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to decrypt the key: " + decryptionkey, false);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Decryptionkey:" + decryptionkey);
            }

            return bSuccess;
        }

        /// <summary>
        /// Restores a key from its ".quatefen" copy. The copy is decrypted with the same constant
        /// passphrase fnSecureKeys used, and the plain key is written anew as the main file,
        /// ".symm" and ".symmsensi", each encrypted with strNewPassword. Existing files are deleted
        /// before writing, no backups are kept and the database is not touched. Returns false and
        /// logs when the copy is missing, empty or cannot be decrypted.
        /// </summary>
        internal static bool fnResetPasswordWithQuatefenBackup(string strDecryptionFileName, string strNewPassword)
        {
            bool bSuccess = false;
            try
            {
                string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();

                // Existence is checked on a Path.Combine path, while the read below passes folder
                // and file name separately to fnReadKeyFileData.
                string strFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName + ".quatefen");
                
                if (File.Exists(strFilePath))
                {
                    string trustiveEncryption = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strDecryptionFileName + ".quatefen", false, null, null, null);

                    if (!string.IsNullOrEmpty(trustiveEncryption))
                    {
                        string strPlainText = "";
                        string key = "REPLACE_WITH_MANAGED_BACKUP_KEY";
                        // As in fnSecureKeys, the flag from Decrypt is ignored, and an empty
                        // result counts as failure.
                        KSecure.Symm.Decrypt(trustiveEncryption, key, out strPlainText);

                        if (!string.IsNullOrEmpty(strPlainText))
                        {
                            // The three encodings match those of fnReplacePasswordOnIdentities:
                            // the main format, SymmIOS for ".symm" and Encrypt_Sens for
                            // ".symmsensi".
                            string strDecryptionEncrypted = KSecure.Symm.Encrypt(strPlainText, strNewPassword);
                            string strDecryptionEncryptedIOS = KSecure.SymmIOS.Encrypt(strPlainText, strNewPassword);
                            string strDecryptionEncryptedIOSSense = KSecure.SymmIOS_Sens.Encrypt_Sens(strPlainText, strNewPassword);

                            string strTrustiveDecryptionFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName);
                            string strIOSDecryptionFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName + ".symm");
                            string strIOSDecryptionSensitiveFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName + ".symmsensi");

                            // Each file is deleted, with errors ignored, and then rewritten. If a
                            // delete fails, StreamWriter still overwrites the file or throws. A
                            // throw ends the method with false, after any earlier files were
                            // already rewritten.
                            if (File.Exists(strTrustiveDecryptionFilePath))
                            {
                                try
                                {
                                    File.Delete(strTrustiveDecryptionFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            using (StreamWriter writer = new StreamWriter(strTrustiveDecryptionFilePath))
                            {
                                writer.Write(strDecryptionEncrypted);
                            }

                            if (File.Exists(strIOSDecryptionFilePath))
                            {
                                try
                                {
                                    File.Delete(strIOSDecryptionFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            using (StreamWriter writer = new StreamWriter(strIOSDecryptionFilePath))
                            {
                                writer.Write(strDecryptionEncryptedIOS);
                            }

                            if (File.Exists(strIOSDecryptionSensitiveFilePath))
                            {
                                try
                                {
                                    File.Delete(strIOSDecryptionSensitiveFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            using (StreamWriter writer = new StreamWriter(strIOSDecryptionSensitiveFilePath))
                            {
                                writer.Write(strDecryptionEncryptedIOSSense);
                            }


                            // The ".quatefen" copy itself is kept, so it can be used again.
                            bSuccess = true;
                        }
                        else
                        {
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to extract key from quatefen backup key", false);
                        }
                    }
                    else
                    {
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to read key from quatefen backup key", false);
                    }
                }
                else
                {
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to find quatefen backup key", false);
                }
            
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Decryptionkey:" + strDecryptionFileName);
            }

            return bSuccess;
        }


        /// <summary>
        /// Restores a key from its ".user" copy using the three answers, then writes the main file,
        /// ".symm" and ".symmsensi" under strNewPassword, as fnResetPasswordWithQuatefenBackup
        /// does. strError names the failing step: a missing copy, an unreadable copy or wrong
        /// answers. An exception is logged and returns false with strError left empty.
        /// </summary>
        internal static bool fnResetPasswordWithAnswerBackup(string strDecryptionFileName, string strNewPassword, string strAnswer1, string strAnswer2, string strAnswer3, out string strError)
        {
            bool bSuccess = false;
            strError = "";

            try
            {
                string strIndividualsFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
                string strFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName + ".user");

                if (File.Exists(strFilePath))
                {
                    string strFileData = KSupportFunctions.fnReadKeyFileData(strIndividualsFolder, strDecryptionFileName + ".user", false, null, null, null);

                    if (!string.IsNullOrEmpty(strFileData))
                    {
                        string strFilePlainText = "";

                        // The answers must be normalised exactly as in fnSecureKeys, or the hash
                        // differs and the copy cannot be opened. Example: "paris " and "PARIS"
                        // both give "PARIS".
                        string key = strAnswer1.ToUpper().Replace(" ", "").Trim() + strAnswer2.ToUpper().Replace(" ", "").Trim() + strAnswer3.Replace(" ", "").ToUpper().Trim();
                        key = KSecure.SimpleHash.ComputeHash(key, "SHA512", false);

                        KSecure.Symm.Decrypt(strFileData, key, out strFilePlainText);

                        // An empty result is taken to mean the answers were wrong.
                        if (!string.IsNullOrEmpty(strFilePlainText))
                        {
                            string strDecryptionEncrypted = KSecure.Symm.Encrypt(strFilePlainText, strNewPassword);
                            string strDecryptionEncryptedIOS = KSecure.SymmIOS.Encrypt(strFilePlainText, strNewPassword);
                            string strDecryptionEncryptedIOSSense = KSecure.SymmIOS_Sens.Encrypt_Sens(strFilePlainText, strNewPassword);

                            string strTrustiveDecryptionFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName);
                            string strIOSDecryptionFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName + ".symm");
                            string strIOSDecryptionSensitiveFilePath = Path.Combine(strIndividualsFolder, strDecryptionFileName + ".symmsensi");

                            if (File.Exists(strTrustiveDecryptionFilePath))
                            {
                                try
                                {
                                    File.Delete(strTrustiveDecryptionFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            using (StreamWriter writer = new StreamWriter(strTrustiveDecryptionFilePath))
                            {
                                writer.Write(strDecryptionEncrypted);
                            }

                            if (File.Exists(strIOSDecryptionFilePath))
                            {
                                try
                                {
                                    File.Delete(strIOSDecryptionFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            using (StreamWriter writer = new StreamWriter(strIOSDecryptionFilePath))
                            {
                                writer.Write(strDecryptionEncryptedIOS);
                            }

                            if (File.Exists(strIOSDecryptionSensitiveFilePath))
                            {
                                try
                                {
                                    File.Delete(strIOSDecryptionSensitiveFilePath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            using (StreamWriter writer = new StreamWriter(strIOSDecryptionSensitiveFilePath))
                            {
                                writer.Write(strDecryptionEncryptedIOSSense);
                            }


                            // Reached only after all three files have been written.
                            bSuccess = true;
                        }
                        else
                        {
                            strError = "The answers that you have entered are not correct";
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs("The answers that you have entered are not correct", false);
                        }
                    }
                    else
                    {
                        strError = "Unable to read the backup key";
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to read the backup key", false);
                    }
                }
                else
                {
                    strError = "Unable to find the backup key";
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Unable to find the backup key", false);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Decryptionkey:" + strDecryptionFileName);
            }

            return bSuccess;
        }
    }
}
