/*
 * Drives the authentication service through Service.Call with an operation name and an XML body,
 * then reads reply fields by XPath through Text. Covered here: an individual's login, details and
 * logout with the token then refused; lockout after failed logins; login ID lookup; sign-in with
 * an SMS code once a phone is paired; a service account's switch into corporate administration;
 * and login into a role account. HybridTests brings in LoginXml through a static using.
 */
using System.Xml;
using Xunit;
using static LordaVel.Tests.TwoFactorTests;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class KAuthTests
    {
        private readonly DbFixture db;

        public KAuthTests(DbFixture fixture)
        {
            db = fixture;
        }

        /// <summary>
        /// The login ID goes in as given, and the password goes through E. LOGIN and
        /// LOGIN_TO_CORPORATEADMIN both take this shape.
        /// </summary>
        internal static string LoginXml(string strLoginID, string strPassword)
        {
            return "<jalnofen><loginid>" + strLoginID + "</loginid><password>" + E(strPassword) + "</password></jalnofen>";
        }

        [Fact]
        public void IndividualLogsInReadsDetailsAndLogsOut()
        {
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);

            XmlDocument login = Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "Passw0rd!"));
            Assert.Equal("true", login.Text("/jalnofen/result"));
            // An individual made by TestData must report usertype 4; the corporate administrator
            // login below reports 3.
            Assert.Equal("4", login.Text("/jalnofen/data/login_data/usertype"));
            string strToken = login.Text("/jalnofen/data/login_data/token");

            // GET_LOGIN_DETAILS expects the token under parameters/strtoken, while LOGOUT below
            // takes strtoken directly under jalnofen.
            XmlDocument details = Service.Call("KAuth", "GET_LOGIN_DETAILS", "<jalnofen><parameters><strtoken>" + strToken + "</strtoken></parameters></jalnofen>");
            Assert.Equal("true", details.Text("/jalnofen/result"));
            Assert.Equal("1", details.Text("//user_details/strIndividualIdentitiesCount"));
            // The email in the reply is compared with the lower-cased address.
            Assert.Equal(strEmail.ToLower(), details.Text("//individual_indentities//email"));

            Assert.Equal("true", Service.Call("KAuth", "LOGOUT", "<jalnofen><strtoken>" + strToken + "</strtoken></jalnofen>").Text("/jalnofen/result"));
            XmlDocument after = Service.Call("KAuth", "GET_LOGIN_DETAILS", "<jalnofen><parameters><strtoken>" + strToken + "</strtoken></parameters></jalnofen>");
            // After LOGOUT the same token must be refused.
            Assert.Equal("false", after.Text("/jalnofen/result"));
            Assert.Equal("Token is invalid", after.Text("/jalnofen/message"));
        }

        [Fact]
        public void WrongPasswordIsRefusedAndThreeFailuresLockTheLogin()
        {
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            // Three wrong passwords are sent in a row. The next attempt, even with the right
            // password, must be refused as blocked.
            for (int i = 0; i < 3; i++)
            {
                XmlDocument reply = Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "wrong"));
                Assert.Equal("false", reply.Text("/jalnofen/result"));
            }
            XmlDocument locked = Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "Passw0rd!"));
            Assert.Equal("false", locked.Text("/jalnofen/result"));
            Assert.StartsWith("Your login is blocked", locked.Text("/jalnofen/message"));
        }

        [Fact]
        public void CheckLoginIdTellsARegisteredLogin()
        {
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            XmlDocument reply = Service.Call("KAuth", "CHECK_LOGIN_ID", "<parameters><loginid>" + strEmail + "</loginid></parameters>");
            Assert.Equal("true", reply.Text("/jalnofen/result"));
            // For an individual, data must equal manager_url as read from the web configuration.
            // In HybridTests, a hybrid account returns its own onsite manager_url instead.
            Assert.Equal(ConfigReader.ConfigReader.fnReadWebConfigData("manager_url"), reply.Text("/jalnofen/data"));
            // The service name is given in lower case here; the lookup must still answer.
            XmlDocument unknown = Service.Call("kauth", "CHECK_LOGIN_ID", "<parameters><loginid>" + TestData.NewEmail() + "</loginid></parameters>");
            Assert.Equal("false", unknown.Text("/jalnofen/result"));
            Assert.Equal("This login ID is not registered with Quatefen", unknown.Text("/jalnofen/message"));
        }

        [Fact]
        public void LoginWithOtpAcceptsTheCodeSentBySms()
        {
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            // The phone number is a fixed prefix plus three characters of the hash of part of the
            // email. Substring(1, 3) starts after the first character, so the minus sign of a
            // negative hash is skipped.
            string strPhone = "447700902" + strEmail.Substring(3, 3).GetHashCode().ToString().Substring(1, 3);
            // The token PairPhone needs comes from an ordinary login made before pairing.
            PairPhone(strEmail, strPhone, Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "Passw0rd!")).Text("//token"));
            // Once paired, the password alone does not sign in.
            Assert.Equal("false", Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "Passw0rd!")).Text("/jalnofen/result"));

            // Once the phone is paired, CHECK_LOGIN_ID_WITH_2FA must report twofactor as true.
            XmlDocument check = Service.Call("KAuth", "CHECK_LOGIN_ID_WITH_2FA", "<parameters><loginid>" + strEmail + "</loginid></parameters>");
            Assert.Equal("true", check.Text("//twofactor"));
            Assert.Equal("true", Service.Call("KAuth", "SEND_OTP_ON_MOBILE_FOR_LOGIN", "<jalnofen><loginid>" + strEmail + "</loginid></jalnofen>").Text("/jalnofen/result"));
            // The code LastCode reads for this phone and the password both go through E. The XML
            // is kept so the same request can be replayed below.
            string strXml = "<jalnofen><loginid>" + strEmail + "</loginid><OTP>" + E(LastCode(strPhone)) + "</OTP><password>" + E("Passw0rd!") + "</password></jalnofen>";
            XmlDocument login = Service.Call("KAuth", "LOGIN_WITH_OTP", strXml);
            Assert.Equal("true", login.Text("/jalnofen/result"));
            Assert.NotEmpty(login.Text("/jalnofen/data/login_data/token"));
            // The code is used up.
            Assert.Equal("false", Service.Call("KAuth", "LOGIN_WITH_OTP", strXml).Text("/jalnofen/result"));
        }

        [Fact]
        public void ServiceAccountSwitchesToItsCorporateAdministration()
        {
            long nID = Corporate.CreateLicensed(db, 5, out string strDomain, out string strAdminEmail, out string strLicenseID);
            string strEmail = "ops@" + strDomain;
            Assert.True(KSupportFunctions.fnDomainEmail_Insert(db.Connection, strAdminEmail, "AdminPass1", strDomain, strEmail, false, "", strLicenseID, nID.ToString(), out string strRef, "DEFAULT GROUP", true, E("OpsPass1")));
            // The service_accounts row links ops's key to the corporate account with
            // rights_allow_manage_identity set.
            db.Exec("INSERT INTO service_accounts (keys_id, user_master_id, rights_allow_manage_identity) SELECT keys_id, " + nID + ", true FROM keysdata WHERE email='" + strEmail + "'");

            XmlDocument login = Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "OpsPass1"));
            // Masking with ROLE_SWITCH_ALLOWED keeps only that bit, so other flags on the plain
            // login do not affect the check.
            var flags = new JALNOFENAuth.Attributes(System.Convert.ToInt32(login.Text("//AttributeFlags")));
            Assert.Equal((int)JALNOFENAuth.Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED, flags.AttributeValue & (int)JALNOFENAuth.Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED);

            // The same credentials sent to LOGIN_TO_CORPORATEADMIN must produce an administrator
            // session: usertype 3, admin and identity bits set, and the role-switch bit cleared.
            XmlDocument admin = Service.Call("KAuth", "LOGIN_TO_CORPORATEADMIN", LoginXml(strEmail, "OpsPass1"));
            Assert.Equal("3", admin.Text("//usertype"));
            int nFlags = System.Convert.ToInt32(admin.Text("//AttributeFlags"));
            Assert.NotEqual(0, nFlags & (int)JALNOFENAuth.Attributes.ATTRIBUTES.CORPORATE_ADMIN_LOGIN);
            Assert.NotEqual(0, nFlags & (int)JALNOFENAuth.Attributes.ATTRIBUTES.ADMINISTERIDENTITY_FLAG);
            Assert.Equal(0, nFlags & (int)JALNOFENAuth.Attributes.ATTRIBUTES.ROLE_SWITCH_ALLOWED);
            // fnCheckTokenValidity gives a user_master id, and it must be the corporate account's,
            // not the service account's.
            Assert.Equal(nID, KSupportFunctions.fnCheckTokenValidity(admin.Text("//token"), db.Connection));
        }

        [Fact]
        public void LoginToRoleOpensTheRoleAccountWithoutItsPassword()
        {
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "Passw0rd!", out string strKeysID);
            string strRole = TestData.NewEmail();
            long nRoleID = TestData.CreateIndividual(db, strRole, "RolePass1", out string strRoleKeysID);
            string strToken = Service.Call("KAuth", "LOGIN", LoginXml(strEmail, "Passw0rd!")).Text("//token");

            XmlDocument none = Service.Call("KAuth", "LOGIN_TO_ROLE", "<jalnofen><token>" + strToken + "</token></jalnofen>");
            Assert.Equal("No role defined for user", none.Text("/jalnofen/message"));

            // role_access_id names the account to open. The token from the user's earlier login is
            // used again afterwards.
            db.Exec("UPDATE user_master SET role_access_id=" + nRoleID + " WHERE user_master_id=" + nUserID);
            XmlDocument role = Service.Call("KAuth", "LOGIN_TO_ROLE", "<jalnofen><token>" + strToken + "</token></jalnofen>");
            Assert.Equal("true", role.Text("/jalnofen/result"));
            // The new token must resolve to the role account, even though RolePass1 was never
            // sent.
            Assert.Equal(nRoleID, KSupportFunctions.fnCheckTokenValidity(role.Text("//token"), db.Connection));
            // The flags must be exactly AUTHORISED | REGISTERED, so no admin or role-switch bit
            // may come with a role login.
            Assert.Equal((int)(JALNOFENAuth.Attributes.ATTRIBUTES.AUTHORISED | JALNOFENAuth.Attributes.ATTRIBUTES.REGISTERED), System.Convert.ToInt32(role.Text("//AttributeFlags")));
        }
    }
}
