/*
 * Checks account basics against the live test database. A created individual makes its login ID
 * taken and the security-question query answers with rows. The user logs in through
 * KSupportFunctions.LOGIN to a token that maps back to its user ID and type until its time is
 * pushed back. Attributes keeps flags as bits of one integer.
 */
using System.Xml;
using JALNOFENAuth;
using MySql.Data.MySqlClient;
using Xunit;

namespace LordaVel.Tests
{
    /// <summary>
    /// Joining the db collection gives this class the shared DbFixture connection and keeps it from
    /// running in parallel with the other classes in that collection.
    /// </summary>
    [Collection("db")]
    public class AccountTests
    {
        private readonly DbFixture db;

        public AccountTests(DbFixture fixture)
        {
            db = fixture;
        }

        [Fact]
        public void SchemaAnswersTheFirstQueriesOfTheJobs()
        {
            string strEmail = TestData.NewEmail();
            string strKeysID;
            TestData.CreateIndividual(db, strEmail, "Passw0rd!", out strKeysID);
            Assert.False(KSupportFunctions.fnIsLoginIDUnique(strEmail, db.Connection));
            Assert.True(KSupportFunctions.fnIsLoginIDUnique(TestData.NewEmail(), db.Connection));
            using (MySqlDataReader reader = new MySqlCommand("SELECT security_questions_id, question FROM security_questions WHERE language='en-GB'", db.Connection).ExecuteReader())
            {
                var doc = new XmlDocument();
                // The helper returns a bare run of row_data elements, so it is wrapped in a dummy
                // root to load as one XML document.
                doc.LoadXml("<dummy>" + KSupportFunctions.fnExtractRowsXMLFromReader(reader) + "</dummy>");
                Assert.Equal(3, doc.SelectNodes("/dummy/row_data/question").Count);
            }
        }

        [Fact]
        public void InsertedUserLogsInAndItsTokenExpires()
        {
            string strEmail = TestData.NewEmail();
            string strKeysID;
            long nUserID = TestData.CreateIndividual(db, strEmail, "Passw0rd!", out strKeysID);
            string strReply = KSupportFunctions.LOGIN(strEmail, "Passw0rd!");
            var doc = new XmlDocument();
            doc.LoadXml(strReply);
            Assert.Equal("true", doc.SelectSingleNode("/jalnofen/result").InnerText);
            string strToken = doc.SelectSingleNode("/jalnofen/data/login_data/token").InnerText;
            Assert.Equal(nUserID, KSupportFunctions.fnCheckTokenValidity(strToken, db.Connection));
            Assert.Equal(4, KSupportFunctions.fnGetUserTypeFromToken(strToken, db.Connection));

            // Moving tokentime 1000 seconds into the past makes the same token come back as -1, so
            // the test depends on the token lifetime being shorter than that.
            db.Exec("UPDATE token_transactions SET tokentime=DATE_SUB(UTC_TIMESTAMP, INTERVAL 1000 SECOND) WHERE token='" + strToken + "'");
            Assert.Equal(-1, KSupportFunctions.fnCheckTokenValidity(strToken, db.Connection));
        }

        [Fact]
        public void AttributesSetAndResetFlags()
        {
            var attributes = new Attributes(0);
            attributes.fnSetAttribute(Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED);
            attributes.fnSetAttribute(Attributes.ATTRIBUTES.AUTHORISED);
            // The copy starts from the raw integer, so clearing ROLE_SWITCH_ALLOWED on it must
            // leave exactly the AUTHORISED bit.
            var copy = new Attributes(attributes.AttributeValue);
            copy.fnResetAttribute(Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED);
            Assert.Equal((int)Attributes.ATTRIBUTES.AUTHORISED, copy.AttributeValue);
        }
    }
}
