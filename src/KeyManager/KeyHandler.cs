using System;
using System.IO;

namespace KeyManager
{
    /// <summary>
    /// Reads and writes the key files in a key folder.
    /// </summary>
    public static class KeyHandler
    {
        /// <summary>
        /// The public-key file's text, or "" when there is no such file.
        /// </summary>
        public static string fnReadPublicKeyFromStore(string strFolder, string strFileName)
        {
            return fnReadFile(strFolder, strFileName);
        }

        /// <summary>
        /// The private-key file's text as stored (cipher text or a hybrid marker), or "" when there
        /// is no such file. The GXK arguments belong to another call form and are not used here.
        /// </summary>
        public static string fnReadPrivateKeyFromStore(string strFolder, string strFileName, bool bFromGXK = false, string strIdentityEmail = null, string strIdentityPrivateKey = null, string strIdentityPassword = null)
        {
            return fnReadFile(strFolder, strFileName);
        }

        /// <summary>
        /// Writes a .symm or .symmsensi companion file. False, and nothing thrown, on failure.
        /// </summary>
        public static bool fnWriteSymmIOSorSymmIOSSensiGeneratedKey(string strFolder, string strFileName, string strContent)
        {
            try
            {
                File.WriteAllText(Path.Combine(strFolder, strFileName), strContent);
                return true;
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("KeyManager", "Application", "fnWriteSymmIOSorSymmIOSSensiGeneratedKey", ex);
                return false;
            }
        }

        private static string fnReadFile(string strFolder, string strFileName)
        {
            string strPath = Path.Combine(strFolder, strFileName);
            return File.Exists(strPath) ? File.ReadAllText(strPath) : "";
        }
    }
}
