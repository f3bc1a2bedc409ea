/*
 * Exercises the project's ciphers and key files without the database. The first test round-trips
 * text and bytes through Symm and SymmIOS. It also checks that wrong passwords, foreign formats,
 * junk and empty input return false instead of throwing, and that SimpleHash is repeatable and
 * case-sensitive. The second test writes a .gxk key file for a list of identities and reads it
 * back as each holder, as an unlisted one, and after the file is replaced by the hybrid marker.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GXKHandler;
using KSecure;
using Xunit;

namespace LordaVel.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void CiphersRoundTripAndFailCleanly()
        {
            // Non-ASCII letters and an entity in the plain text check that the ciphers keep the
            // text intact through encoding.
            string strPlain = "<RSAKeyValue>ü &amp; 鍵</RSAKeyValue>";
            string strOut;
            Assert.True(Symm.Decrypt(Symm.Encrypt(strPlain, "pw"), "pw", out strOut));
            Assert.Equal(strPlain, strOut);
            // A wrong password gives false with strOut set to an empty string, not an exception.
            Assert.False(Symm.Decrypt(Symm.Encrypt(strPlain, "pw"), "other", out strOut));
            Assert.Equal("", strOut);
            Assert.True(SymmIOS.Decrypt(SymmIOS.Encrypt(strPlain, Constants.IOSEXCHANGE), Constants.IOSEXCHANGE, out strOut));
            Assert.Equal(strPlain, strOut);
            // A Symm text is not a SymmIOS text, and junk, "" and a hybrid marker fail without throwing.
            Assert.False(SymmIOS.Decrypt(Symm.Encrypt(strPlain, "pw"), "pw", out strOut));
            Assert.False(Symm.Decrypt("not base64!", "pw", out strOut));
            Assert.False(Symm.Decrypt("", "pw", out strOut));
            Assert.False(Symm.Decrypt(Constants.PRIVATEKEYSIGNATURE_START + "x.txt" + Constants.PRIVATEKEYSIGNATURE_END, "pw", out strOut));
            Assert.Equal("", strOut);

            byte[] bytes = Encoding.UTF8.GetBytes(strPlain);
            byte[] back;
            Assert.True(SymmIOS.Decrypt(SymmIOS.Encrypt(bytes, "pw"), "pw", out back));
            Assert.Equal(bytes, back);
            Assert.False(SymmIOS.Decrypt(SymmIOS.Encrypt(bytes, "pw"), "bad", out back));
            Assert.NotEmpty(SymmIOS_Sens.Encrypt_Sens(strPlain, "pw"));

            Assert.Equal(SimpleHash.ComputeHash("secret", "SHA512", false), SimpleHash.ComputeHash("secret", "SHA512", false));
            Assert.NotEqual(SimpleHash.ComputeHash("secret", "SHA512", false), SimpleHash.ComputeHash("Secret", "SHA512", false));
        }

        [Fact]
        public void GxkOpensForEachListedIdentityOnly()
        {
            // A random folder per run keeps key files from earlier runs out of the test.
            string strFolder = Path.Combine(Path.GetTempPath(), "gxk-" + Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(strFolder);
            var a = new RSACryptoServiceProvider(2048);
            var b = new RSACryptoServiceProvider(2048);
            var c = new RSACryptoServiceProvider(2048);
            var identities = new List<ServiceAccountDetails>
            {
                new ServiceAccountDetails { strEmail = "a@x.com", strPublicKey = a.ToXmlString(false) },
                new ServiceAccountDetails { strEmail = "b@x.com", strPublicKey = b.ToXmlString(false), Owner = true },
                new ServiceAccountDetails { strEmail = "nokey@x.com", strPublicKey = "" },
            };
            string strError = "";
            // Identity b is the owner, and the identity with an empty public key is listed too;
            // creation succeeds all the same.
            Assert.True(KAdminGXKManager.fnCreateGXKForKeyWithIdentitiesInStringList("PAYLOAD", "b@x.com", identities, strFolder + "k_DECRYPT_1.gxk", ref strError));

            string strOut;
            Assert.True(Symm.Decrypt(KSupportFunctions.fnReadKeyFileData(strFolder, "k_DECRYPT_1.txt", true, "A@x.com", a.ToXmlString(true), "pa"), "pa", out strOut));
            Assert.Equal("PAYLOAD", strOut);
            Assert.True(Symm.Decrypt(KSupportFunctions.fnReadKeyFileData(strFolder, "k_DECRYPT_1.gxk", true, "b@x.com", b.ToXmlString(true), "pb"), "pb", out strOut));
            Assert.Equal("PAYLOAD", strOut);
            Assert.Equal("", KSupportFunctions.fnReadKeyFileData(strFolder, "k_DECRYPT_1.txt", true, "c@x.com", c.ToXmlString(true), "pc"));
            // A listed address with another identity's private key yields an empty string, as does
            // an unlisted identity.
            Assert.Equal("", KSupportFunctions.fnReadKeyFileData(strFolder, "k_DECRYPT_1.txt", true, "a@x.com", c.ToXmlString(true), "pc"));

            // A moved key holds the hybrid marker, which passes through unchanged.
            string strMarker = Constants.PRIVATEKEYSIGNATURE_START + "k_DECRYPT_1.txt" + Constants.PRIVATEKEYSIGNATURE_END;
            File.WriteAllText(strFolder + "k_DECRYPT_1.gxk", strMarker);
            Assert.Equal(strMarker, KSupportFunctions.fnReadKeyFileData(strFolder, "k_DECRYPT_1.txt", true, "a@x.com", a.ToXmlString(true), "pa"));
        }
    }
}
