/*
 * Builds a corporate account the way the portal leaves one, writing straight to the test database.
 * It generates the administrator's keys with KSupportFunctions.fnGenerateKeys and decrypts the
 * private key back for the caller. CreateLicensed wraps Create with a random domain and adds a
 * paid licence row.
 */
using System;
using MySql.Data.MySqlClient;

namespace LordaVel.Tests
{
    /// <summary>
    /// A corporate account as the portal leaves it: the user_master row (type 3), its domain,
    /// configuration rows, and the administrator placeholder identity with keys from fnGenerateKeys.
    /// </summary>
    public static class Corporate
    {
        public static long Create(DbFixture db, string strDomain, string strAdminPassword, out string strAdminEmail, out string strAdminPrivateKey)
        {
            db.Exec("INSERT INTO user_master (loginid, pass, user_type, company_name, email1, owner_id, created) VALUES ('admin@" + strDomain + "', '', 3, 'Co " + strDomain + "', 'admin@" + strDomain + "', -1, UTC_TIMESTAMP)");
            // LAST_INSERT_ID is per connection, so it must run on the same connection straight
            // after the user_master insert to return this account's id.
            long nID = Convert.ToInt64(db.Scalar("SELECT LAST_INSERT_ID()"));
            db.Exec("INSERT INTO domains (domain, user_master_id) VALUES ('" + strDomain + "', " + nID + ")");
            string strError = "";
            KConfiguration.fnCorporateCreateConfiguration(ref strError, nID.ToString(), db.Connection);
            // The administrator identity uses a placeholder address built from the new account id,
            // not the admin@ login address written above.
            strAdminEmail = nID + "_admin_no_email@quatefen.com";
            string strEnc, strDec, strDate;
            KSupportFunctions.fnGenerateKeys(out strEnc, out strDec, out strDate, strAdminEmail, strAdminPassword);
            MySqlCommand cmd = new MySqlCommand("INSERT INTO keysdata (key_type,email,status,mode,validfrom,validto,created,keydate,encryptionkey,decryptionkey) "
                + "VALUES (1,@email,'Active','Live',UTC_DATE(),DATE_ADD(UTC_DATE(), INTERVAL 10 YEAR),UTC_TIMESTAMP,@keydate,@enc,@dec)", db.Connection);
            cmd.Parameters.AddWithValue("@email", strAdminEmail);
            cmd.Parameters.AddWithValue("@keydate", strDate);
            cmd.Parameters.AddWithValue("@enc", strEnc);
            cmd.Parameters.AddWithValue("@dec", strDec);
            cmd.ExecuteNonQuery();
            // strDec is used as a key file name in the individual folder. The file's text is
            // decrypted with the administrator password to hand back the private key.
            KSecure.Symm.Decrypt(KSupportFunctions.fnReadKeyFileData("/tmp/lordavel/individual/", strDec), strAdminPassword, out strAdminPrivateKey);
            return nID;
        }

        /// <summary>
        /// A corporate account on a new domain with a paid licence of nSeats seats.
        /// </summary>
        public static long CreateLicensed(DbFixture db, int nSeats, out string strDomain, out string strAdminEmail, out string strLicenseID)
        {
            // Eight hex digits of a new GUID give each call its own domain, so repeated calls do
            // not collide in the domains table.
            strDomain = "corp" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            long nID = Create(db, strDomain, "AdminPass1", out strAdminEmail, out string strAdminKey);
            db.Exec("INSERT INTO corp_license (user_master_id, license_type, status, start_date, days, users) VALUES (" + nID + ", 3, 0, UTC_TIMESTAMP, 365, " + nSeats + ")");
            strLicenseID = Convert.ToString(db.Scalar("SELECT LAST_INSERT_ID()"));
            return nID;
        }
    }
}
