/*
 * Builds test accounts directly in the database. NewEmail makes a unique address. CreateIndividual
 * generates a key pair, inserts the keysdata row and then inserts the user linked to it. The keys
 * row has to exist first, because its id is passed to fnUserMaster_Insert.
 */
using System;
using MySql.Data.MySqlClient;

namespace LordaVel.Tests
{
    /// <summary>
    /// Makes accounts the way the program makes them: keys from fnGenerateKeys, the keysdata
    /// row as register_me writes it, the user through fnUserMaster_Insert.
    /// </summary>
    public static class TestData
    {
        public static string NewEmail(string strDomain = "example.org")
        {
            return "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@" + strDomain;
        }

        public static long CreateIndividual(DbFixture db, string strEmail, string strPassword, out string strKeysID)
        {
            string strEnc, strDec, strDate;
            if (!KSupportFunctions.fnGenerateKeys(out strEnc, out strDec, out strDate, strEmail, strPassword))
            {
                throw new Exception("fnGenerateKeys failed");
            }
            // The key is Active from today for one year. The trailing SELECT LAST_INSERT_ID runs
            // in the same command and returns the new keys_id.
            MySqlCommand cmd = new MySqlCommand("INSERT INTO keysdata (key_type,email,status,mode,validfrom,validto,renew,notes,lid,created,modified,deleted,invites_sent,invite_acceptance_phase,invited_by_keys_id,keydate,encryptionkey,decryptionkey) "
                + "VALUES (1,@email,'Active','Live',UTC_DATE(),DATE_ADD(UTC_DATE(), INTERVAL 1 YEAR),false,'',@email,UTC_TIMESTAMP,UTC_TIMESTAMP,false,0,false,-1,@keydate,@enc,@dec);SELECT LAST_INSERT_ID()", db.Connection);
            // The address is stored lower-cased; the same parameter fills both email and lid.
            cmd.Parameters.AddWithValue("@email", strEmail.ToLower());
            cmd.Parameters.AddWithValue("@keydate", strDate);
            cmd.Parameters.AddWithValue("@enc", strEnc);
            cmd.Parameters.AddWithValue("@dec", strDec);
            strKeysID = Convert.ToString(cmd.ExecuteScalar());
            // The keysdata row was inserted before this transaction began, so it stays even when
            // the user insert fails and an exception is thrown.
            MySqlTransaction transaction = db.Connection.BeginTransaction();
            string strUserMasterID;
            // The user gets type 4, an empty password argument, and the new keys id as the link to
            // its key.
            if (!KSupportFunctions.fnUserMaster_Insert(out strUserMasterID, db.Connection, ref transaction, strEmail, "", "", "", false,
                null, null, null, null, null, null, null, null, null, strEmail, null, 4, null, -1, null, false, strKeysID))
            {
                throw new Exception("fnUserMaster_Insert failed");
            }
            transaction.Commit();
            return Convert.ToInt64(strUserMasterID);
        }
    }
}
