/*
 * Removes the key files behind a keysdata record, found by key id or by email address, and sets a
 * user's backup-needed flag. Both delete methods read the encryptionkey and decryptionkey columns
 * of the first matching row through the caller's open connection, close the reader, then delete
 * both files from both configured folders. Delete-path errors are logged and swallowed, while the
 * flag update passes its errors to the caller.
 */
using System;
using System.Linq;
using KeyManager;
using System.IO;
using System.Reflection;
using KHelperFunctions;
using ConfigReader;
using MySql.Data.MySqlClient;

namespace LordaVel
{
    public partial class KSupportFunctions
    {
        internal static void fnDeletePhysicalKeysRelatedToKeysID(string strKeysID, MySqlConnection connection)
        {
            MySqlDataReader mysqlDataReader = null;
            try
            {
                // Folder values are joined to file names by plain string concatenation, so each
                // configured folder must already end with a path separator.
                string corporateAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                string individualFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
                string encryptionKey = "";
                string decryptionKey = "";

                string selectQuery = "SELECT * from keysdata WHERE keys_id=@keys_id";
                MySqlCommand cmd = new MySqlCommand(selectQuery, connection);
                // A non-numeric strKeysID makes Convert.ToInt64 throw; the catch below logs it and
                // no files are touched.
                cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);
                mysqlDataReader = cmd.ExecuteReader();
                // Only the first matching row is read; with no match both names stay empty and
                // nothing is deleted.
                if (mysqlDataReader.Read())
                {
                    encryptionKey = mysqlDataReader["encryptionkey"].ToString();
                    decryptionKey = mysqlDataReader["decryptionkey"].ToString();
                }
                // The reader is closed before any file work so the connection is released as soon
                // as the names are known; the finally block only matters when an exception skips
                // this line.
                if (mysqlDataReader != null) { mysqlDataReader.Close(); mysqlDataReader = null; }

                // Both names must be non-empty, so a row holding only one key deletes neither
                // file.
                if (!string.IsNullOrEmpty(encryptionKey) && !string.IsNullOrEmpty(decryptionKey))
                {
                    // File.Delete does not throw when a file is missing, but any other failure
                    // stops the remaining deletes and goes to the log.
                    File.Delete(individualFolder + encryptionKey);
                    File.Delete(individualFolder + decryptionKey);
                    File.Delete(corporateAdminFolder + encryptionKey);
                    File.Delete(corporateAdminFolder + decryptionKey);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "strkeysid: " + strKeysID);
            }
            finally
            {
                if (mysqlDataReader != null) { mysqlDataReader.Close(); mysqlDataReader = null; }
            }
        }


        /// <summary>
        /// Same flow as the key-id version, keyed on email; if several rows share an email, only
        /// the first row's files are removed.
        /// </summary>
        internal static void fnDeletePhysicalKeysRelatedToEmailAddress(string strEmailAddress, MySqlConnection connection)
        {
            MySqlDataReader mysqlDataReader = null;
            try
            {

                string corporateAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder").ToString();
                string individualFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder").ToString();
                string encryptionKey = "";
                string decryptionKey = "";

                string selectQuery = "SELECT * from keysdata WHERE email=@email";
                MySqlCommand cmd = new MySqlCommand(selectQuery, connection);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailAddress;
                mysqlDataReader = cmd.ExecuteReader();
                if (mysqlDataReader.Read())
                {
                    encryptionKey = mysqlDataReader["encryptionkey"].ToString();
                    decryptionKey = mysqlDataReader["decryptionkey"].ToString();
                }
                if (mysqlDataReader != null) { mysqlDataReader.Close(); mysqlDataReader = null; }

                if (!string.IsNullOrEmpty(encryptionKey) && !string.IsNullOrEmpty(decryptionKey))
                {
                    File.Delete(individualFolder + encryptionKey);
                    File.Delete(individualFolder + decryptionKey);
                    File.Delete(corporateAdminFolder + encryptionKey);
                    File.Delete(corporateAdminFolder + decryptionKey);
                }

            }
            catch (Exception ex)
            {
                // The email address is logged as context so the failed record can be traced.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "strEmailAddress :" + strEmailAddress);
            }
            finally
            {
                if (mysqlDataReader != null) { mysqlDataReader.Close(); mysqlDataReader = null; }
            }
        }

        internal static void fnSetNeedToBackupKeys(long nUserID, bool value, MySqlConnection connection)
        {
            try
            {
                string strUpdateQuery = "UPDATE user_master SET need_to_back_up_keys=@need_to_back_up_keys WHERE user_master_id=@user_master_id";
                MySqlCommand cmd = new MySqlCommand(strUpdateQuery, connection);
                cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserID;
                // The bool is sent as bit 1 or 0, e.g. true stores 1 in need_to_back_up_keys.
                if (value)
                {
                    cmd.Parameters.Add("@need_to_back_up_keys", MySqlDbType.Bit).Value = 1;
                }
                else
                {
                    cmd.Parameters.Add("@need_to_back_up_keys", MySqlDbType.Bit).Value = 0;
                }

                // No check of affected rows: an unknown nUserID updates nothing and raises no
                // error.
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Unlike the delete methods, failures are rethrown with their stack intact, so
                // callers must handle them.
                throw;
            }

        }

    }
}
