namespace KSecure
{
    /// <summary>
    /// Password encryption of text at rest: key files, backups, escrow copies and link payloads.
    /// The output is Base64.
    /// </summary>
    public class Symm
    {
        private const byte nVersion = 1;

        public static string Encrypt(string strPlain, string strPassword)
        {
            return KCipher.fnEncryptText(strPlain, strPassword, nVersion);
        }

        public static bool Decrypt(string strCipher, string strPassword, out string strPlain)
        {
            return KCipher.fnDecryptText(strCipher, strPassword, nVersion, out strPlain);
        }
    }

    /// <summary>
    /// Password encryption of what is exchanged with clients and the hybrid server, as Base64
    /// text or as bytes.
    /// </summary>
    public class SymmIOS
    {
        private const byte nVersion = 2;

        public static string Encrypt(string strPlain, string strPassword)
        {
            return KCipher.fnEncryptText(strPlain, strPassword, nVersion);
        }

        public static byte[] Encrypt(byte[] plain, string strPassword)
        {
            return KCipher.fnEncrypt(plain, strPassword, nVersion);
        }

        public static bool Decrypt(string strCipher, string strPassword, out string strPlain)
        {
            return KCipher.fnDecryptText(strCipher, strPassword, nVersion, out strPlain);
        }

        public static bool Decrypt(byte[] cipher, string strPassword, out byte[] plain)
        {
            plain = KCipher.fnDecrypt(cipher, strPassword, nVersion);
            if (plain == null) { plain = new byte[0]; return false; }
            return true;
        }
    }

    /// <summary>
    /// The second client copy of a private key (the .symmsensi file).
    /// </summary>
    public class SymmIOS_Sens
    {
        private const byte nVersion = 3;

        public static string Encrypt_Sens(string strPlain, string strPassword)
        {
            return KCipher.fnEncryptText(strPlain, strPassword, nVersion);
        }
    }
}
