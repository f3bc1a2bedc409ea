<%@ WebService Language="C#" Class="HybridToolsStandIn" %>
// Stand-in for the on-premises hybrid key server that accounts with an onsite_configuration row
// reach through WebServiceCaller. It answers only the nine methods the service calls, and does
// their work for real in its own key folders (appSettings hybridindividualfolder and
// hybridcorporatefolder), with the project's own KSecure and GXKHandler classes from bin/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Services;
using System.Xml;
using GXKHandler;
using KHelperFunctions;
using KSecure;
using LordaVel.Hybrid;

[WebService(Namespace = "https://hybrid.quatefen.com/")]
public class HybridToolsStandIn : WebService
{
    private static string Individual { get { return WebConfigurationManager.AppSettings["hybridindividualfolder"]; } }
    private static string Corporate { get { return WebConfigurationManager.AppSettings["hybridcorporatefolder"]; } }

    private static string Decrypt(string strCipher)
    {
        string strPlain;
        SymmIOS.Decrypt(strCipher, Constants.IOSEXCHANGE, out strPlain);
        return strPlain;
    }

    /// <summary>The private key XML of a key file here, or "" when the password does not open it.</summary>
    private static string OpenKey(string strFolder, string strFile, string strPassword)
    {
        string strPath = Path.Combine(strFolder, strFile ?? "");
        string strKey;
        if (string.IsNullOrEmpty(strFile) || !File.Exists(strPath) || !Symm.Decrypt(File.ReadAllText(strPath), strPassword, out strKey)) { return ""; }
        return strKey.StartsWith("<RSAKeyValue>") ? strKey : "";
    }

    /// <summary>The newest public key kept here for an email, "" when there is none.</summary>
    private static string PublicKeyOf(string strEmail)
    {
        string strFile = Directory.GetFiles(Individual, strEmail.Replace("*", "#") + "_ENCRYPT_*").OrderBy(f => f).LastOrDefault();
        return strFile == null ? "" : File.ReadAllText(strFile);
    }

    /// <summary>Generates a key pair, stores it here, and with an administrator id also its .gxk.</summary>
    private static string GenerateKeys(string strDecryptionFile, string strEncryptionFile, string strPassword, bool bCopyAdmin, string strAdminID, List<ServiceAccountDetails> lstIdentities)
    {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
        {
            string strPublic = rsa.ToXmlString(false);
            string strPrivate = rsa.ToXmlString(true);
            File.WriteAllText(Path.Combine(Individual, strDecryptionFile), Symm.Encrypt(strPrivate, strPassword));
            File.WriteAllText(Path.Combine(Individual, strEncryptionFile), strPublic);
            if (bCopyAdmin && !string.IsNullOrEmpty(strAdminID) && strAdminID != "-1")
            {
                string strError = "";
                if (!KAdminGXKManager.fnCreateGXKForKeyWithIdentitiesInStringList(strPrivate, strAdminID + "_admin_no_email@quatefen.com", lstIdentities,
                    Path.Combine(Corporate, Path.GetFileNameWithoutExtension(strDecryptionFile) + ".gxk"), ref strError))
                {
                    throw new Exception(strError);
                }
                File.WriteAllText(Path.Combine(Corporate, strEncryptionFile), strPublic);
            }
            return strPublic;
        }
    }

    [WebMethod]
    public bool fnCheckKeysFolders(out string strError)
    {
        Directory.CreateDirectory(Individual);
        Directory.CreateDirectory(Corporate);
        strError = "NEWFORMAT";
        return true;
    }

    [WebMethod]
    public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters)
    {
        if (strObjectName != "HYBRID" || strCommand != "GENERATE_KEYS")
        {
            return KHelper.fnGenerateReturnXML("jalnofen", "false", "Command not recognised.", "<return/>");
        }
        try
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(strXMLParameters);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Decrypt(request.DocumentElement.InnerText));
            List<ServiceAccountDetails> lstIdentities = new List<ServiceAccountDetails>();
            foreach (XmlNode identity in doc.SelectNodes("/jalnofen/sharedidentities/identity"))
            {
                lstIdentities.Add(new ServiceAccountDetails { strEmail = identity["strEmail"].InnerText, strPublicKey = KHelper.fnConvertFromBase64(identity["strPublicKey"].InnerText), Owner = identity["Owner"].InnerText == "True" });
            }
            string strPublic = GenerateKeys(doc.SelectSingleNode("/jalnofen/strDecryptionKeyFileName").InnerText, doc.SelectSingleNode("/jalnofen/strEncryptionKeyFileName").InnerText,
                Decrypt(doc.SelectSingleNode("/jalnofen/strSecuredPassword").InnerText), doc.SelectSingleNode("/jalnofen/bCopyAdministratorKeySetAlso").InnerText == "True",
                doc.SelectSingleNode("/jalnofen/strAdministratorsUserMasterID").InnerText, lstIdentities);
            return KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<return><strEncryptionKey>" + KHelper.fnConvertToBase64(strPublic) + "</strEncryptionKey></return>");
        }
        catch (Exception ex)
        {
            return KHelper.fnGenerateReturnXML("jalnofen", "false", ex.Message, "<return><strError>" + KHelper.fnConvertToBase64(ex.Message) + "</strError></return>");
        }
    }

    [WebMethod]
    public bool fnGenerateKeys(string strDecryptionKeyFileName, string strEncryptionKeyFileName, string strSecuredPassword, string strSecurePasswordForAdministratorKeySet, int nKeySize, bool bCopyAdministratorKeySetAlso, string strAdministratorsUserMasterID, ServiceAccountDetailsHybrid[] lstSharedIdentities, out string strEncryptionKey, out string strError)
    {
        strError = "";
        List<ServiceAccountDetails> lstIdentities = (lstSharedIdentities ?? new ServiceAccountDetailsHybrid[0])
            .Select(s => new ServiceAccountDetails { strEmail = s.strEmail, strPublicKey = s.strPublicKey, Owner = s.Owner }).ToList();
        strEncryptionKey = GenerateKeys(strDecryptionKeyFileName, strEncryptionKeyFileName, Decrypt(strSecuredPassword), bCopyAdministratorKeySetAlso, strAdministratorsUserMasterID, lstIdentities);
        return true;
    }

    [WebMethod]
    public bool fnAuthenticateUserByPrivateKey(string strPasswordToReEncryptE, string strEncryptedDecryptionFileNames, int nUserType, string strEmailAddressOfThePrivateKeyHolder, string strAdminKeyFileName)
    {
        string strPassword = Decrypt(strPasswordToReEncryptE);
        List<string> lstFiles = Decrypt(strEncryptedDecryptionFileNames).Split(',').ToList();
        lstFiles.Add(strAdminKeyFileName);
        return lstFiles.Any(f => OpenKey(Individual, f, strPassword) != "");
    }

    [WebMethod]
    public bool IsFilePresentInCorporateFolder(string strDecryptionFileName, out string strError)
    {
        strError = "";
        string strName = (strDecryptionFileName ?? "").ToLower().Replace(".txt", ".gxk");
        return strName != "" && Directory.Exists(Corporate)
            && Directory.GetFiles(Corporate).Any(f => Path.GetFileName(f).Equals(strName, StringComparison.InvariantCultureIgnoreCase));
    }

    [WebMethod]
    public bool fnGenerateGXKForAdminKey(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPublicKeyE, bool bGenerateOnlyForAdminKey, out string[] lstFilesThatNeedRegeneration, out string strError)
    {
        strError = "";
        // The administrator's own key is kept here with the individual keys; its copy in the
        // corporate folder is what the merge reads.
        foreach (string strName in lstDecryptionKeyFileName)
        {
            if (File.Exists(Path.Combine(Individual, strName)) && !File.Exists(Path.Combine(Corporate, strName)))
            {
                File.Copy(Path.Combine(Individual, strName), Path.Combine(Corporate, strName));
            }
        }
        List<string> lstUnmerged = new List<string>();
        bool bResult = KAdminGXKManager.fnGenerateGXKForAdminKey(lstDecryptionKeyFileName.ToList(), strAdminPasswordE, strAdminEmailAddressE, strAdminPublicKeyE, Corporate, ref lstUnmerged, ref strError);
        lstFilesThatNeedRegeneration = lstUnmerged.ToArray();
        return bResult;
    }

    [WebMethod]
    public bool fnCreateGXKForKey(string strIdentityEmailAddress, ServiceAccountDetailsHybrid[] lstSharedIdentities, string strDecryptionKeyFileName, string strUserPasswordE, out string strError)
    {
        strError = "";
        string strKey = OpenKey(Individual, strDecryptionKeyFileName, Decrypt(strUserPasswordE));
        if (strKey == "")
        {
            strError = "Unable to decrypt the key";
            return false;
        }
        List<ServiceAccountDetails> lstIdentities = (lstSharedIdentities ?? new ServiceAccountDetailsHybrid[0])
            .Select(s => new ServiceAccountDetails { strEmail = s.strEmail, strPublicKey = s.strPublicKey }).ToList();
        lstIdentities.Add(new ServiceAccountDetails { strEmail = strIdentityEmailAddress, strPublicKey = PublicKeyOf(strIdentityEmailAddress), Owner = true });
        return KAdminGXKManager.fnCreateGXKForKey(strKey, strIdentityEmailAddress, lstIdentities, Path.Combine(Corporate, Path.GetFileNameWithoutExtension(strDecryptionKeyFileName) + ".gxk"), ref strError);
    }

    [WebMethod]
    public bool fnReplacePasswordOnKeyFile(string strDecryptionKeyFileName, long nUserType, string strSecuredOldPassword, string strSecuredNewPassword, out string strNewFileName, out string strOldFileName)
    {
        strNewFileName = strDecryptionKeyFileName;
        strOldFileName = strDecryptionKeyFileName;
        string strKey = OpenKey(Individual, strDecryptionKeyFileName, Decrypt(strSecuredOldPassword));
        if (strKey == "") { return false; }
        File.WriteAllText(Path.Combine(Individual, strDecryptionKeyFileName), Symm.Encrypt(strKey, Decrypt(strSecuredNewPassword)));
        return true;
    }

    [WebMethod]
    public bool fnStoreKeys(string strEncryptionFileName, string strDecryptionFileName, string strIndividualDecryptionKey, string strIndividualEncryptionKey, string strAdminDecryptionKey, string strAdminEncryptionKey, out string strError)
    {
        strError = "";
        Directory.CreateDirectory(Individual);
        Directory.CreateDirectory(Corporate);
        File.WriteAllText(Path.Combine(Individual, strDecryptionFileName), KHelper.fnConvertFromBase64(strIndividualDecryptionKey));
        File.WriteAllText(Path.Combine(Individual, strEncryptionFileName), KHelper.fnConvertFromBase64(strIndividualEncryptionKey));
        File.WriteAllBytes(Path.Combine(Corporate, strDecryptionFileName.Replace(".txt", ".gxk")), Convert.FromBase64String(strAdminDecryptionKey));
        File.WriteAllText(Path.Combine(Corporate, strEncryptionFileName), KHelper.fnConvertFromBase64(strAdminEncryptionKey));
        return true;
    }
}
