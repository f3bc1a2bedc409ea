/*
 * Tests two-factor pairing by calling KAuth in process rather than over SOAP. A signed-in user
 * asks for an SMS code, the test reads it back from a text file kept per phone number, and submits
 * it to pair the phone, then lists and removes the device. Phone numbers, codes and device ids go
 * through E; loginid and the token travel as plain XML. The pending code lives in a per-login .2fa
 * XML file, which one test edits to force expiry. E and PairPhone are also used by other test
 * classes.
 */
using System.IO;
using System.Linq;
using System.Xml;
using JALNOFENAuth;
using KSecure;
using Xunit;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class TwoFactorTests
    {
        private readonly DbFixture db;

        public TwoFactorTests(DbFixture fixture)
        {
            db = fixture;
        }

        /// <summary>
        /// Encrypts with the exchange key shared with the service, which is how every phone number,
        /// code and device id is sent.
        /// </summary>
        public static string E(string strPlain)
        {
            return SymmIOS.Encrypt(strPlain, Constants.IOSEXCHANGE);
        }

        /// <summary>
        /// Calls KAuth.fnExecuteCommand directly and parses its reply; this throws if the reply is
        /// not XML.
        /// </summary>
        public static XmlDocument Run(string strCommand, string strXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(new KAuth().fnExecuteCommand(strCommand, strXml));
            return doc;
        }

        /// <summary>
        /// The last code the SMS stand-in received for the number.
        /// </summary>
        public static string LastCode(string strNumber)
        {
            // Takes the final six characters of the last line in the number's file as the code, so
            // that line must end with the code; a missing file throws.
            string strLine = File.ReadAllLines("/tmp/lordavel/sms/" + strNumber + ".txt").Last();
            return strLine.Substring(strLine.Length - 6);
        }

        /// <summary>
        /// Pairs the phone for the login, signed in with its token.
        /// </summary>
        internal static void PairPhone(string strLoginID, string strPhone, string strToken)
        {
            // The parameters element is left open so each call can append its own fields and the
            // closing tag.
            string strParams = "<parameters><strtoken>" + strToken + "</strtoken><loginid>" + strLoginID + "</loginid>";
            Assert.Equal("true", Run("SEND_OTP_2FA", strParams + "<phone>" + E(strPhone) + "</phone></parameters>").Text("/jalnofen/result"));
            Assert.Equal("true", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", strParams + "<OTP>" + E(LastCode(strPhone)) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));
        }

        private string SignedIn(out string strLoginID)
        {
            strLoginID = TestData.NewEmail();
            TestData.CreateIndividual(db, strLoginID, "Passw0rd!", out string strKeysID);
            // Logs in with a fresh individual account and returns the token from the reply.
            return Run("LOGIN", KAuthTests.LoginXml(strLoginID, "Passw0rd!")).Text("//token");
        }

        [Fact]
        public void PhoneIsPairedListedAndRemoved()
        {
            string strToken = SignedIn(out string strLoginID);
            // Appends three digits from a hash of part of the login id to a fixed prefix;
            // Substring(1, 3) skips the first character. For example, a hash of -123456 gives
            // "123", so the number is "447700900123".
            string strPhone = "447700900" + strLoginID.Substring(1, 3).GetHashCode().ToString().Substring(1, 3);
            string strSigned = "<parameters><strtoken>" + strToken + "</strtoken><loginid>" + strLoginID + "</loginid>";

            Assert.Equal("true", Run("SEND_OTP_2FA", strSigned + "<phone>" + E(strPhone) + "</phone></parameters>").Text("/jalnofen/result"));
            string strCode = LastCode(strPhone);
            // Chooses a wrong code that cannot equal the real one.
            string strWrong = strCode == "000000" ? "111111" : "000000";
            Assert.Equal("false", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", strSigned + "<OTP>" + E(strWrong) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));
            Assert.Equal("true", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", strSigned + "<OTP>" + E(strCode) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));
            // A code is used once.
            Assert.Equal("false", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", strSigned + "<OTP>" + E(strCode) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));

            // This check takes the phone number unencrypted.
            Assert.Equal("true", Run("CHECK_IF_MOBILE_ALREADY_PAIRED", "<parameters><loginid>" + strLoginID + "</loginid><phone>" + strPhone + "</phone></parameters>").Text("/jalnofen/result"));
            XmlDocument list = Run("GET_DEVICE_LIST_PAIRED_FOR_2FA", "<parameters><loginid>" + strLoginID + "</loginid></parameters>");
            Assert.Equal("SMS", list.Text("//devinfo/twofatype"));
            string strDeviceID = list.Text("//devinfo/deviceid");

            Assert.Equal("true", Run("REMOVE_2FA_KEY", strSigned + "<deviceid>" + E(strDeviceID) + "</deviceid></parameters>").Text("/jalnofen/result"));
            // Once the only device is removed, the list call reports false.
            Assert.Equal("false", Run("GET_DEVICE_LIST_PAIRED_FOR_2FA", "<parameters><loginid>" + strLoginID + "</loginid></parameters>").Text("/jalnofen/result"));
        }

        [Fact]
        public void SecondFactorOfALoginIsChangedOnlyWithItsOwnToken()
        {
            string strToken = SignedIn(out string strLoginID);
            string strOtherToken = SignedIn(out string strOther);
            string strPhone = "447700903" + strLoginID.Substring(1, 3).GetHashCode().ToString().Substring(1, 3);
            PairPhone(strLoginID, strPhone, strToken);
            string strDeviceID = Run("GET_DEVICE_LIST_PAIRED_FOR_2FA", "<parameters><loginid>" + strLoginID + "</loginid></parameters>").Text("//devinfo/deviceid");

            // Every token-guarded command is tried twice, once with no token and once with another
            // login's valid token, and both must answer "Token is invalid".
            foreach (string strTokenPart in new[] { "", "<strtoken>" + strOtherToken + "</strtoken>" })
            {
                string strParams = "<parameters>" + strTokenPart + "<loginid>" + strLoginID + "</loginid>";
                Assert.Equal("Token is invalid", Run("REMOVE_2FA_KEY", strParams + "<deviceid>" + E(strDeviceID) + "</deviceid></parameters>").Text("/jalnofen/message"));
                Assert.Equal("Token is invalid", Run("SEND_OTP_2FA", strParams + "<phone>" + E("447700999000") + "</phone></parameters>").Text("/jalnofen/message"));
                Assert.Equal("Token is invalid", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", strParams + "<OTP>" + E("123456") + "</OTP><Phone>" + E("447700999000") + "</Phone></parameters>").Text("/jalnofen/message"));
                Assert.Equal("Token is invalid", Run("GENERATE_2FA_KEY", strParams + "</parameters>").Text("/jalnofen/message"));
            }
            // The device is still paired after all the refused calls.
            Assert.Equal(strDeviceID, Run("GET_DEVICE_LIST_PAIRED_FOR_2FA", "<parameters><loginid>" + strLoginID + "</loginid></parameters>").Text("//devinfo/deviceid"));
        }

        [Fact]
        public void ExpiredCodeIsRefused()
        {
            string strToken = SignedIn(out string strLoginID);
            string strPhone = "447700901" + strLoginID.Substring(2, 3).GetHashCode().ToString().Substring(1, 3);
            string strSigned = "<parameters><strtoken>" + strToken + "</strtoken><loginid>" + strLoginID + "</loginid>";
            Run("SEND_OTP_2FA", strSigned + "<phone>" + E(strPhone) + "</phone></parameters>");
            // The pending code sits in the individual folder under the lower-cased login id plus
            // ".2fa".
            string strFile = "/tmp/lordavel/individual/" + strLoginID.ToLower() + ".2fa";
            var doc = new XmlDocument();
            doc.Load(strFile);
            ((XmlElement)doc.SelectSingleNode("//pending")).SetAttribute("expires", "2000-01-01T00:00:00.0000000Z");
            doc.Save(strFile);
            XmlDocument reply = Run("VALIDATE_OTP_AND_PAIRE_DEVICE", strSigned + "<OTP>" + E(LastCode(strPhone)) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>");
            Assert.Equal("false", reply.Text("/jalnofen/result"));
            Assert.Equal("The code has expired", reply.Text("/jalnofen/message"));
        }
    }
}
