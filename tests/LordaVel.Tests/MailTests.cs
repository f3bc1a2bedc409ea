/*
 * Checks two outside effects of the program. The welcome mail must be written as an .eml file into
 * a pickup folder with its acceptance link in it. Localized strings must fall back from an unknown
 * culture to English and then to the key name itself. LastMailTo is public so other test classes
 * can find a mail sent to an account they created.
 */
using System.IO;
using System.Linq;
using KHelperFunctions;
using ResourceMgr;
using Xunit;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class MailTests
    {
        public MailTests(DbFixture fixture)
        {
        }

        /// <summary>
        /// Reads every .eml file in the pickup folder and returns the last one whose text contains
        /// the address, or null when none does; "last" follows the order Directory.GetFiles lists
        /// them in, which is not guaranteed to be by time.
        /// </summary>
        public static string LastMailTo(string strEmail)
        {
            return Directory.GetFiles("/tmp/lordavel/mail/", "*.eml").Select(File.ReadAllText)
                .LastOrDefault(m => m.Contains(strEmail));
        }

        [Fact]
        public void InvitationMailLandsInThePickupFolderWithItsLink()
        {
            string strEmail = TestData.NewEmail();
            Assert.True(KMailManager.sendMail_WelcomeEmailToDomainEmailIdentity(strEmail, "REF123abc", "boss@example.org", "The Boss", "", "", "", false, "", ""));
            string strMail = LastMailTo(strEmail);
            Assert.NotNull(strMail);
            // Removing "=\r\n" undoes quoted-printable soft line breaks, so a link split across
            // encoded lines is matched as one string.
            Assert.Contains("IdentityAcceptance/Accept/REF123abc", strMail.Replace("=\r\n", ""));
        }

        [Fact]
        public void ResourcesFallBackToEnglishAndToTheName()
        {
            // The resource files are looked up in the folder of the assembly that holds
            // KSupportFunctions; CodeBase is a URI, so it goes through Uri.LocalPath to become a
            // file path.
            string strBin = Path.GetDirectoryName(new System.Uri(typeof(KSupportFunctions).Assembly.CodeBase).LocalPath);
            var english = new KResourceMgr("LordaVel", "en_GB", strBin);
            Assert.Contains("%1", english.fnGetResourceString("REGISTER_ME_ERROR_6"));
            var unknown = new KResourceMgr("LordaVel", "xx_YY", strBin);
            Assert.Equal(english.fnGetResourceString("REGISTER_ME_ERROR_2"), unknown.fnGetResourceString("REGISTER_ME_ERROR_2"));
            // A name found in no resource set, not even English, comes back unchanged.
            Assert.Equal("NO_SUCH_NAME", unknown.fnGetResourceString("NO_SUCH_NAME"));
        }
    }
}
