/*
 * Drives the domain and payment commands end to end through Service.Call against the shared test
 * database. Each test creates its own individual user and logs in for a token. The domain test
 * sets status and mode on a domain_keys row and reads them back. The payment tests open a purchase
 * with GET_TXN_ID, feed it notifications and check which ones activate a licence. The last test
 * checks that another user can neither open nor address a purchase for an identity it does not
 * own.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;
using static LordaVel.Tests.TwoFactorTests;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class DomainAndPaymentTests
    {
        private readonly DbFixture db;

        public DomainAndPaymentTests(DbFixture fixture)
        {
            db = fixture;
        }

        /// <summary>
        /// Logs in through the service's LOGIN command, passing the password through E first, and
        /// returns the token found anywhere in the reply.
        /// </summary>
        private string Login(string strEmail, string strPassword)
        {
            return Service.Call("KAuth", "LOGIN", "<jalnofen><loginid>" + strEmail + "</loginid><password>" + E(strPassword) + "</password></jalnofen>").Text("//token");
        }

        [Fact]
        public void OwnerListsSetsAndReadsBackItsDomains()
        {
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            // The row is written directly with a time of day in validfrom, so the read-back below
            // can check that the list keeps time to the second.
            db.Exec("INSERT INTO domain_keys (user_id, domain, status, mode, validfrom, validto, licensedusers) VALUES (" + nUserID + ", 'alpha.example', 'Active', 'Live', '2026-01-01 15:30:00', '2027-01-01 00:00:00', 5)");
            string strToken = Login(strEmail, "Passw0rd!");

            // One request changes both status and mode of a single named domain; the same text is
            // reused below with only the name changed.
            string strSet = "<jalnofen><strtoken>" + strToken + "</strtoken><domains><domain><name>alpha.example</name><status>Suspended</status><mode>Test</mode></domain></domains></jalnofen>";
            Assert.Equal("true", Service.Call("KDomain", "SET_DOMAIN_STATUS_AND_MODE", strSet).Text("/jalnofen/result"));
            XmlDocument list = Service.Call("KDomain", "GET_DOMAIN_LIST", "<jalnofen><strtoken>" + strToken + "</strtoken></jalnofen>");
            Assert.Equal("alpha.example", list.Text("//domain/name"));
            Assert.Equal("Suspended", list.Text("//domain/status"));
            Assert.Equal("Test", list.Text("//domain/mode"));
            Assert.Equal("2026-01-01 15:30:00", list.Text("//domain/validfrom"));

            XmlDocument unknown = Service.Call("KDomain", "SET_DOMAIN_STATUS_AND_MODE", strSet.Replace("alpha.example", "nobody.example"));
            Assert.Equal("false", unknown.Text("/jalnofen/result"));
            Assert.Equal("Domain name not found", unknown.Text("/jalnofen/message"));

            Assert.Equal("Token is invalid", Service.Call("KDomain", "GET_DOMAIN_LIST", "<jalnofen><strtoken>bad</strtoken></jalnofen>").Text("/jalnofen/message"));
        }

        /// <summary>
        /// Builds a notification in the shape PROCESS_NOTIFY reads. Every listed field is present
        /// and set to x, except item_number, txn_id, payment_status, mc_gross and tax. For example,
        /// Notify("17", "T117", "Pending") gives item_number 17, txn_id T117, payment_status
        /// Pending, mc_gross 12.00 and tax 2.00.
        /// </summary>
        private static string Notify(string strItem, string strTxnID, string strStatus, string strGross = "12.00")
        {
            string[] lstFields = { "receiver_email", "receiver_id", "residence_country", "test_ipn", "transaction_subject", "txn_id", "txn_type", "payer_email",
                "payer_id", "payer_status", "first_name", "last_name", "address_city", "address_country", "address_country_code", "address_name", "address_state",
                "address_status", "address_street", "address_zip", "custom", "handling_amount", "item_name", "item_number", "mc_currency", "mc_fee", "mc_gross",
                "payment_date", "payment_fee", "payment_gross", "payment_status", "payment_type", "protection_eligibility", "quantity", "shipping", "tax",
                "notify_version", "charset", "verify_sign" };
            string strXml = string.Concat(lstFields.Select(f => "<" + f + ">" + (f == "item_number" ? strItem : f == "txn_id" ? strTxnID : f == "payment_status" ? strStatus
                : f == "mc_gross" ? strGross : f == "tax" ? "2.00" : "x") + "</" + f + ">"));
            return "<jalnofen><parameters>" + strXml + "</parameters></jalnofen>";
        }

        /// <summary>
        /// Opens a purchase for strKeysID, valid from today's midnight UTC to strValidTo at the
        /// given amount; the reply carries the new item_txn_id.
        /// </summary>
        private static XmlDocument NewTransaction(string strToken, string strKeysID, string strValidTo, string strAmount)
        {
            return Service.Call("KPayments", "GET_TXN_ID", "<jalnofen><parameters><strtoken>" + strToken + "</strtoken><strKeysID>" + strKeysID
                + "</strKeysID><validfrom>" + DateTime.UtcNow.ToString("yyyy-MM-dd 00:00:00") + "</validfrom><validto>" + strValidTo + "</validto><amount>" + strAmount + "</amount></parameters></jalnofen>");
        }

        [Fact]
        public void CompletedNotificationActivatesThePurchaseAndPendingDoesNot()
        {
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            string strToken = Login(strEmail, "Passw0rd!");
            // Two years ahead at the end of the day; only the date part is later compared with
            // keysdata.validto after activation.
            string strValidTo = DateTime.UtcNow.AddYears(2).ToString("yyyy-MM-dd 23:59:59");
            XmlDocument txn = NewTransaction(strToken, strKeysID, strValidTo, "12.00");
            Assert.Equal("true", txn.Text("/jalnofen/result"));
            string strItem = txn.Text("//item_txn_id");

            // A pending notification, here paying 11.99, creates no individual_license row.
            Assert.Equal("DO NOTHING", Service.Call("KPayments", "PROCESS_NOTIFY", Notify(strItem, "T1" + strItem, "Pending", "11.99")).Text("/jalnofen/message"));
            Assert.Equal(0L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM individual_license WHERE keys_id=" + strKeysID)));
            // A completed payment of less than the price activates nothing, first or repeated.
            Assert.Equal("DO NOTHING", Service.Call("KPayments", "PROCESS_NOTIFY", Notify(strItem, "T1" + strItem, "Completed", "11.99")).Text("/jalnofen/message"));
            // A second transaction id with the same short amount is also refused. The stored
            // amount stays at the 12.00 set by GET_TXN_ID, not the notified gross.
            Assert.Equal("DO NOTHING", Service.Call("KPayments", "PROCESS_NOTIFY", Notify(strItem, "T3" + strItem, "Completed", "11.99")).Text("/jalnofen/message"));
            Assert.Equal(0L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM individual_license WHERE keys_id=" + strKeysID)));
            Assert.Equal(12.00m, Convert.ToDecimal(db.Scalar("SELECT amount FROM purchase_transactions WHERE item_txn_id=" + strItem)));

            // A new transaction id with the full 12.00 completes the purchase. It adds one licence
            // row for this keys id and user, moves keysdata.validto to strValidTo and sends a mail
            // to the user.
            Assert.Equal("OK", Service.Call("KPayments", "PROCESS_NOTIFY", Notify(strItem, "T2" + strItem, "Completed")).Text("/jalnofen/message"));
            Assert.Equal(1L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM individual_license WHERE keys_id=" + strKeysID + " AND user_master_id=" + nUserID)));
            Assert.Equal(strValidTo.Substring(0, 10), Convert.ToDateTime(db.Scalar("SELECT validto FROM keysdata WHERE keys_id=" + strKeysID)).ToString("yyyy-MM-dd"));
            // The mail is looked up under the lower-cased address first, then as written.
            Assert.Contains("Premium", MailTests.LastMailTo(strEmail.ToLower()) ?? MailTests.LastMailTo(strEmail));

            // created is set to a fixed time so the listed value can be compared exactly, showing
            // the list keeps the stored date and time format.
            db.Exec("UPDATE purchase_transactions SET created='2026-01-01 15:45:00' WHERE item_txn_id=" + strItem);
            XmlDocument list = Service.Call("KPayments", "GET_TXN_LIST", "<jalnofen><parameters><strtoken>" + strToken + "</strtoken></parameters></jalnofen>");
            Assert.Equal(strItem, list.Text("//row_data/item_txn_id"));
            Assert.Equal("COMPLETED", list.Text("//row_data/status"));
            Assert.Equal("2026-01-01 15:45:00", list.Text("//row_data/created"));

            Assert.Equal("Token is invalid", Service.Call("KPayments", "GET_TXN_LIST", "<jalnofen><parameters><strtoken>bad</strtoken></parameters></jalnofen>").Text("/jalnofen/message"));
        }

        [Fact]
        public void APurchaseIsMadeAndAddressedOnlyByTheOwnerOfItsIdentity()
        {
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            string strItem = NewTransaction(Login(strEmail, "Passw0rd!"), strKeysID, "2030-01-01 00:00:00", "12.00").Text("//item_txn_id");
            string strOther = TestData.NewEmail();
            TestData.CreateIndividual(db, strOther, "Passw0rd!", out string strOtherKeysID);
            string strOtherToken = Login(strOther, "Passw0rd!");

            // The second user's token may not open a purchase on the first user's keys id; the
            // count confirms that only the owner's purchase exists.
            Assert.Equal("This function is not available for the logged in user", NewTransaction(strOtherToken, strKeysID, "2030-01-01 00:00:00", "1.00").Text("/jalnofen/message"));
            Assert.Equal(1L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM purchase_transactions WHERE keys_id=" + strKeysID)));
            // The reply is not checked; the test only requires that the other user's address
            // details never reach the purchase row.
            Service.Call("KPayments", "UPDATE_PURCHASE_TRANSACTION_ADDRESS_DETAILS", "<jalnofen><parameters><strtoken>" + strOtherToken + "</strtoken><item_number>" + strItem
                + "</item_number><strFirstName>Eve</strFirstName><strLastName>E</strLastName><strAddress1>1 Road</strAddress1><strAddress2></strAddress2><strCity>Leeds</strCity><strZip>LS1</strZip><strCountry>UK</strCountry><strState></strState></parameters></jalnofen>");
            Assert.NotEqual("Eve", Convert.ToString(db.Scalar("SELECT first_name FROM purchase_transactions WHERE item_txn_id=" + strItem)));
        }
    }
}
