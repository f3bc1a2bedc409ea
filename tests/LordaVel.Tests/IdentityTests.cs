/*
 * Covers identities under a corporate domain: adding one with an invitation, adding and removing
 * identities through the connector within the seat count, undoing changes recorded in a
 * Transactions list, and reading an identity's configuration, including the merge of several
 * groups. Each test makes its own account through Corporate.CreateLicensed or TestData. Results
 * are checked in the returned XML, directly in the tables, in the key folders and among the .eml
 * files in the mail folder.
 */
using System;
using System.IO;
using System.Xml;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Xunit;
using static LordaVel.Tests.TwoFactorTests;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class IdentityTests
    {
        private readonly DbFixture db;

        public IdentityTests(DbFixture fixture)
        {
            db = fixture;
        }

        [Fact]
        public void IdentityAddedToALicensedDomainGetsKeysAnAdminCopyAndItsInvitation()
        {
            long nID = Corporate.CreateLicensed(db, 5, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "jane@" + strDomain;
            var reply = new XmlDocument();
            // The reply is XML whose /jalnofen/data carries a return code, not a boolean.
            reply.LoadXml(KSupportFunctions.fnAddDomainIdentity(strDomain, strEmail, db.Connection, "admin@" + strDomain, "AdminPass1", "false", "", strLicenseID, nID, ""));
            Assert.Equal(KReturnCodes.JALNOFEN_SUCCESS, reply.Text("/jalnofen/data"));
            // Added this way, the identity waits in "Acceptance required"; the connector path
            // below leaves it Active instead.
            Assert.Equal("Acceptance required", db.Scalar("SELECT status FROM keysdata WHERE email='" + strEmail + "'"));
            string strDec = Convert.ToString(db.Scalar("SELECT decryptionkey FROM keysdata WHERE email='" + strEmail + "'"));
            Assert.True(File.Exists("/tmp/lordavel/individual/" + strDec));
            // The administrator copy is the .gxk in the corporate folder that has the same base
            // name as the individual key.
            Assert.True(File.Exists("/tmp/lordavel/corporate/" + Path.GetFileNameWithoutExtension(strDec) + ".gxk"));
            // The acceptance reference is read from temporary_hold, joined to the identity's
            // keysdata row.
            string strRef = Convert.ToString(db.Scalar("SELECT temporary_reference FROM temporary_hold, keysdata WHERE temporary_hold.keys_id=keysdata.keys_id AND email='" + strEmail + "'"));
            // Mail bodies may be soft-wrapped quoted-printable style, with "=" at the end of a
            // line. Removing "=\r\n" rejoins a split link before the search.
            Assert.Contains("IdentityAcceptance/Accept/" + strRef, MailTests.LastMailTo(strEmail).Replace("=\r\n", ""));

            // Resending mails the same acceptance link again.
            foreach (string strFile in Directory.GetFiles("/tmp/lordavel/mail/", "*.eml")) { File.Delete(strFile); }
            Assert.Contains("<result>true</result>", KSupportFunctions.fnResendInvitation(strEmail, db.Connection));
            Assert.Contains("IdentityAcceptance/Accept/" + strRef, MailTests.LastMailTo(strEmail).Replace("=\r\n", ""));
        }

        [Fact]
        public void ConnectorAddsAndRemovesIdentitiesWithinTheSeats()
        {
            // There is one seat. The first connector add takes it, so the next adds must be
            // refused for lack of a license.
            long nID = Corporate.CreateLicensed(db, 1, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strAdmin = "admin@" + strDomain;
            string strFirst = KSupportFunctions.fnAddDomainIdentityForLDAPConnector(db.Connection, "ann@" + strDomain, "DEFAULT GROUP", nID.ToString(), E("AnnPass1"), strAdmin, true);
            Assert.Contains(KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS, strFirst);
            Assert.Equal("Active", db.Scalar("SELECT status FROM keysdata WHERE email='ann@" + strDomain + "'"));

            string strSecond = KSupportFunctions.fnAddDomainIdentityForLDAPConnector(db.Connection, "bob@" + strDomain, "DEFAULT GROUP", nID.ToString(), E("BobPass1"), strAdmin, true);
            Assert.Contains(KReturnCodes.strJALNOFEN_CONNECTOR_NO_VALID_LICENSE_AVAILABLE, strSecond);
            // The refusal must also produce a mail to the administrator.
            Assert.NotNull(MailTests.LastMailTo(strAdmin));
            // The administrator is told at most once a day.
            int nMails = Directory.GetFiles("/tmp/lordavel/mail/", "*.eml").Length;
            Assert.Contains(KReturnCodes.strJALNOFEN_CONNECTOR_NO_VALID_LICENSE_AVAILABLE, KSupportFunctions.fnAddDomainIdentityForLDAPConnector(db.Connection, "cy@" + strDomain, "DEFAULT GROUP", nID.ToString(), E("CyPass1"), strAdmin, true));
            Assert.Equal(nMails, Directory.GetFiles("/tmp/lordavel/mail/", "*.eml").Length);

            // The empty strings are passed through as given. The delete must succeed, mark ann
            // Inactive and leave no license_keys row for the license.
            string strDelete = KSupportFunctions.fnDeleteDomainIdentityForLDAPConnector(db.Connection, "ann@" + strDomain, strAdmin, nID.ToString(), "", "");
            Assert.Contains(KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS, strDelete);
            Assert.Equal("Inactive", db.Scalar("SELECT status FROM keysdata WHERE email='ann@" + strDomain + "'"));
            Assert.Equal(0L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM license_keys WHERE license_id=" + strLicenseID)));
            // Because the seat is freed, bob, who was refused before, is now accepted.
            Assert.Contains(KReturnCodes.strJALNOFEN_CONNECTOR_SUCCESS, KSupportFunctions.fnAddDomainIdentityForLDAPConnector(db.Connection, "bob@" + strDomain, "DEFAULT GROUP", nID.ToString(), E("BobPass1"), strAdmin, true));
        }

        [Fact]
        public void RollbackUndoesAnInvitation()
        {
            Corporate.CreateLicensed(db, 1, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "guest@" + strDomain;
            // Transactions collects undo statements on this connection. The Rollback calls below
            // must reverse what was recorded since the list was made.
            var transactions = new Transactions(db.Connection);
            // A GUID in "N" format, 32 hex digits with no dashes, makes the reference unique for
            // each run.
            Assert.True(KSupportFunctions.fnGenerateInvite(strEmail, "admin@" + strDomain, "-1", db.Connection, transactions, "REF" + Guid.NewGuid().ToString("N"), 0));
            Assert.Equal(1L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM keysdata WHERE email='" + strEmail + "'")));
            transactions.Rollback();
            // Rollback must remove both the invite's keysdata row and its temporary_hold row.
            Assert.Equal(0L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM keysdata WHERE email='" + strEmail + "'")));
            Assert.Equal(0L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM temporary_hold, keysdata WHERE temporary_hold.keys_id=keysdata.keys_id AND email='" + strEmail + "'")));

            // A row read with its key as the last column and a DATE value is put back as it was.
            string strKeysID = Convert.ToString(db.Scalar("SELECT keys_id FROM keysdata WHERE email='" + strAdminEmail + "'"));
            object oValidTo = db.Scalar("SELECT validto FROM keysdata WHERE keys_id=" + strKeysID);
            using (MySqlDataReader reader = new MySqlCommand("SELECT email, DATE(validto) AS validto, keys_id FROM keysdata WHERE keys_id=" + strKeysID, db.Connection).ExecuteReader())
            {
                // Read() must position the reader on the row before fnGetRollBackQuery captures
                // it. The using block closes the reader before the UPDATE, because a MySQL
                // connection cannot run a command while a reader is open on it.
                reader.Read();
                transactions.fnAddTransaction(Transactions.fnGetRollBackQuery(reader, "keysdata", "keys_id", strKeysID));
            }
            // Both captured columns are changed, so the rollback has something to restore in each.
            db.Exec("UPDATE keysdata SET email='moved@" + strDomain + "', validto='2000-01-01' WHERE keys_id=" + strKeysID);
            transactions.Rollback();
            Assert.Equal(strAdminEmail, db.Scalar("SELECT email FROM keysdata WHERE keys_id=" + strKeysID));
            // The object from the first Scalar is compared, so the restored validto must match in
            // type as well as value.
            Assert.Equal(oValidTo, db.Scalar("SELECT validto FROM keysdata WHERE keys_id=" + strKeysID));

            // A change that cannot be undone is not passed over in silence.
            transactions.fnAddTransaction("UPDATE no_such_table SET x=1");
            // ThrowsAny accepts any exception type; only the fact that Rollback fails matters.
            Assert.ThrowsAny<Exception>(() => transactions.Rollback());
        }

        [Fact]
        public void ConfigurationOfAnIdentityComesFromItsConfigurationRow()
        {
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "Pass1", out string strKeysID);
            // Two columns are set on the identity's own configurations row, but only the timeout
            // is read back.
            db.Exec("UPDATE configurations SET login_timeout_on_clients_in_mins=45, digital_sign=true WHERE user_master_id=" + nUserID);
            var config = new XmlDocument();
            config.LoadXml(KSupportFunctions.fnReadConfigurationDetails(strEmail, db.Connection));
            Assert.Equal("45", config.Text("//login_timeout_on_clients_in_mins"));
        }

        [Fact]
        public void GroupMergeKeepsTheHighestMailFolderPolicyInEitherOrder()
        {
            long nID = Corporate.CreateLicensed(db, 5, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "kim@" + strDomain;
            // Kim belongs to two groups, separated by ";".
            Assert.True(KSupportFunctions.fnDomainEmail_Insert(db.Connection, strAdminEmail, "AdminPass1", strDomain, strEmail, false, "", strLicenseID, nID.ToString(), out string strRef, "Sales;Finance", true, E("KimPass1")));
            // One configurations row is added per group, each with a different
            // gss_mail_folder_policy.
            db.Exec("INSERT INTO configurations (user_master_id, user_group, gss_mail_folder_policy) VALUES (" + nID + ", 'Sales', 'CLEARBASEDONSIZE_5'), (" + nID + ", 'Finance', 'NOTSET')");
            // The same two groups are tried in both orders, and each must yield
            // CLEARBASEDONSIZE_5.
            foreach (string strGroups in new[] { "Sales;Finance", "Finance;Sales" })
            {
                db.Exec("UPDATE keysdata SET user_group='" + strGroups + "' WHERE email='" + strEmail + "'");
                var config = new XmlDocument();
                config.LoadXml(KSupportFunctions.fnReadConfigurationDetails(strEmail, db.Connection));
                Assert.Equal("CLEARBASEDONSIZE_5", config.Text("//gss_mail_folder_policy"));
            }
        }
    }
}
