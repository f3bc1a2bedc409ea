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
        private const string strFolder = "/tmp/lordavel/individual/";
        private readonly DbFixture db;

        public MaintenanceTests(DbFixture fixture)
        {
            db = fixture;
        }

        private string DecryptionFile(string strKeysID)
        {
            return Convert.ToString(db.Scalar("SELECT decryptionkey FROM keysdata WHERE keys_id=" + strKeysID));
        }

        private bool Opens(string strFile, string strPassword)
        {
            return Symm.Decrypt(KSupportFunctions.fnReadKeyFileData(strFolder, strFile), strPassword, out string strKey) && strKey.StartsWith("<RSAKeyValue>");
        }

        private bool ChangePassword(long nUserID, string strOld, string strNew)
        {
            MySqlTransaction transaction = db.Connection.BeginTransaction();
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
            long nUserID = TestData.CreateIndividual(db, TestData.NewEmail(), "OldPass1", out string strKeysID);
            Assert.False(ChangePassword(nUserID, "NotMine", "NewPass2"));
            Assert.True(Opens(DecryptionFile(strKeysID), "OldPass1"));
        }

        [Fact]
        public void BackupOpensWithTheBackupPasswordAndHoldsTheKey()
        {
            long nUserID = TestData.CreateIndividual(db, TestData.NewEmail(), "Pass1", out string strKeysID);
            var reply = new XmlDocument();
            reply.LoadXml(KMaintenance.fnGetAllKeysBackUpForIndividualUser(nUserID, db.Connection, "Pass1", "BackupPass", false));
            Assert.True(Symm.Decrypt(reply.Text("//identitiesbackup"), "BackupPass", out string strKeys));
            Symm.Decrypt(KSupportFunctions.fnReadKeyFileData(strFolder, DecryptionFile(strKeysID)), "Pass1", out string strKey);
            Assert.Contains(strKey, strKeys);
            Assert.False(Symm.Decrypt(reply.Text("//identitiesbackup"), "Pass1", out strKeys));
        }

        [Fact]
        public void AnswerBackupResetsThePasswordWithTheRightAnswersOnly()
        {
            long nUserID = TestData.CreateIndividual(db, TestData.NewEmail(), "Pass1", out string strKeysID);
            MySqlTransaction transaction = db.Connection.BeginTransaction();
            Assert.True(KMaintenance.fnReplacePasswordOnTheKeysWithBackup(ref transaction, db.Connection, "Pass1", "Pass2", nUserID, 4, false, "1", "2", "3", "Oak School", "Leeds", "Ford"));
            string strFile = DecryptionFile(strKeysID);
            Assert.False(KMaintenance.fnResetPasswordWithAnswerBackup(strFile, "Pass3", "Elm School", "Leeds", "Ford", out string strError));
            Assert.Equal("The answers that you have entered are not correct", strError);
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
            Assert.True(KMaintenance.fnResetKeysForDomainIdentities(nID, db.Connection, "AdminPass1", strAdminEmail, strKeysID, "Reset1", out var lstFiles, ref strError), strError);
            Assert.Single(lstFiles);
            Assert.Equal(strKeysID, lstFiles[0].strKeysID);
            Assert.True(Symm.Decrypt(System.IO.File.ReadAllText(lstFiles[0].strNewFileName), "Reset1", out string strKey) && strKey.StartsWith("<RSAKeyValue>"));
            Assert.False(KMaintenance.fnResetKeysForDomainIdentities(nID, db.Connection, "NotTheAdmins", strAdminEmail, strKeysID, "Reset1", out lstFiles, ref strError));
        }
    }
}
