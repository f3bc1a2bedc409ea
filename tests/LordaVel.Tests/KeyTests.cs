/*
 * Checks fnGenerateKeys for an identity under a corporate account. The key in the individual
 * folder must open with the user's password. The .gxk copy, read through the administrator's key
 * and password, must decrypt to the same private key.
 */
using System.Collections.Generic;
using KSecure;
using LordaVel.Hybrid;
using Xunit;

namespace LordaVel.Tests
{
    [Collection("db")]
    public class KeyTests
    {
        private readonly DbFixture db;

        public KeyTests(DbFixture fixture)
        {
            db = fixture;
        }

        [Fact]
        public void GeneratedKeyOpensWithItsPasswordAndThroughTheAdministratorsGxk()
        {
            long nCorporateID = Corporate.Create(db, "corp" + TestData.NewEmail().Substring(1, 6) + ".org", "AdminPass1", out string strAdminEmail, out string strAdminKey);
            string strEnc, strDec, strDate;
            string strEmail = TestData.NewEmail();
            // The corporate id is passed as a string, and the list of service accounts is empty.
            Assert.True(KSupportFunctions.fnGenerateKeys(out strEnc, out strDec, out strDate, strEmail, "UserPass1", true, "", nCorporateID.ToString(), new List<ServiceAccountDetailsHybrid>()));

            string strUserKey;
            Assert.True(Symm.Decrypt(KSupportFunctions.fnReadKeyFileData("/tmp/lordavel/individual/", strDec), "UserPass1", out strUserKey));
            Assert.StartsWith("<RSAKeyValue>", strUserKey);
            string strFromGxk;
            // With true and the administrator's email, key and password, fnReadKeyFileData reads
            // through the .gxk. Its result still needs AdminPass1 to decrypt, and it must equal
            // the user's key.
            Assert.True(Symm.Decrypt(KSupportFunctions.fnReadKeyFileData("/tmp/lordavel/corporate/", strDec, true, strAdminEmail, strAdminKey, "AdminPass1"), "AdminPass1", out strFromGxk));
            Assert.Equal(strUserKey, strFromGxk);
        }
    }
}
