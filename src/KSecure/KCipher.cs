using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    /// <summary>
    /// The one construction behind Symm, SymmIOS and SymmIOS_Sens: AES-256-CBC with an
    /// HMAC-SHA256 over version, salt, IV and cipher text, keys derived from the password with
    /// PBKDF2 (SHA-256). The version byte keeps the three formats apart.
    /// </summary>
    internal static class KCipher
    {
        private const int nIterations = 10000;

        internal static byte[] fnEncrypt(byte[] plain, string strPassword, byte nVersion)
        {
            byte[] salt = fnRandom(16);
            byte[] keys = fnDeriveKeys(strPassword, salt);
            return new[] { nVersion }.Concat(salt).Concat(fnEncryptWithKeys(plain, keys)).ToArray();
        }

        /// <summary>
        /// Null when the data is not of this version, is cut short or the password is wrong.
        /// </summary>
        internal static byte[] fnDecrypt(byte[] cipher, string strPassword, byte nVersion)
        {
            if (cipher == null || cipher.Length < 1 + 16 + 16 + 16 + 32 || cipher[0] != nVersion) { return null; }
            byte[] keys = fnDeriveKeys(strPassword, cipher.Skip(1).Take(16).ToArray());
            return fnDecryptWithKeys(cipher.Skip(17).ToArray(), keys);
        }

        /// <summary>
        /// IV, cipher text and HMAC under 64 key bytes: 32 for AES, 32 for the HMAC.
        /// </summary>
        internal static byte[] fnEncryptWithKeys(byte[] plain, byte[] keys)
        {
            byte[] iv = fnRandom(16);
            byte[] body;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform t = aes.CreateEncryptor(keys.Take(32).ToArray(), iv))
            {
                body = iv.Concat(t.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }
            using (HMACSHA256 hmac = new HMACSHA256(keys.Skip(32).Take(32).ToArray()))
            {
                return body.Concat(hmac.ComputeHash(body)).ToArray();
            }
        }

        internal static byte[] fnDecryptWithKeys(byte[] data, byte[] keys)
        {
            if (data == null || data.Length < 16 + 16 + 32) { return null; }
            byte[] body = data.Take(data.Length - 32).ToArray();
            byte[] mac = data.Skip(data.Length - 32).ToArray();
            using (HMACSHA256 hmac = new HMACSHA256(keys.Skip(32).Take(32).ToArray()))
            {
                byte[] expected = hmac.ComputeHash(body);
                int nDiff = 0;
                for (int i = 0; i < 32; i++) { nDiff |= expected[i] ^ mac[i]; }
                if (nDiff != 0) { return null; }
            }
            try
            {
                using (Aes aes = Aes.Create())
                using (ICryptoTransform t = aes.CreateDecryptor(keys.Take(32).ToArray(), body.Take(16).ToArray()))
                {
                    return t.TransformFinalBlock(body, 16, body.Length - 16);
                }
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        internal static byte[] fnRandom(int nLength)
        {
            byte[] data = new byte[nLength];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(data); }
            return data;
        }

        private static byte[] fnDeriveKeys(string strPassword, byte[] salt)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(strPassword ?? ""), salt, nIterations, HashAlgorithmName.SHA256))
            {
                return kdf.GetBytes(64);
            }
        }

        internal static string fnEncryptText(string strPlain, string strPassword, byte nVersion)
        {
            return Convert.ToBase64String(fnEncrypt(Encoding.UTF8.GetBytes(strPlain ?? ""), strPassword, nVersion));
        }

        /// <summary>
        /// False with strPlain "" for anything that is not this format under this password.
        /// </summary>
        internal static bool fnDecryptText(string strCipher, string strPassword, byte nVersion, out string strPlain)
        {
            strPlain = "";
            byte[] plain;
            try
            {
                plain = fnDecrypt(Convert.FromBase64String(strCipher ?? ""), strPassword, nVersion);
            }
            catch (FormatException)
            {
                return false;
            }
            if (plain == null) { return false; }
            strPlain = Encoding.UTF8.GetString(plain);
            return true;
        }
    }
}
