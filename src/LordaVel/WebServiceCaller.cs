/*
 * Forwards calls from inside the library to the hybrid key server's SOAP service. Each public
 * method first builds a fresh HybridTools proxy from the URL passed as its last argument. It then
 * calls the proxy method of the same name with the other arguments in the same order, returns its
 * result and passes its out values straight through. No proxy or URL is kept between calls, so
 * each call may target a different server.
 */
using System;
using LordaVel.Hybrid;

namespace LordaVel
{
    /// <summary>
    /// Calls the hybrid server at the URL given last: a new proxy a call, the same-named method,
    /// its out values handed back. Exceptions reach the caller.
    /// </summary>
    public static class WebServiceCaller
    {
        private static HybridTools fnGetProxy(string strURL)
        {
            if (!strURL.EndsWith(".asmx", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!strURL.EndsWith("/"))
                {
                    strURL += "/";
                }
                strURL += "HybridTools.asmx";
            }
            HybridTools proxy = new HybridTools();
            // Set after construction, this Url overrides whatever address the proxy would
            // otherwise call.
            proxy.Url = strURL;
            return proxy;
        }

        /// <summary>
        /// Every wrapper below puts strURL last, after any out parameters, while the proxy methods
        /// take no URL. strError and the other out values are whatever the server returned.
        /// </summary>
        public static bool fnCheckKeysFolders(out string strError, string strURL)
        {
            return fnGetProxy(strURL).fnCheckKeysFolders(out strError);
        }

        public static string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters, string strURL)
        {
            return fnGetProxy(strURL).fnExecuteCommand(strObjectName, strCommand, strXMLParameters);
        }

        /// <summary>
        /// nKeySize, the passwords and the shared identities go to the server unchanged. No
        /// argument is checked here, so empty or null values reach the server as given.
        /// </summary>
        public static bool fnGenerateKeys(string strDecryptionKeyFileName, string strEncryptionKeyFileName, string strSecuredPassword, string strSecurePasswordForAdministratorKeySet, int nKeySize, bool bCopyAdministratorKeySetAlso, string strAdministratorsUserMasterID, ServiceAccountDetailsHybrid[] lstSharedIdentities, out string strEncryptionKey, out string strError, string strURL)
        {
            return fnGetProxy(strURL).fnGenerateKeys(strDecryptionKeyFileName, strEncryptionKeyFileName, strSecuredPassword, strSecurePasswordForAdministratorKeySet, nKeySize, bCopyAdministratorKeySetAlso, strAdministratorsUserMasterID, lstSharedIdentities, out strEncryptionKey, out strError);
        }

        public static bool fnAuthenticateUserByPrivateKey(string strPasswordToReEncryptE, string strEncryptedDecryptionFileNames, int nUserType, string strEmailAddressOfThePrivateKeyHolder, string strAdminKeyFileName, string strURL)
        {
            return fnGetProxy(strURL).fnAuthenticateUserByPrivateKey(strPasswordToReEncryptE, strEncryptedDecryptionFileNames, nUserType, strEmailAddressOfThePrivateKeyHolder, strAdminKeyFileName);
        }

        public static bool IsFilePresentInCorporateFolder(string strDecryptionFileName, out string strError, string strURL)
        {
            return fnGetProxy(strURL).IsFilePresentInCorporateFolder(strDecryptionFileName, out strError);
        }

        public static bool fnGenerateGXKForAdminKey(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPublicKeyE, bool bGenerateOnlyForAdminKey, out string[] lstFilesThatNeedRegeneration, out string strError, string strURL)
        {
            return fnGetProxy(strURL).fnGenerateGXKForAdminKey(lstDecryptionKeyFileName, strAdminPasswordE, strAdminEmailAddressE, strAdminPublicKeyE, bGenerateOnlyForAdminKey, out lstFilesThatNeedRegeneration, out strError);
        }

        public static bool fnCreateGXKForKey(string strIdentityEmailAddress, ServiceAccountDetailsHybrid[] lstSharedIdentities, string strDecryptionKeyFileName, string strUserPasswordE, out string strError, string strURL)
        {
            return fnGetProxy(strURL).fnCreateGXKForKey(strIdentityEmailAddress, lstSharedIdentities, strDecryptionKeyFileName, strUserPasswordE, out strError);
        }

        public static bool fnReplacePasswordOnKeyFile(string strDecryptionKeyFileName, long nUserType, string strSecuredOldPassword, string strSecuredNewPassword, out string strNewFileName, out string strOldFileName, string strURL)
        {
            return fnGetProxy(strURL).fnReplacePasswordOnKeyFile(strDecryptionKeyFileName, nUserType, strSecuredOldPassword, strSecuredNewPassword, out strNewFileName, out strOldFileName);
        }

        public static bool fnStoreKeys(string strEncryptionFileName, string strDecryptionFileName, string strIndividualDecryptionKey, string strIndividualEncryptionKey, string strAdminDecryptionKey, string strAdminEncryptionKey, out string strError, string strURL)
        {
            return fnGetProxy(strURL).fnStoreKeys(strEncryptionFileName, strDecryptionFileName, strIndividualDecryptionKey, strIndividualEncryptionKey, strAdminDecryptionKey, strAdminEncryptionKey, out strError);
        }
    }
}
