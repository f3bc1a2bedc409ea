/*
 * Works with corporate identities whose account the database marks as hybrid, whose keys must be
 * readable in the hybrid key folder. LicensedCorporate builds a licensed account. When asked, it
 * also sets ishybrid and adds the onsite_configuration row that points at strStandIn. AddUser adds
 * an identity and returns the file name of its decryption key, and Opens checks a key file against
 * a password. The classes in the "db" collection share one fixture, so each test makes its own
 * account and takes its emails from that account's domain.
 */
using System;
using System.IO;
using System.Xml;
using KSecure;
using MySql.Data.MySqlClient;
using Xunit;
using static LordaVel.Tests.KAuthTests;
using static LordaVel.Tests.TwoFactorTests;

namespace LordaVel.Tests
{
    /// <summary>
    /// Accounts made hybrid in the database, pointing at the hybrid server stand-in.
    /// </summary>
    [Collection("db")]
    public class HybridTests
    {
        /// <summary>
        /// Written as hybrid_point_url for hybrid accounts and passed as the target of
        /// fnMoveKeysToHybridServer.
        /// </summary>
        private const string strStandIn = "http://127.0.0.1:8080/stubs/HybridTools/HybridTools.asmx";
        /// <summary>
        /// Opens appends the key file name straight onto this path, so the trailing slash is
        /// needed.
        /// </summary>
        private const string strHybridKeys = "/tmp/lordavel/hybrid/individual/";
        private readonly DbFixture db;

        public HybridTests(DbFixture fixture)
        {
            db = fixture;
        }

        /// <summary>
        /// With bHybrid false the account is left as created, so its keys start out local, as
        /// LocalKeyMovesToTheHybridServer needs. With true, the flag and the onsite row are both
        /// set; manager_url gets a value, and the service and gms URLs stay empty.
        /// </summary>
        private long LicensedCorporate(bool bHybrid, out string strDomain, out string strAdminEmail, out string strLicenseID)
        {
            long nID = Corporate.CreateLicensed(db, 5, out strDomain, out strAdminEmail, out strLicenseID);
            if (bHybrid)
            {
                db.Exec("UPDATE user_master SET ishybrid=true WHERE user_master_id=" + nID);
                db.Exec("INSERT INTO onsite_configuration (user_master_id, hybrid_point_url, service_point_url, manager_url, gms_point_url) VALUES (" + nID + ", '" + strStandIn + "', '', 'http://127.0.0.1:8080/manager/', '')");
            }
            return nID;
        }

        private string AddUser(long nID, string strDomain, string strAdminEmail, string strLicenseID, string strEmail, string strPassword)
        {
            Assert.True(KSupportFunctions.fnDomainEmail_Insert(db.Connection, strAdminEmail, "AdminPass1", strDomain, strEmail, false, "", strLicenseID, nID.ToString(), out string strRef, "DEFAULT GROUP", true, E(strPassword)));
            // The decryptionkey column holds the key file name that is used under the individual,
            // corporate and hybrid folders alike.
            return Convert.ToString(db.Scalar("SELECT decryptionkey FROM keysdata WHERE email='" + strEmail + "'"));
        }

        private static bool Opens(string strFolder, string strFile, string strPassword)
        {
            // Both conditions must hold: Symm.Decrypt must report success, and its output must
            // begin with <RSAKeyValue>.
            return Symm.Decrypt(File.ReadAllText(strFolder + strFile), strPassword, out string strKey) && strKey.StartsWith("<RSAKeyValue>");
        }

        [Fact]
        public void HybridKeyLivesOnTheServerAndItsOwnerLogsInAndChangesPassword()
        {
            long nID = LicensedCorporate(true, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "ann@" + strDomain;
            string strDec = AddUser(nID, strDomain, strAdminEmail, strLicenseID, strEmail, "HybPass1");
            // The local copy is only checked to begin with the private-key signature. The hybrid
            // copy must actually open with the password.
            Assert.StartsWith(Constants.PRIVATEKEYSIGNATURE_START, File.ReadAllText("/tmp/lordavel/individual/" + strDec));
            Assert.True(Opens(strHybridKeys, strDec, "HybPass1"));

            Assert.Equal("true", Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "HybPass1")).Text("/jalnofen/result"));
            Assert.Equal("false", Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "Wrong1")).Text("/jalnofen/result"));

            long nUserID = Convert.ToInt64(db.Scalar("SELECT user_master_id FROM user_master WHERE loginid='" + strEmail + "'"));
            // fnReplacePasswordOnTheKeys takes the transaction by ref, and each call here gets a
            // newly begun one.
            MySqlTransaction transaction = db.Connection.BeginTransaction();
            Assert.True(KMaintenance.fnReplacePasswordOnTheKeys(ref transaction, db.Connection, "HybPass1", "HybPass2", nUserID, 4));
            // After the change the hybrid key must open with the new password, and login must
            // succeed with it.
            Assert.True(Opens(strHybridKeys, strDec, "HybPass2"));
            Assert.Equal("true", Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "HybPass2")).Text("/jalnofen/result"));

            // An identity on the server that the old password does not open fails the change,
            // though a later one opens.
            AddUser(nID, strDomain, strAdminEmail, strLicenseID, "zed@" + strDomain, "ZedPass1");
            long nZedID = Convert.ToInt64(db.Scalar("SELECT user_master_id FROM user_master WHERE loginid='zed@" + strDomain + "'"));
            // Zed's key links are replaced by links to both ann's key and zed's own. ORDER BY
            // keys_id puts ann's key, which was created earlier, first.
            db.Exec("DELETE FROM r_retail_users_keys WHERE user_master_id=" + nZedID);
            db.Exec("INSERT INTO r_retail_users_keys (keys_id, user_master_id) SELECT keys_id, " + nZedID + " FROM keysdata WHERE email IN ('" + strEmail + "', 'zed@" + strDomain + "') ORDER BY keys_id");
            transaction = db.Connection.BeginTransaction();
            // ZedPass1 cannot open ann's key, so the change must return false.
            Assert.False(KMaintenance.fnReplacePasswordOnTheKeys(ref transaction, db.Connection, "ZedPass1", "ZedPass2", nZedID, 4));

            // Keys made without shared identities or an administrator go to the server too.
            Assert.True(KSupportFunctions.fnGenerateKeys(out string strEnc, out string strDec2, out string strDate, "plain@" + strDomain, "PlainPass1"));
            Assert.True(Opens(strHybridKeys, strDec2, "PlainPass1"));
        }

        [Fact]
        public void LoginIdWithAWildcardFindsItsOwnIdentity()
        {
            long nID = LicensedCorporate(true, out string strDomain, out string strAdminEmail, out string strLicenseID);
            // In SQL LIKE, _ and % are wildcards, so a pattern match on x%lee would also match
            // x_lee. The two rows differ in key_type, and only the second is linked to the domain.
            db.Exec("INSERT INTO keysdata (key_type, email, validfrom, validto, created) VALUES (1, 'x_lee@" + strDomain + "', UTC_DATE, UTC_DATE, UTC_TIMESTAMP), (0, 'x%lee@" + strDomain + "', UTC_DATE, UTC_DATE, UTC_TIMESTAMP)");
            // For a multi-row INSERT, MySQL's LAST_INSERT_ID() gives the id of the first row.
            // Adding 1 therefore selects the x%lee row.
            db.Exec("INSERT INTO r_domain_keys (domain_id, keys_id) SELECT domain_id, LAST_INSERT_ID() + 1 FROM domains WHERE domain='" + strDomain + "'");
            // The manager_url is set to a value unlike the one LicensedCorporate wrote, so the
            // reply shows the row that was actually used.
            db.Exec("UPDATE onsite_configuration SET manager_url='http://127.0.0.1:8080/onsite/' WHERE user_master_id=" + nID);
            XmlDocument reply = Service.Call("KAuth", "CHECK_LOGIN_ID", "<parameters><loginid>x%lee@" + strDomain + "</loginid></parameters>");
            Assert.Equal("http://127.0.0.1:8080/onsite/", reply.Text("/jalnofen/data"));
        }

        [Fact]
        public void LocalKeyMovesToTheHybridServer()
        {
            // A non-hybrid account makes the key local first. The move is then given strStandIn
            // explicitly.
            long nID = LicensedCorporate(false, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strDec = AddUser(nID, strDomain, strAdminEmail, strLicenseID, "bob@" + strDomain, "LocPass1");
            Assert.True(Opens("/tmp/lordavel/individual/", strDec, "LocPass1"));
            long nKeysID = Convert.ToInt64(db.Scalar("SELECT keys_id FROM keysdata WHERE email='bob@" + strDomain + "'"));

            // strError serves as the assertion message, so a failed move shows its reason.
            Assert.True(KSupportFunctions.fnMoveKeysToHybridServer(nKeysID, strStandIn, db.Connection, out string strError), strError);
            Assert.True(Opens(strHybridKeys, strDec, "LocPass1"));
            // After the move, the local copy must still begin with the private-key signature.
            Assert.StartsWith(Constants.PRIVATEKEYSIGNATURE_START, File.ReadAllText("/tmp/lordavel/individual/" + strDec));

            // A key without a corporate copy moves all the same.
            string strDec2 = AddUser(nID, strDomain, strAdminEmail, strLicenseID, "cy@" + strDomain, "LocPass2");
            // The corporate copy has the key's file name with its extension replaced by .gxk.
            File.Delete("/tmp/lordavel/corporate/" + Path.GetFileNameWithoutExtension(strDec2) + ".gxk");
            nKeysID = Convert.ToInt64(db.Scalar("SELECT keys_id FROM keysdata WHERE email='cy@" + strDomain + "'"));
            Assert.True(KSupportFunctions.fnMoveKeysToHybridServer(nKeysID, strStandIn, db.Connection, out strError), strError);
            Assert.True(Opens(strHybridKeys, strDec2, "LocPass2"));
        }
    }
}
