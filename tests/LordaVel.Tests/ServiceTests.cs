/*
 * Calls the running service for two commands. An unknown object name must get a plain failure
 * reply. GET_QUESTIONS_LIST must return its data encrypted with the shared exchange key, for an
 * English and a French request alike.
 */
using System.Xml;
using KSecure;
using Xunit;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class ServiceTests
    {
        public ServiceTests(DbFixture fixture)
        {
        }

        [Fact]
        public void UnknownObjectIsNotRecognised()
        {
            XmlDocument reply = Service.Call("Nobody", "LOGIN", "<jalnofen/>");
            Assert.Equal("false", reply.Text("/jalnofen/result"));
            Assert.Equal("Command not recognised.", reply.Text("/jalnofen/message"));
        }

        [Fact]
        public void QuestionsListComesEncryptedAndFallsBackToEnglish()
        {
            // Each language must yield three questions; the fr-FR request depends on the fallback
            // to English.
            foreach (string strLanguage in new[] { "en-GB", "fr-FR" })
            {
                XmlDocument reply = Service.Call("KSupportFunctions", "GET_QUESTIONS_LIST", "<jalnofen><parameters><language>" + strLanguage + "</language></parameters></jalnofen>");
                Assert.Equal("true", reply.Text("/jalnofen/result"));
                string strQuestions;
                // The data decrypts with Constants.IOSEXCHANGE, the same key TwoFactorTests.E
                // encrypts with.
                Assert.True(SymmIOS.Decrypt(reply.Text("/jalnofen/data"), Constants.IOSEXCHANGE, out strQuestions));
                var doc = new XmlDocument();
                doc.LoadXml(strQuestions);
                Assert.Equal(3, doc.SelectNodes("//row_data/question").Count);
            }
        }
    }
}
