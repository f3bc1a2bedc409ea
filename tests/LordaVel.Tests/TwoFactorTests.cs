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
        public TwoFactorTests(DbFixture fixture)
        {
        }

        public static string E(string strPlain)
        {
            return SymmIOS.Encrypt(strPlain, Constants.IOSEXCHANGE);
        }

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
            string strLine = File.ReadAllLines("/tmp/lordavel/sms/" + strNumber + ".txt").Last();
            return strLine.Substring(strLine.Length - 6);
        }

        public static void PairPhone(string strLoginID, string strPhone)
        {
            Assert.Equal("true", Run("SEND_OTP_2FA", "<parameters><loginid>" + strLoginID + "</loginid><phone>" + E(strPhone) + "</phone></parameters>").Text("/jalnofen/result"));
            Assert.Equal("true", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", "<parameters><loginid>" + strLoginID + "</loginid><OTP>" + E(LastCode(strPhone)) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));
        }

        [Fact]
        public void PhoneIsPairedListedAndRemoved()
        {
            string strLoginID = TestData.NewEmail();
            string strPhone = "447700900" + strLoginID.Substring(1, 3).GetHashCode().ToString().Substring(1, 3);
            string strParams = "<parameters><loginid>" + strLoginID + "</loginid><phone>" + E(strPhone) + "</phone></parameters>";

            Assert.Equal("true", Run("SEND_OTP_2FA", strParams).Text("/jalnofen/result"));
            string strCode = LastCode(strPhone);
            string strWrong = strCode == "000000" ? "111111" : "000000";
            Assert.Equal("false", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", "<parameters><loginid>" + strLoginID + "</loginid><OTP>" + E(strWrong) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));
            Assert.Equal("true", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", "<parameters><loginid>" + strLoginID + "</loginid><OTP>" + E(strCode) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));
            // A code is used once.
            Assert.Equal("false", Run("VALIDATE_OTP_AND_PAIRE_DEVICE", "<parameters><loginid>" + strLoginID + "</loginid><OTP>" + E(strCode) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>").Text("/jalnofen/result"));

            Assert.Equal("true", Run("CHECK_IF_MOBILE_ALREADY_PAIRED", "<parameters><loginid>" + strLoginID + "</loginid><phone>" + strPhone + "</phone></parameters>").Text("/jalnofen/result"));
            XmlDocument list = Run("GET_DEVICE_LIST_PAIRED_FOR_2FA", "<parameters><loginid>" + strLoginID + "</loginid></parameters>");
            Assert.Equal("SMS", list.Text("//devinfo/twofatype"));
            string strDeviceID = list.Text("//devinfo/deviceid");

            Assert.Equal("true", Run("REMOVE_2FA_KEY", "<parameters><loginid>" + strLoginID + "</loginid><deviceid>" + E(strDeviceID) + "</deviceid></parameters>").Text("/jalnofen/result"));
            Assert.Equal("false", Run("GET_DEVICE_LIST_PAIRED_FOR_2FA", "<parameters><loginid>" + strLoginID + "</loginid></parameters>").Text("/jalnofen/result"));
        }

        [Fact]
        public void ExpiredCodeIsRefused()
        {
            string strLoginID = TestData.NewEmail();
            string strPhone = "447700901" + strLoginID.Substring(2, 3).GetHashCode().ToString().Substring(1, 3);
            Run("SEND_OTP_2FA", "<parameters><loginid>" + strLoginID + "</loginid><phone>" + E(strPhone) + "</phone></parameters>");
            string strFile = "/tmp/lordavel/individual/" + strLoginID.ToLower() + ".2fa";
            var doc = new XmlDocument();
            doc.Load(strFile);
            ((XmlElement)doc.SelectSingleNode("//pending")).SetAttribute("expires", "2000-01-01T00:00:00.0000000Z");
            doc.Save(strFile);
            XmlDocument reply = Run("VALIDATE_OTP_AND_PAIRE_DEVICE", "<parameters><loginid>" + strLoginID + "</loginid><OTP>" + E(LastCode(strPhone)) + "</OTP><Phone>" + E(strPhone) + "</Phone></parameters>");
            Assert.Equal("false", reply.Text("/jalnofen/result"));
            Assert.Equal("The code has expired", reply.Text("/jalnofen/message"));
        }
    }
}
