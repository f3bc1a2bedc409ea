/*
 * Exercises password and key maintenance against the live database and the individual key folder.
 * An identity's private key is a file encrypted with the user's password, and the keysdata
 * decryptionkey column gives that file's name. Each test changes, backs up or resets a password,
 * then reopens the key file or logs in to check the result. Accounts come from TestData and
 * Corporate, and each maintenance call is handed a transaction begun on the fixture's shared
 * connection.
 */
using System;
using System.Xml;
using KSecure;
using MySql.Data.MySqlClient;
using Xunit;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class MaintenanceTests
    {
        /// <summary>
        /// Folder holding individual users' key files; names read from keysdata.decryptionkey are
        /// relative to it.
        /// </summary>
        private const string strFolder = "/tmp/lordavel/individual/";
        private readonly DbFixture db;

        public MaintenanceTests(DbFixture fixture)
        {
            db = fixture;
        }

        /// <summary>
        /// Returns the key file name stored on the keys row; the id is joined into the SQL text as
        /// given.
        /// </summary>
        private string DecryptionFile(string strKeysID)
        {
            return Convert.ToString(db.Scalar("SELECT decryptionkey FROM keysdata WHERE keys_id=" + strKeysID));
        }

        private bool Opens(string strFile, string strPassword)
        {
            // A key counts as opened only when decryption reports success and the plaintext also
            // starts like an RSA key in XML form.
            return Symm.Decrypt(KSupportFunctions.fnReadKeyFileData(strFolder, strFile), strPassword, out string strKey) && strKey.StartsWith("<RSAKeyValue>");
        }

        private bool ChangePassword(long nUserID, string strOld, string strNew)
        {
            MySqlTransaction transaction = db.Connection.BeginTransaction();
            // The transaction goes in by ref and is neither committed nor disposed here, so what
            // fnReplacePasswordOnTheKeys does with it decides whether the change persists; 4 is
            // the user type CreateIndividual gives.
            return KMaintenance.fnReplacePasswordOnTheKeys(ref transaction, db.Connection, strOld, strNew, nUserID, 4);
        }

        [Fact]
        public void PasswordChangeReencryptsTheKeyAndLoginTakesTheNewPassword()
        {
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "OldPass1", out string strKeysID);
            Assert.True(ChangePassword(nUserID, "OldPass1", "NewPass2"));
            string strFile = DecryptionFile(strKeysID);
            Assert.True(Opens(strFile, "NewPass2"));
            Assert.False(Opens(strFile, "OldPass1"));
            Assert.Contains("<result>true</result>", KSupportFunctions.LOGIN(strEmail, "NewPass2"));
        }

        [Fact]
        public void ChangeWithAWrongOldPasswordLeavesTheKeyAsItWas()
        {
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "OldPass1", out string strKeysID);
            Assert.False(ChangePassword(nUserID, "NotMine", "NewPass2"));
            Assert.True(Opens(DecryptionFile(strKeysID), "OldPass1"));

            // A second identity that the old password does not open fails the change, and the
            // mobile copy of the first key is put back as it was.
            string strSecond = TestData.NewEmail();
            KSupportFunctions.fnGenerateKeys(out string strEnc, out string strDec, out string strDate, strSecond, "Other1");
            // Adds a second keys row whose file was encrypted with "Other1" and links it to the
            // same user through LAST_INSERT_ID. The user now owns one key the old password opens
            // and one it does not.
            db.Exec("INSERT INTO keysdata (email, validfrom, validto, created, keydate, encryptionkey, decryptionkey) VALUES ('" + strSecond + "', UTC_DATE, UTC_DATE, UTC_TIMESTAMP, '" + strDate + "', '" + strEnc + "', '" + strDec + "')");
            db.Exec("INSERT INTO r_retail_users_keys (keys_id, user_master_id) VALUES (LAST_INSERT_ID(), " + nUserID + ")");
            // A file at the first key's name plus ".symm" is seeded with known text; after the
            // refused change it must still read "before".
            string strMobileCopy = strFolder + DecryptionFile(strKeysID) + ".symm";
            System.IO.File.WriteAllText(strMobileCopy, "before");
            // Refused because the second key does not open with "OldPass1", even though the first
            // one does.
            Assert.False(ChangePassword(nUserID, "OldPass1", "NewPass2"));
            Assert.Equal("before", System.IO.File.ReadAllText(strMobileCopy));
            Assert.True(Opens(DecryptionFile(strKeysID), "OldPass1"));
            // The first identity that the password opens lets the user in.
            Assert.Contains("<result>true</result>", KSupportFunctions.LOGIN(strEmail, "OldPass1"));
        }

        [Fact]
        public void AccountWithoutIdentitiesChangesItsPasswordHash()
        {
            string strLoginID = TestData.NewEmail();
            // Inserts a user of type 2 with an empty keys id and commits it, so the next
            // transaction sees the row.
            MySqlTransaction transaction = db.Connection.BeginTransaction();
            Assert.True(KSupportFunctions.fnUserMaster_Insert(out string strUserMasterID, db.Connection, ref transaction, strLoginID, "Old1", "", "", false,
                null, null, null, null, null, null, null, null, null, strLoginID, null, 2, null, -1, null, false, ""));
            transaction.Commit();
            long nUserID = Convert.ToInt64(strUserMasterID);

            transaction = db.Connection.BeginTransaction();
            // With no key files to re-encrypt, only the stored password changes, which the login
            // with "New2" confirms.
            Assert.True(KMaintenance.fnReplacePasswordOnTheKeys(ref transaction, db.Connection, "Old1", "New2", nUserID, 2));
            Assert.Contains("<result>true</result>", KSupportFunctions.LOGIN(strLoginID, "New2"));
            transaction = db.Connection.BeginTransaction();
            // The single-key call, given an empty last argument, changes the same account's
            // password again, and "New3" then logs in.
            Assert.True(KMaintenance.fnReplacePasswordOnSingleKey(ref transaction, db.Connection, "New2", "New3", false, nUserID, 2, ""));
            Assert.Contains("<result>true</result>", KSupportFunctions.LOGIN(strLoginID, "New3"));
        }

        [Fact]
        public void CorporateBackupHoldsTheAdministratorsCopyOfADomainRingKey()
        {
            // Creates a licensed corporate account and returns its id, domain, administrator
            // address and licence id.
            long nID = Corporate.CreateLicensed(db, 5, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "ring@" + strDomain;
            // The identity's own password is sent encrypted with the exchange key, as a client
            // would send it.
            Assert.True(KSupportFunctions.fnDomainEmail_Insert(db.Connection, strAdminEmail, "AdminPass1", strDomain, strEmail, false, "", strLicenseID, nID.ToString(), out string strRef, "DEFAULT GROUP", true, TwoFactorTests.E("RingPass1")));
            string strRing = "ring_" + Guid.NewGuid().ToString("N") + ".p12";
            // Writes a ring key file encrypted with the administrator's password into the
            // corporate folder. It is then recorded in quatefenring against the identity's keys
            // row, so the backup has a ring key to collect.
            System.IO.File.WriteAllText("/tmp/lordavel/corporate/" + strRing, Convert.ToBase64String(SymmIOS.Encrypt(System.Text.Encoding.UTF8.GetBytes("RINGKEY"), "AdminPass1")));
            db.Exec("INSERT INTO quatefenring (keys_id, keyfilename) SELECT keys_id, '" + strRing + "' FROM keysdata WHERE email='" + strEmail + "'");

            var reply = new XmlDocument();
            reply.LoadXml(KMaintenance.fnGetAllKeysBackUpForCorporateAdminUser(nID, db.Connection, "AdminPass1", "Backup1", false));
            Assert.True(Symm.Decrypt(reply.Text("//identitiesbackup"), "Backup1", out string strKeys));
            // The ring key appears as the base64 of its decrypted bytes, inside an element named
            // EMAIL_ followed by the ring file name.
            Assert.Contains("<galakeyringkey><EMAIL_" + strRing + ">" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("RINGKEY")) + "</", strKeys);
        }

        [Fact]
        public void BackupOpensWithTheBackupPasswordAndHoldsTheKey()
        {
            long nUserID = TestData.CreateIndividual(db, TestData.NewEmail(), "Pass1", out string strKeysID);
            var reply = new XmlDocument();
            // The reply's identitiesbackup text is encrypted with the backup password, not the
            // login password.
            reply.LoadXml(KMaintenance.fnGetAllKeysBackUpForIndividualUser(nUserID, db.Connection, "Pass1", "BackupPass", false));
            Assert.True(Symm.Decrypt(reply.Text("//identitiesbackup"), "BackupPass", out string strKeys));
            Symm.Decrypt(KSupportFunctions.fnReadKeyFileData(strFolder, DecryptionFile(strKeysID)), "Pass1", out string strKey);
            // The key decrypted from the user's own file must appear word for word inside the
            // backup.
            Assert.Contains(strKey, strKeys);
            Assert.False(Symm.Decrypt(reply.Text("//identitiesbackup"), "Pass1", out strKeys));
        }

        [Fact]
        public void AnswerBackupResetsThePasswordWithTheRightAnswersOnly()
        {
            long nUserID = TestData.CreateIndividual(db, TestData.NewEmail(), "Pass1", out string strKeysID);
            MySqlTransaction transaction = db.Connection.BeginTransaction();
            // Changes the password to "Pass2" and stores three answers that the later reset is
            // checked against.
            Assert.True(KMaintenance.fnReplacePasswordOnTheKeysWithBackup(ref transaction, db.Connection, "Pass1", "Pass2", nUserID, 4, false, "1", "2", "3", "Oak School", "Leeds", "Ford"));
            string strFile = DecryptionFile(strKeysID);
            // One wrong answer out of three is enough to refuse the reset, with a fixed message.
            Assert.False(KMaintenance.fnResetPasswordWithAnswerBackup(strFile, "Pass3", "Elm School", "Leeds", "Ford", out string strError));
            Assert.Equal("The answers that you have entered are not correct", strError);
            // Answers are matched without regard to case, so "oak school" matches the stored "Oak
            // School".
            Assert.True(KMaintenance.fnResetPasswordWithAnswerBackup(strFile, "Pass3", "oak school", "LEEDS", "ford", out strError));
            Assert.True(Opens(strFile, "Pass3"));
        }

        [Fact]
        public void CorporateAdministratorResetsAnIdentitysKeyThroughItsGxk()
        {
            long nID = Corporate.CreateLicensed(db, 5, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "ann@" + strDomain;
            Assert.True(KSupportFunctions.fnDomainEmail_Insert(db.Connection, strAdminEmail, "AdminPass1", strDomain, strEmail, false, "", strLicenseID, nID.ToString(), out string strRef, "DEFAULT GROUP", true, TwoFactorTests.E("AnnPass1")));
            string strKeysID = Convert.ToString(db.Scalar("SELECT keys_id FROM keysdata WHERE email='" + strEmail + "'"));

            string strError = "";
            // On success, lstFiles describes one new key file per reset identity; on failure
            // strError carries the reason, which the assertion shows.
            Assert.True(KMaintenance.fnResetKeysForDomainIdentities(nID, db.Connection, "AdminPass1", strAdminEmail, strKeysID, "Reset1", out var lstFiles, ref strError), strError);
            Assert.Single(lstFiles);
            Assert.Equal(strKeysID, lstFiles[0].strKeysID);
            // strNewFileName is a full path, and the new file opens with the reset password.
            Assert.True(Symm.Decrypt(System.IO.File.ReadAllText(lstFiles[0].strNewFileName), "Reset1", out string strKey) && strKey.StartsWith("<RSAKeyValue>"));
            // A wrong administrator password makes the whole reset fail.
            Assert.False(KMaintenance.fnResetKeysForDomainIdentities(nID, db.Connection, "NotTheAdmins", strAdminEmail, strKeysID, "Reset1", out lstFiles, ref strError));
        }
    }
}
