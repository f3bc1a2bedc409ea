/*
 * Checks three helpers without touching the database: the reply envelope made by
 * KHelper.fnGenerateReturnXML and read back by KCommEventArgs, the parameter XML made by
 * KParameterXmlGenerator, and the address check in KValidation.
 */
using System.Xml;
using KHelperFunctions;
using TalriTec.Common;
using Xunit;

namespace LordaVel.Tests
{
    public class HelperTests
    {
        [Fact]
        public void EnvelopeKeepsDataRawAndEscapesTheMessage()
        {
            // The message holds XML special characters and the data argument is an XML fragment.
            // The message must come back as literal text, and the fragment must stay parseable as
            // elements under data.
            string strReply = KHelper.fnGenerateReturnXML("jalnofen", "true", "a < b & c", "<login_data><token>T</token></login_data>");
            var args = new KCommEventArgs();
            args.fnParseResult(strReply);
            Assert.True(args.m_bResult);
            Assert.Equal("a < b & c", args.m_strMessage);
            var doc = new XmlDocument();
            doc.LoadXml(strReply);
            Assert.Equal("T", doc.SelectSingleNode("/jalnofen/data/login_data/token").InnerText);
            Assert.Contains("<result>true</result>", strReply);
        }

        [Fact]
        public void ParameterGeneratorEscapesTextAndKeepsXmlRaw()
        {
            var gen = new KParameterXmlGenerator();
            gen.fnAddParameter("name", "Tom & <Jerry>");
            // Passing false adds the value as raw XML, so identity/strEmail becomes a real element
            // path. The name value, added without that flag, must come back as literal text.
            gen.fnAddParameter("list", "<identity><strEmail>a@b.com</strEmail></identity>", false);
            var doc = new XmlDocument();
            doc.LoadXml(gen.fnGetXml("jalnofen"));
            Assert.Equal("Tom & <Jerry>", doc.SelectSingleNode("/jalnofen/name").InnerText);
            Assert.Equal("a@b.com", doc.SelectSingleNode("/jalnofen/list/identity/strEmail").InnerText);
            // With an empty root name, the output must begin with the first parameter rather than
            // with a wrapping element.
            Assert.StartsWith("<name>", gen.fnGetXml(""));
        }

        [Fact]
        public void ValidateEmailAcceptsAddressesOnly()
        {
            Assert.True(KValidation.ValidateEmail("42_admin_no_email@quatefen.com"));
            Assert.False(KValidation.ValidateEmail("jsmith"));
            Assert.False(KValidation.ValidateEmail(""));
        }
    }
}
