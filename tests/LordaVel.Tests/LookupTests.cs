/*
 * Tests lookups and row decorators in KSupportFunctions and KAuth against rows built in each test.
 * These include helpers that add a column to every row_data element of an XML list, checks of
 * whether an email, company name, domain or password is taken or allowed, reseller branding, cloud
 * details, token and account lookups, hybrid detection and the audit trail. NewCorporate makes a
 * corporate account on a random domain. Rows wraps a returned row list in one root element so it
 * loads as a single document.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JALNOFENAuth;
using MySql.Data.MySqlClient;
using Xunit;
using static LordaVel.Tests.TwoFactorTests;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class LookupTests
    {
        private readonly DbFixture db;

        public LookupTests(DbFixture fixture)
        {
            db = fixture;
        }

        private long NewCorporate(out string strDomain, out string strAdminEmail)
        {
            // Eight hex digits from a GUID keep the domain apart from those of other tests that
            // share the database.
            strDomain = "look" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example";
            return Corporate.Create(db, strDomain, "AdminPass1", out strAdminEmail, out string strAdminKey);
        }

        /// <summary>
        /// A row list has several top-level elements, and LoadXml needs a single root, so the list
        /// is wrapped in dummy.
        /// </summary>
        private static XmlDocument Rows(string strRows)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<dummy>" + strRows + "</dummy>");
            return doc;
        }

        [Fact]
        public void RowDecoratorsAddTheirColumnToEveryRow()
        {
            long nFirst = NewCorporate(out string strFirstDomain, out string strFirstAdmin);
            long nSecond = NewCorporate(out string strSecondDomain, out string strSecondAdmin);
            // The second account is made owned by the first. In the rows, the first account has
            // owner_id -1.
            db.Exec("UPDATE user_master SET owner_id=" + nFirst + " WHERE user_master_id=" + nSecond);
            string strRows = "<row_data><user_master_id>" + nFirst + "</user_master_id><owner_id>-1</owner_id></row_data>"
                + "<row_data><user_master_id>" + nSecond + "</user_master_id><owner_id>" + nFirst + "</owner_id></row_data>";

            XmlDocument domains = Rows(KSupportFunctions.fnGetDomainsOwned(strRows));
            Assert.Equal(strFirstDomain, domains.SelectNodes("//row_data/domains")[0].InnerText);
            Assert.Equal(strSecondDomain, domains.SelectNodes("//row_data/domains")[1].InnerText);
            XmlDocument owners = Rows(KSupportFunctions.fnGetOwnerNames(strRows));
            // Only the second row has an owner. Its managed_by must be "Co " plus the first
            // domain, the company name that UniquenessAndExistenceChecksSeeTakenValues also finds
            // taken.
            Assert.Equal("Co " + strFirstDomain, owners.SelectNodes("//row_data/managed_by")[1].InnerText);

            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Pass1", out string strKeysID);
            // This bare keysdata row has no user and no acceptance behind it. The next line reads
            // its id back.
            db.Exec("INSERT INTO keysdata (key_type,email,validfrom,validto,created) VALUES (0,'x@" + strFirstDomain + "',UTC_DATE(),UTC_DATE(),UTC_TIMESTAMP)");
            string strOrphan = Convert.ToString(db.Scalar("SELECT LAST_INSERT_ID()"));
            XmlDocument status = Rows(KSupportFunctions.fnGetInvitationAcceptanceStatus("<row_data><keys_id>" + strKeysID + "</keys_id></row_data><row_data><keys_id>" + strOrphan + "</keys_id></row_data>", db.Connection));
            // Results follow row order: the individual's key reads Accepted, and the bare row
            // reads Not accepted.
            Assert.Equal("Accepted", status.SelectNodes("//invitation_status")[0].InnerText);
            Assert.Equal("Not accepted", status.SelectNodes("//invitation_status")[1].InnerText);
        }

        [Fact]
        public void UniquenessAndExistenceChecksSeeTakenValues()
        {
            long nID = NewCorporate(out string strDomain, out string strAdminEmail);
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Pass1", out string strKeysID);
            Assert.False(KSupportFunctions.fnIsEmailUniqueInKeysData(strEmail, db.Connection));
            Assert.True(KSupportFunctions.fnIsEmailUniqueInKeysData(TestData.NewEmail(), db.Connection));
            Assert.False(KSupportFunctions.fnIsCompanyNameUnique("Co " + strDomain, db.Connection));
            Assert.True(KSupportFunctions.fnDoesEmailAlreadyExistsInUserMaster(strEmail, db.Connection));
            // bInKeys is a ref argument, and its resulting value is not checked.
            bool bInKeys = false;
            Assert.False(KSupportFunctions.fnIsDomainUnique(strDomain, db.Connection, ref bInKeys));
            // Besides confirming the domain exists, fnCheckIfDomainExists returns the id of its
            // owning account.
            Assert.True(KSupportFunctions.fnCheckIfDomainExists(strDomain, db.Connection, out long nOwner));
            Assert.Equal(nID, nOwner);

            // The corporate password policy applies to a hybrid account's users.
            db.Exec("UPDATE user_master SET ishybrid=true WHERE user_master_id=" + nID);
            // With a minimum of 10, "short" (5 characters) fails with an error naming the minimum,
            // and "long enough" (11 characters) passes.
            db.Exec("UPDATE corporate_configurations SET password_policy_minimum_length=10 WHERE user_master_id=" + nID);
            Assert.False(KSupportFunctions.fnCheckPasswordPolicyForUserID(nID, "short", db.Connection, out string strError));
            Assert.Contains("minimum 10", strError);
            Assert.True(KSupportFunctions.fnCheckPasswordPolicyForUserID(nID, "long enough", db.Connection, out strError));
        }

        [Fact]
        public void ResellerBrandingComesFromTheOwnerAndStaysAsGivenWithoutOne()
        {
            long nID = NewCorporate(out string strDomain, out string strAdminEmail);
            // Making the account its own owner means the branding lookup for its admin finds the
            // reseller_logos rows stored on that same account.
            db.Exec("UPDATE user_master SET owner_id=" + nID + " WHERE user_master_id=" + nID);
            // The file name in the type 0 row becomes the last segment of the logo URL asserted
            // below.
            db.Exec("INSERT INTO reseller_logos (user_master_id, type, details) VALUES (" + nID + ", 0, 'logo.png'), (" + nID + ", 1, 'mail')");
            string strLogo = "", strText = "";
            KSupportFunctions.fnGetResellerLogoURLAndURLToReplace("admin@" + strDomain, ref strLogo, ref strText, db.Connection);
            Assert.Equal("https://mail.securemail.example/Content/customimages/resellerlogos/logo.png", strLogo);

            strLogo = "given";
            strText = "given";
            // For an unknown email, both ref values must stay exactly as passed in, so defaults
            // set by the caller survive.
            KSupportFunctions.fnGetResellerLogoURLAndURLToReplace(TestData.NewEmail(), ref strLogo, ref strText, db.Connection);
            Assert.Equal("given", strLogo);
            Assert.Equal("given", strText);
        }

        [Fact]
        public void CloudDetailsOfAnIdentityKeepTheAfternoonHour()
        {
            string strEmail = TestData.NewEmail();
            TestData.CreateIndividual(db, strEmail, "Pass1", out string strKeysID);
            // Both times are after noon, and the reply must keep them on the 24-hour clock with
            // the seconds intact.
            db.Exec("INSERT INTO cloud (keys_id, region, bucket, created, modified) VALUES (" + strKeysID + ", 'r', 'b', '2026-01-01 15:30:00', '2026-01-02 23:05:00')");
            string strCloud = KSupportFunctions.fnGetCloudDetailsForEmailID(strEmail, db.Connection);
            Assert.Contains("<created>2026-01-01 15:30:00</created>", strCloud);
            Assert.Contains("<modified>2026-01-02 23:05:00</modified>", strCloud);
        }

        [Fact]
        public void TokenAndAccountLookupsFindTheOwner()
        {
            long nID = NewCorporate(out string strDomain, out string strAdminEmail);
            string strEmail = TestData.NewEmail();
            long nUserID = TestData.CreateIndividual(db, strEmail, "Pass1", out string strKeysID);
            var login = new XmlDocument();
            // LOGIN is called directly here, not through Service.Call, and returns the reply XML
            // as a string.
            login.LoadXml(KSupportFunctions.LOGIN(strEmail, "Pass1"));
            string strToken = login.Text("//token");
            Assert.Equal(strEmail, KSupportFunctions.fnGetLoginIDFromToken(strToken, db.Connection));
            Assert.Equal(strEmail, KAuth.fnGetEmail1FromToken(strToken, db.Connection));
            Assert.Equal(strEmail.ToLower(), KAuth.fnGetUserEmail(strKeysID, db.Connection));
            // An unknown token gives an empty string, not an exception.
            Assert.Equal("", KSupportFunctions.fnGetLoginIDFromToken("no-such-token", db.Connection));

            db.Exec("INSERT INTO keysdata (key_type,email,status,validfrom,validto,created) VALUES (0,'ann@" + strDomain + "','Active',UTC_DATE(),UTC_DATE(),UTC_TIMESTAMP)");
            // LAST_INSERT_ID() is the id of ann's row just inserted, which links her key to the
            // domain.
            db.Exec("INSERT INTO r_domain_keys (domain_id, keys_id) SELECT domain_id, LAST_INSERT_ID() FROM domains WHERE domain='" + strDomain + "'");
            // The active identities must be exactly ann.
            Assert.Equal(new List<string> { "ann@" + strDomain }, KSupportFunctions.fnGetActiveIdentities(nID, db.Connection));
            Assert.Equal(nID, KSupportFunctions.fnGetCorporateUserIDFromEmail("ann@" + strDomain, db.Connection));
            // Both a domain identity and the administrator's own email must resolve to the
            // corporate account.
            Assert.Equal(nID, KSupportFunctions.fnGetCorporateUserIDFromEmail(strAdminEmail, db.Connection));
        }

        [Fact]
        public void HybridDetectionFollowsTheOnsiteRowAndTheFlag()
        {
            long nID = NewCorporate(out string strDomain, out string strAdminEmail);
            // Without the flag and an onsite row, detection is false and the hybrid URL is empty.
            Assert.False(KSupportFunctions.fnIsHybridImplementation("ann@" + strDomain, out string strManager, out string strHybrid, out string strService, out string strError));
            Assert.Equal("", KSupportFunctions.fnGetHybridURL("ann@" + strDomain));

            db.Exec("UPDATE user_master SET ishybrid=true WHERE user_master_id=" + nID);
            // The flag and the row are both set. The manager and hybrid URLs read back below must
            // match this row.
            db.Exec("INSERT INTO onsite_configuration (user_master_id, hybrid_point_url, service_point_url, manager_url, gms_point_url) VALUES (" + nID + ", 'http://127.0.0.1:8080/stubs/HybridTools/HybridTools.asmx', 'http://127.0.0.1/sp', 'http://127.0.0.1/mgr', '')");
            Assert.True(KSupportFunctions.fnIsHybridImplementation("ann@" + strDomain, out strManager, out strHybrid, out strService, out strError));
            Assert.Equal("http://127.0.0.1/mgr", strManager);
            Assert.Equal("http://127.0.0.1:8080/stubs/HybridTools/HybridTools.asmx", KSupportFunctions.fnGetHybridURL("ann@" + strDomain));
            Assert.True(KSupportFunctions.fnIsHybridDomain("ann@" + strDomain, db.Connection));
            Assert.True(KSupportFunctions.fnIsHybridDomain(strAdminEmail, db.Connection));
            // The account id and "3" are passed as strings; this check must also report the
            // account as hybrid.
            Assert.True(KSupportFunctions.IsUserMasterIDHybrid(nID.ToString(), "3", out strManager, out strError));
        }

        [Fact]
        public void AuditTrailIsWrittenAndReadBack()
        {
            long nID = NewCorporate(out string strDomain, out string strAdminEmail);
            // Exactly one row with this detail text must exist for the account. The domain in the
            // text keeps the text unique across runs.
            KSupportFunctions.fnWriteToAuditTrial(nID, "Connector Event: test " + strDomain);
            Assert.Equal(1L, Convert.ToInt64(db.Scalar("SELECT count(*) FROM quatefen_audits WHERE corporate_id=" + nID + " AND details='Connector Event: test " + strDomain + "'")));
        }
    }
}
