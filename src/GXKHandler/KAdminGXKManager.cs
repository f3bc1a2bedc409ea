using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using KSecure;

namespace GXKHandler
{
    /// <summary>
    /// Writes .gxk files: a copy of a private key (or of a hybrid marker) that each listed identity
    /// can open with its own RSA private key. The file is XML: one identity element a listed email,
    /// holding the random content keys wrapped with RSA-OAEP under that identity's public key, and
    /// one payload element, the payload under those content keys (AES-256-CBC with HMAC-SHA256).
    /// </summary>
    public static class KAdminGXKManager
    {
        /// <summary>
        /// Writes strGXKFilePath for every identity with a usable public key; identities without
        /// one are left out. The file is replaced if it exists.
        /// </summary>
        public static bool fnCreateGXKForKeyWithIdentitiesInStringList(string strPrivateKeyPlain, string strOwnerEmail, List<ServiceAccountDetails> lstIdentities, string strGXKFilePath, ref string strError)
        {
            try
            {
                byte[] keys = KCipher.fnRandom(64);
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("gxk");
                doc.AppendChild(root);
                foreach (ServiceAccountDetails sad in lstIdentities)
                {
                    if (string.IsNullOrEmpty(sad.strPublicKey)) { continue; }
                    byte[] wrapped;
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        try
                        {
                            rsa.FromXmlString(sad.strPublicKey);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        wrapped = rsa.Encrypt(keys, true);
                    }
                    XmlElement identity = doc.CreateElement("identity");
                    identity.SetAttribute("email", sad.strEmail.ToLowerInvariant());
                    identity.SetAttribute("owner", (sad.Owner || sad.strEmail.Equals(strOwnerEmail, StringComparison.InvariantCultureIgnoreCase)).ToString());
                    identity.InnerText = Convert.ToBase64String(wrapped);
                    root.AppendChild(identity);
                }
                XmlElement payload = doc.CreateElement("payload");
                payload.InnerText = Convert.ToBase64String(KCipher.fnEncryptWithKeys(Encoding.UTF8.GetBytes(strPrivateKeyPlain), keys));
                root.AppendChild(payload);
                File.WriteAllText(strGXKFilePath, doc.OuterXml);
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        public static bool fnCreateGXKForKey(string strPrivateKeyPlain, string strOwnerEmail, List<ServiceAccountDetails> lstIdentities, string strGXKFilePath, ref string strError)
        {
            return fnCreateGXKForKeyWithIdentitiesInStringList(strPrivateKeyPlain, strOwnerEmail, lstIdentities, strGXKFilePath, ref strError);
        }

        /// <summary>
        /// Turns the administrator's copies of keys in strAdminKeyFolderPath (each Symm-encrypted
        /// with the administrator's password) into .gxk files that the administrator identity opens.
        /// The password, email and public key arrive SymmIOS-encrypted with IOSEXCHANGE. A name that
        /// already has its .gxk is left as it is; a name that can be neither read nor opened goes
        /// back in lstUnmergedKeys as given. strError is set only when nothing can be done.
        /// </summary>
        public static bool fnGenerateGXKForAdminKey(List<string> lstDecryptionKeyFileNames, string strAdminPasswordE, string strAdminEmailE, string strAdminPublicKeyE, string strAdminKeyFolderPath, ref List<string> lstUnmergedKeys, ref string strError)
        {
            string strAdminPassword, strAdminEmail, strAdminPublicKey;
            if (!SymmIOS.Decrypt(strAdminPasswordE, Constants.IOSEXCHANGE, out strAdminPassword)
                || !SymmIOS.Decrypt(strAdminEmailE, Constants.IOSEXCHANGE, out strAdminEmail)
                || !SymmIOS.Decrypt(strAdminPublicKeyE, Constants.IOSEXCHANGE, out strAdminPublicKey))
            {
                strError = "Cannot read the administrator's details";
                return false;
            }
            List<ServiceAccountDetails> lstAdmin = new List<ServiceAccountDetails>
            {
                new ServiceAccountDetails { strEmail = strAdminEmail, strPublicKey = strAdminPublicKey, Owner = true }
            };
            foreach (string strName in lstDecryptionKeyFileNames)
            {
                string strGXKPath = Path.Combine(strAdminKeyFolderPath, Path.GetFileNameWithoutExtension(strName) + ".gxk");
                if (File.Exists(strGXKPath)) { continue; }
                string strCopyPath = Path.Combine(strAdminKeyFolderPath, strName);
                string strPlain;
                string strIgnored = "";
                if (!File.Exists(strCopyPath)
                    || !Symm.Decrypt(File.ReadAllText(strCopyPath), strAdminPassword, out strPlain)
                    || !fnCreateGXKForKey(strPlain, strAdminEmail, lstAdmin, strGXKPath, ref strIgnored))
                {
                    lstUnmergedKeys.Add(strName);
                }
            }
            return true;
        }

        /// <summary>
        /// The payload of a .gxk's content for the identity strEmail, opened with that identity's
        /// RSA private key XML; "" when the identity is not listed or the key does not open it.
        /// </summary>
        internal static string fnOpenGXK(string strGXKContent, string strEmail, string strPrivateKeyXml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strGXKContent);
                byte[] payload = Convert.FromBase64String(doc.SelectSingleNode("/gxk/payload").InnerText);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(strPrivateKeyXml);
                    foreach (XmlElement identity in doc.SelectNodes("/gxk/identity"))
                    {
                        if (!identity.GetAttribute("email").Equals(strEmail, StringComparison.InvariantCultureIgnoreCase)) { continue; }
                        try
                        {
                            byte[] plain = KCipher.fnDecryptWithKeys(payload, rsa.Decrypt(Convert.FromBase64String(identity.InnerText), true));
                            if (plain != null) { return Encoding.UTF8.GetString(plain); }
                        }
                        catch (CryptographicException)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("GXKHandler", "Application", "fnOpenGXK", ex);
            }
            return "";
        }
    }
}
