/*
 * Drives self-registration through the running SOAP service and then looks at the database, the
 * key folder and the mail pickup folder for its effects. The reply's data element carries a
 * numeric code. Success gives 0, a repeated address 4, a corporate domain 3 and an invalid address
 * 7.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class RegistrationTests
    {
        private readonly DbFixture db;

        public RegistrationTests(DbFixture fixture)
        {
            db = fixture;
        }

        private static XmlDocument Register(string strEmail)
        {
            // The address is put into the parameter XML without escaping; the language is always
            // en-GB.
            return Service.Call("KSupportFunctions", "REGISTER_ME", "<jalnofen><parameters><identity_email>" + strEmail + "</identity_email><language>en-GB</language></parameters></jalnofen>");
        }

        [Fact]
        public void NewAddressIsRegisteredOnceWithKeysAndAnActivationMail()
        {
            string strEmail = TestData.NewEmail("selfreg.example");
            XmlDocument reply = Register(strEmail);
            Assert.Equal("true", reply.Text("/jalnofen/result"));
            Assert.Equal("0", reply.Text("/jalnofen/data"));
            // A self-registered user gets user type 4, the same type CreateIndividual gives.
            Assert.Equal(4L, Convert.ToInt64(db.Scalar("SELECT user_type FROM user_master WHERE loginid='" + strEmail + "'")));
            string strDec = Convert.ToString(db.Scalar("SELECT decryptionkey FROM keysdata WHERE email='" + strEmail + "'"));
            // The key file named by the new keys row must exist in the individual folder.
            Assert.True(File.Exists("/tmp/lordavel/individual/" + strDec));
            Assert.Contains("Account/Activate?q=", MailTests.LastMailTo(strEmail));

            XmlDocument again = Register(strEmail);
            Assert.Equal("false", again.Text("/jalnofen/result"));
            // Registering the same address again is refused with code 4 and a message that names
            // the address.
            Assert.Equal("4", again.Text("/jalnofen/data"));
            Assert.Contains(strEmail, again.Text("/jalnofen/message"));
        }

        [Fact]
        public void CorporateDomainAndInvalidAddressAreRefused()
        {
            Corporate.Create(db, "corpreg" + TestData.NewEmail().Substring(1, 5) + ".example", "AdminPass1", out string strAdminEmail, out string strAdminKey);
            // The part of the administrator address before '@', cut at its first underscore, is
            // used as user_master_id to read the domain actually stored for the account.
            string strDomain = strAdminEmail.Split('@')[0];
            string strCorpDomain = Convert.ToString(db.Scalar("SELECT domain FROM domains WHERE user_master_id=" + strDomain.Split('_')[0]));
            XmlDocument corporate = Register("someone@" + strCorpDomain);
            Assert.Equal("3", corporate.Text("/jalnofen/data"));
            Assert.Contains(strCorpDomain, corporate.Text("/jalnofen/message"));

            XmlDocument invalid = Register("not-an-address");
            Assert.Equal("7", invalid.Text("/jalnofen/data"));
            // An address without '@' is refused with code 7 before any domain check.
            Assert.Equal("Email address is not valid.", invalid.Text("/jalnofen/message"));
        }
    }
}
