namespace LordaVel.Hybrid {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="HybridToolsSoap", Namespace="https://hybrid.quatefen.com/")]
    public class HybridTools : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback fnExecuteCommandOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnCheckStatusOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnCheckKeysFoldersOperationCompleted;
        
        private System.Threading.SendOrPostCallback IsFilePresentInCorporateFolderOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnGenerateKeysOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnReplacePasswordOnKeyFileOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnStoreKeysOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnRevokeKeysOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnResetKeysForDomainIdentitiesOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnAuthenticateUserByPrivateKeyOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnGenerateGXKForAdminKeyOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnUpdateServiceAccountStatusOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnCreateGXKForKeyOperationCompleted;
        
        private System.Threading.SendOrPostCallback fnSendEmailOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public HybridTools() {
            this.Url = global::LordaVel.Properties.Settings.Default.LordaVel_Hybrid_HybridTools;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event fnExecuteCommandCompletedEventHandler fnExecuteCommandCompleted;
        
        /// <remarks/>
        public event fnCheckStatusCompletedEventHandler fnCheckStatusCompleted;
        
        /// <remarks/>
        public event fnCheckKeysFoldersCompletedEventHandler fnCheckKeysFoldersCompleted;
        
        /// <remarks/>
        public event IsFilePresentInCorporateFolderCompletedEventHandler IsFilePresentInCorporateFolderCompleted;
        
        /// <remarks/>
        public event fnGenerateKeysCompletedEventHandler fnGenerateKeysCompleted;
        
        /// <remarks/>
        public event fnReplacePasswordOnKeyFileCompletedEventHandler fnReplacePasswordOnKeyFileCompleted;
        
        /// <remarks/>
        public event fnStoreKeysCompletedEventHandler fnStoreKeysCompleted;
        
        /// <remarks/>
        public event fnRevokeKeysCompletedEventHandler fnRevokeKeysCompleted;
        
        /// <remarks/>
        public event fnResetKeysForDomainIdentitiesCompletedEventHandler fnResetKeysForDomainIdentitiesCompleted;
        
        /// <remarks/>
        public event fnAuthenticateUserByPrivateKeyCompletedEventHandler fnAuthenticateUserByPrivateKeyCompleted;
        
        /// <remarks/>
        public event fnGenerateGXKForAdminKeyCompletedEventHandler fnGenerateGXKForAdminKeyCompleted;
        
        /// <remarks/>
        public event fnUpdateServiceAccountStatusCompletedEventHandler fnUpdateServiceAccountStatusCompleted;
        
        /// <remarks/>
        public event fnCreateGXKForKeyCompletedEventHandler fnCreateGXKForKeyCompleted;
        
        /// <remarks/>
        public event fnSendEmailCompletedEventHandler fnSendEmailCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnExecuteCommand", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters) {
            object[] results = this.Invoke("fnExecuteCommand", new object[] {
                        strObjectName,
                        strCommand,
                        strXMLParameters});
            return ((string)(results[0]));
        }
        
        /// <remarks/>
        public void fnExecuteCommandAsync(string strObjectName, string strCommand, string strXMLParameters) {
            this.fnExecuteCommandAsync(strObjectName, strCommand, strXMLParameters, null);
        }
        
        /// <remarks/>
        public void fnExecuteCommandAsync(string strObjectName, string strCommand, string strXMLParameters, object userState) {
            if ((this.fnExecuteCommandOperationCompleted == null)) {
                this.fnExecuteCommandOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnExecuteCommandOperationCompleted);
            }
            this.InvokeAsync("fnExecuteCommand", new object[] {
                        strObjectName,
                        strCommand,
                        strXMLParameters}, this.fnExecuteCommandOperationCompleted, userState);
        }
        
        private void OnfnExecuteCommandOperationCompleted(object arg) {
            if ((this.fnExecuteCommandCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnExecuteCommandCompleted(this, new fnExecuteCommandCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnCheckStatus", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnCheckStatus() {
            object[] results = this.Invoke("fnCheckStatus", new object[0]);
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnCheckStatusAsync() {
            this.fnCheckStatusAsync(null);
        }
        
        /// <remarks/>
        public void fnCheckStatusAsync(object userState) {
            if ((this.fnCheckStatusOperationCompleted == null)) {
                this.fnCheckStatusOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnCheckStatusOperationCompleted);
            }
            this.InvokeAsync("fnCheckStatus", new object[0], this.fnCheckStatusOperationCompleted, userState);
        }
        
        private void OnfnCheckStatusOperationCompleted(object arg) {
            if ((this.fnCheckStatusCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnCheckStatusCompleted(this, new fnCheckStatusCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnCheckKeysFolders", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnCheckKeysFolders(out string strError) {
            object[] results = this.Invoke("fnCheckKeysFolders", new object[0]);
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnCheckKeysFoldersAsync() {
            this.fnCheckKeysFoldersAsync(null);
        }
        
        /// <remarks/>
        public void fnCheckKeysFoldersAsync(object userState) {
            if ((this.fnCheckKeysFoldersOperationCompleted == null)) {
                this.fnCheckKeysFoldersOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnCheckKeysFoldersOperationCompleted);
            }
            this.InvokeAsync("fnCheckKeysFolders", new object[0], this.fnCheckKeysFoldersOperationCompleted, userState);
        }
        
        private void OnfnCheckKeysFoldersOperationCompleted(object arg) {
            if ((this.fnCheckKeysFoldersCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnCheckKeysFoldersCompleted(this, new fnCheckKeysFoldersCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/IsFilePresentInCorporateFolder", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool IsFilePresentInCorporateFolder(string strDecryptionFileName, out string strError) {
            object[] results = this.Invoke("IsFilePresentInCorporateFolder", new object[] {
                        strDecryptionFileName});
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void IsFilePresentInCorporateFolderAsync(string strDecryptionFileName) {
            this.IsFilePresentInCorporateFolderAsync(strDecryptionFileName, null);
        }
        
        /// <remarks/>
        public void IsFilePresentInCorporateFolderAsync(string strDecryptionFileName, object userState) {
            if ((this.IsFilePresentInCorporateFolderOperationCompleted == null)) {
                this.IsFilePresentInCorporateFolderOperationCompleted = new System.Threading.SendOrPostCallback(this.OnIsFilePresentInCorporateFolderOperationCompleted);
            }
            this.InvokeAsync("IsFilePresentInCorporateFolder", new object[] {
                        strDecryptionFileName}, this.IsFilePresentInCorporateFolderOperationCompleted, userState);
        }
        
        private void OnIsFilePresentInCorporateFolderOperationCompleted(object arg) {
            if ((this.IsFilePresentInCorporateFolderCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.IsFilePresentInCorporateFolderCompleted(this, new IsFilePresentInCorporateFolderCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnGenerateKeys", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnGenerateKeys(string strDecryptionKeyFileName, string strEncryptionKeyFileName, string strSecuredPassword, string strSecurePasswordForAdministratorKeySet, int nKeySize, bool bCopyAdministratorKeySetAlso, string strAdministratorsUserMasterID, ServiceAccountDetailsHybrid[] lstSharedIdentities, out string strEncryptionKey, out string strError) {
            object[] results = this.Invoke("fnGenerateKeys", new object[] {
                        strDecryptionKeyFileName,
                        strEncryptionKeyFileName,
                        strSecuredPassword,
                        strSecurePasswordForAdministratorKeySet,
                        nKeySize,
                        bCopyAdministratorKeySetAlso,
                        strAdministratorsUserMasterID,
                        lstSharedIdentities});
            strEncryptionKey = ((string)(results[1]));
            strError = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnGenerateKeysAsync(string strDecryptionKeyFileName, string strEncryptionKeyFileName, string strSecuredPassword, string strSecurePasswordForAdministratorKeySet, int nKeySize, bool bCopyAdministratorKeySetAlso, string strAdministratorsUserMasterID, ServiceAccountDetailsHybrid[] lstSharedIdentities) {
            this.fnGenerateKeysAsync(strDecryptionKeyFileName, strEncryptionKeyFileName, strSecuredPassword, strSecurePasswordForAdministratorKeySet, nKeySize, bCopyAdministratorKeySetAlso, strAdministratorsUserMasterID, lstSharedIdentities, null);
        }
        
        /// <remarks/>
        public void fnGenerateKeysAsync(string strDecryptionKeyFileName, string strEncryptionKeyFileName, string strSecuredPassword, string strSecurePasswordForAdministratorKeySet, int nKeySize, bool bCopyAdministratorKeySetAlso, string strAdministratorsUserMasterID, ServiceAccountDetailsHybrid[] lstSharedIdentities, object userState) {
            if ((this.fnGenerateKeysOperationCompleted == null)) {
                this.fnGenerateKeysOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnGenerateKeysOperationCompleted);
            }
            this.InvokeAsync("fnGenerateKeys", new object[] {
                        strDecryptionKeyFileName,
                        strEncryptionKeyFileName,
                        strSecuredPassword,
                        strSecurePasswordForAdministratorKeySet,
                        nKeySize,
                        bCopyAdministratorKeySetAlso,
                        strAdministratorsUserMasterID,
                        lstSharedIdentities}, this.fnGenerateKeysOperationCompleted, userState);
        }
        
        private void OnfnGenerateKeysOperationCompleted(object arg) {
            if ((this.fnGenerateKeysCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnGenerateKeysCompleted(this, new fnGenerateKeysCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnReplacePasswordOnKeyFile", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnReplacePasswordOnKeyFile(string strDecryptionKeyFileName, long nUserType, string strSecuredOldPassword, string strSecuredNewPassword, out string strNewFileName, out string strOldFileName) {
            object[] results = this.Invoke("fnReplacePasswordOnKeyFile", new object[] {
                        strDecryptionKeyFileName,
                        nUserType,
                        strSecuredOldPassword,
                        strSecuredNewPassword});
            strNewFileName = ((string)(results[1]));
            strOldFileName = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnReplacePasswordOnKeyFileAsync(string strDecryptionKeyFileName, long nUserType, string strSecuredOldPassword, string strSecuredNewPassword) {
            this.fnReplacePasswordOnKeyFileAsync(strDecryptionKeyFileName, nUserType, strSecuredOldPassword, strSecuredNewPassword, null);
        }
        
        /// <remarks/>
        public void fnReplacePasswordOnKeyFileAsync(string strDecryptionKeyFileName, long nUserType, string strSecuredOldPassword, string strSecuredNewPassword, object userState) {
            if ((this.fnReplacePasswordOnKeyFileOperationCompleted == null)) {
                this.fnReplacePasswordOnKeyFileOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnReplacePasswordOnKeyFileOperationCompleted);
            }
            this.InvokeAsync("fnReplacePasswordOnKeyFile", new object[] {
                        strDecryptionKeyFileName,
                        nUserType,
                        strSecuredOldPassword,
                        strSecuredNewPassword}, this.fnReplacePasswordOnKeyFileOperationCompleted, userState);
        }
        
        private void OnfnReplacePasswordOnKeyFileOperationCompleted(object arg) {
            if ((this.fnReplacePasswordOnKeyFileCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnReplacePasswordOnKeyFileCompleted(this, new fnReplacePasswordOnKeyFileCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnStoreKeys", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnStoreKeys(string strEncryptionFileName, string strDecryptionFileName, string strIndividualDecryptionKey, string strIndividualEncryptionKey, string strAdminDecryptionKey, string strAdminEncryptionKey, out string strError) {
            object[] results = this.Invoke("fnStoreKeys", new object[] {
                        strEncryptionFileName,
                        strDecryptionFileName,
                        strIndividualDecryptionKey,
                        strIndividualEncryptionKey,
                        strAdminDecryptionKey,
                        strAdminEncryptionKey});
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnStoreKeysAsync(string strEncryptionFileName, string strDecryptionFileName, string strIndividualDecryptionKey, string strIndividualEncryptionKey, string strAdminDecryptionKey, string strAdminEncryptionKey) {
            this.fnStoreKeysAsync(strEncryptionFileName, strDecryptionFileName, strIndividualDecryptionKey, strIndividualEncryptionKey, strAdminDecryptionKey, strAdminEncryptionKey, null);
        }
        
        /// <remarks/>
        public void fnStoreKeysAsync(string strEncryptionFileName, string strDecryptionFileName, string strIndividualDecryptionKey, string strIndividualEncryptionKey, string strAdminDecryptionKey, string strAdminEncryptionKey, object userState) {
            if ((this.fnStoreKeysOperationCompleted == null)) {
                this.fnStoreKeysOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnStoreKeysOperationCompleted);
            }
            this.InvokeAsync("fnStoreKeys", new object[] {
                        strEncryptionFileName,
                        strDecryptionFileName,
                        strIndividualDecryptionKey,
                        strIndividualEncryptionKey,
                        strAdminDecryptionKey,
                        strAdminEncryptionKey}, this.fnStoreKeysOperationCompleted, userState);
        }
        
        private void OnfnStoreKeysOperationCompleted(object arg) {
            if ((this.fnStoreKeysCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnStoreKeysCompleted(this, new fnStoreKeysCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnRevokeKeys", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnRevokeKeys(string strCurrentEncryptFileName, string strCurrentDecryptFileName, string strNewEncryptFileName, string strNewDecryptFileName, int nKeyType, out string strError) {
            object[] results = this.Invoke("fnRevokeKeys", new object[] {
                        strCurrentEncryptFileName,
                        strCurrentDecryptFileName,
                        strNewEncryptFileName,
                        strNewDecryptFileName,
                        nKeyType});
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnRevokeKeysAsync(string strCurrentEncryptFileName, string strCurrentDecryptFileName, string strNewEncryptFileName, string strNewDecryptFileName, int nKeyType) {
            this.fnRevokeKeysAsync(strCurrentEncryptFileName, strCurrentDecryptFileName, strNewEncryptFileName, strNewDecryptFileName, nKeyType, null);
        }
        
        /// <remarks/>
        public void fnRevokeKeysAsync(string strCurrentEncryptFileName, string strCurrentDecryptFileName, string strNewEncryptFileName, string strNewDecryptFileName, int nKeyType, object userState) {
            if ((this.fnRevokeKeysOperationCompleted == null)) {
                this.fnRevokeKeysOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnRevokeKeysOperationCompleted);
            }
            this.InvokeAsync("fnRevokeKeys", new object[] {
                        strCurrentEncryptFileName,
                        strCurrentDecryptFileName,
                        strNewEncryptFileName,
                        strNewDecryptFileName,
                        nKeyType}, this.fnRevokeKeysOperationCompleted, userState);
        }
        
        private void OnfnRevokeKeysOperationCompleted(object arg) {
            if ((this.fnRevokeKeysCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnRevokeKeysCompleted(this, new fnRevokeKeysCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnResetKeysForDomainIdentities", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnResetKeysForDomainIdentities(long nUserID, string strSecuredAdminPassword, string strSecuredAdminPrivateKeyFileName, string[] lstDecryptionFileNames, string strTemporaryPassword, string strEmailAddressOfPrivateKeyHolder, ref string strError) {
            object[] results = this.Invoke("fnResetKeysForDomainIdentities", new object[] {
                        nUserID,
                        strSecuredAdminPassword,
                        strSecuredAdminPrivateKeyFileName,
                        lstDecryptionFileNames,
                        strTemporaryPassword,
                        strEmailAddressOfPrivateKeyHolder,
                        strError});
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnResetKeysForDomainIdentitiesAsync(long nUserID, string strSecuredAdminPassword, string strSecuredAdminPrivateKeyFileName, string[] lstDecryptionFileNames, string strTemporaryPassword, string strEmailAddressOfPrivateKeyHolder, string strError) {
            this.fnResetKeysForDomainIdentitiesAsync(nUserID, strSecuredAdminPassword, strSecuredAdminPrivateKeyFileName, lstDecryptionFileNames, strTemporaryPassword, strEmailAddressOfPrivateKeyHolder, strError, null);
        }
        
        /// <remarks/>
        public void fnResetKeysForDomainIdentitiesAsync(long nUserID, string strSecuredAdminPassword, string strSecuredAdminPrivateKeyFileName, string[] lstDecryptionFileNames, string strTemporaryPassword, string strEmailAddressOfPrivateKeyHolder, string strError, object userState) {
            if ((this.fnResetKeysForDomainIdentitiesOperationCompleted == null)) {
                this.fnResetKeysForDomainIdentitiesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnResetKeysForDomainIdentitiesOperationCompleted);
            }
            this.InvokeAsync("fnResetKeysForDomainIdentities", new object[] {
                        nUserID,
                        strSecuredAdminPassword,
                        strSecuredAdminPrivateKeyFileName,
                        lstDecryptionFileNames,
                        strTemporaryPassword,
                        strEmailAddressOfPrivateKeyHolder,
                        strError}, this.fnResetKeysForDomainIdentitiesOperationCompleted, userState);
        }
        
        private void OnfnResetKeysForDomainIdentitiesOperationCompleted(object arg) {
            if ((this.fnResetKeysForDomainIdentitiesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnResetKeysForDomainIdentitiesCompleted(this, new fnResetKeysForDomainIdentitiesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnAuthenticateUserByPrivateKey", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnAuthenticateUserByPrivateKey(string strPasswordToReEncryptE, string strEncryptedDecryptionFileNames, int nUserType, string strEmailAddressOfThePrivateKeyHolder, string strAdminKeyFileName) {
            object[] results = this.Invoke("fnAuthenticateUserByPrivateKey", new object[] {
                        strPasswordToReEncryptE,
                        strEncryptedDecryptionFileNames,
                        nUserType,
                        strEmailAddressOfThePrivateKeyHolder,
                        strAdminKeyFileName});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnAuthenticateUserByPrivateKeyAsync(string strPasswordToReEncryptE, string strEncryptedDecryptionFileNames, int nUserType, string strEmailAddressOfThePrivateKeyHolder, string strAdminKeyFileName) {
            this.fnAuthenticateUserByPrivateKeyAsync(strPasswordToReEncryptE, strEncryptedDecryptionFileNames, nUserType, strEmailAddressOfThePrivateKeyHolder, strAdminKeyFileName, null);
        }
        
        /// <remarks/>
        public void fnAuthenticateUserByPrivateKeyAsync(string strPasswordToReEncryptE, string strEncryptedDecryptionFileNames, int nUserType, string strEmailAddressOfThePrivateKeyHolder, string strAdminKeyFileName, object userState) {
            if ((this.fnAuthenticateUserByPrivateKeyOperationCompleted == null)) {
                this.fnAuthenticateUserByPrivateKeyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnAuthenticateUserByPrivateKeyOperationCompleted);
            }
            this.InvokeAsync("fnAuthenticateUserByPrivateKey", new object[] {
                        strPasswordToReEncryptE,
                        strEncryptedDecryptionFileNames,
                        nUserType,
                        strEmailAddressOfThePrivateKeyHolder,
                        strAdminKeyFileName}, this.fnAuthenticateUserByPrivateKeyOperationCompleted, userState);
        }
        
        private void OnfnAuthenticateUserByPrivateKeyOperationCompleted(object arg) {
            if ((this.fnAuthenticateUserByPrivateKeyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnAuthenticateUserByPrivateKeyCompleted(this, new fnAuthenticateUserByPrivateKeyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnGenerateGXKForAdminKey", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnGenerateGXKForAdminKey(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPublicKeyE, bool bGenerateOnlyForAdminKey, out string[] lstFilesThatNeedRegeneration, out string strError) {
            object[] results = this.Invoke("fnGenerateGXKForAdminKey", new object[] {
                        lstDecryptionKeyFileName,
                        strAdminPasswordE,
                        strAdminEmailAddressE,
                        strAdminPublicKeyE,
                        bGenerateOnlyForAdminKey});
            lstFilesThatNeedRegeneration = ((string[])(results[1]));
            strError = ((string)(results[2]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnGenerateGXKForAdminKeyAsync(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPublicKeyE, bool bGenerateOnlyForAdminKey) {
            this.fnGenerateGXKForAdminKeyAsync(lstDecryptionKeyFileName, strAdminPasswordE, strAdminEmailAddressE, strAdminPublicKeyE, bGenerateOnlyForAdminKey, null);
        }
        
        /// <remarks/>
        public void fnGenerateGXKForAdminKeyAsync(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPublicKeyE, bool bGenerateOnlyForAdminKey, object userState) {
            if ((this.fnGenerateGXKForAdminKeyOperationCompleted == null)) {
                this.fnGenerateGXKForAdminKeyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnGenerateGXKForAdminKeyOperationCompleted);
            }
            this.InvokeAsync("fnGenerateGXKForAdminKey", new object[] {
                        lstDecryptionKeyFileName,
                        strAdminPasswordE,
                        strAdminEmailAddressE,
                        strAdminPublicKeyE,
                        bGenerateOnlyForAdminKey}, this.fnGenerateGXKForAdminKeyOperationCompleted, userState);
        }
        
        private void OnfnGenerateGXKForAdminKeyOperationCompleted(object arg) {
            if ((this.fnGenerateGXKForAdminKeyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnGenerateGXKForAdminKeyCompleted(this, new fnGenerateGXKForAdminKeyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnUpdateServiceAccountStatus", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnUpdateServiceAccountStatus(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPrivateKeyE, string strServiceAccountEmailAddress, string strPublicKeyForServiceAccountHolder, bool bAdd, out string strError) {
            object[] results = this.Invoke("fnUpdateServiceAccountStatus", new object[] {
                        lstDecryptionKeyFileName,
                        strAdminPasswordE,
                        strAdminEmailAddressE,
                        strAdminPrivateKeyE,
                        strServiceAccountEmailAddress,
                        strPublicKeyForServiceAccountHolder,
                        bAdd});
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnUpdateServiceAccountStatusAsync(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPrivateKeyE, string strServiceAccountEmailAddress, string strPublicKeyForServiceAccountHolder, bool bAdd) {
            this.fnUpdateServiceAccountStatusAsync(lstDecryptionKeyFileName, strAdminPasswordE, strAdminEmailAddressE, strAdminPrivateKeyE, strServiceAccountEmailAddress, strPublicKeyForServiceAccountHolder, bAdd, null);
        }
        
        /// <remarks/>
        public void fnUpdateServiceAccountStatusAsync(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPrivateKeyE, string strServiceAccountEmailAddress, string strPublicKeyForServiceAccountHolder, bool bAdd, object userState) {
            if ((this.fnUpdateServiceAccountStatusOperationCompleted == null)) {
                this.fnUpdateServiceAccountStatusOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnUpdateServiceAccountStatusOperationCompleted);
            }
            this.InvokeAsync("fnUpdateServiceAccountStatus", new object[] {
                        lstDecryptionKeyFileName,
                        strAdminPasswordE,
                        strAdminEmailAddressE,
                        strAdminPrivateKeyE,
                        strServiceAccountEmailAddress,
                        strPublicKeyForServiceAccountHolder,
                        bAdd}, this.fnUpdateServiceAccountStatusOperationCompleted, userState);
        }
        
        private void OnfnUpdateServiceAccountStatusOperationCompleted(object arg) {
            if ((this.fnUpdateServiceAccountStatusCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnUpdateServiceAccountStatusCompleted(this, new fnUpdateServiceAccountStatusCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnCreateGXKForKey", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnCreateGXKForKey(string strIdentityEmailAddress, ServiceAccountDetailsHybrid[] lstSharedIdentities, string strDecryptionKeyFileName, string strUserPasswordE, out string strError) {
            object[] results = this.Invoke("fnCreateGXKForKey", new object[] {
                        strIdentityEmailAddress,
                        lstSharedIdentities,
                        strDecryptionKeyFileName,
                        strUserPasswordE});
            strError = ((string)(results[1]));
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnCreateGXKForKeyAsync(string strIdentityEmailAddress, ServiceAccountDetailsHybrid[] lstSharedIdentities, string strDecryptionKeyFileName, string strUserPasswordE) {
            this.fnCreateGXKForKeyAsync(strIdentityEmailAddress, lstSharedIdentities, strDecryptionKeyFileName, strUserPasswordE, null);
        }
        
        /// <remarks/>
        public void fnCreateGXKForKeyAsync(string strIdentityEmailAddress, ServiceAccountDetailsHybrid[] lstSharedIdentities, string strDecryptionKeyFileName, string strUserPasswordE, object userState) {
            if ((this.fnCreateGXKForKeyOperationCompleted == null)) {
                this.fnCreateGXKForKeyOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnCreateGXKForKeyOperationCompleted);
            }
            this.InvokeAsync("fnCreateGXKForKey", new object[] {
                        strIdentityEmailAddress,
                        lstSharedIdentities,
                        strDecryptionKeyFileName,
                        strUserPasswordE}, this.fnCreateGXKForKeyOperationCompleted, userState);
        }
        
        private void OnfnCreateGXKForKeyOperationCompleted(object arg) {
            if ((this.fnCreateGXKForKeyCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnCreateGXKForKeyCompleted(this, new fnCreateGXKForKeyCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("https://hybrid.quatefen.com/fnSendEmail", RequestNamespace="https://hybrid.quatefen.com/", ResponseNamespace="https://hybrid.quatefen.com/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool fnSendEmail(string contents) {
            object[] results = this.Invoke("fnSendEmail", new object[] {
                        contents});
            return ((bool)(results[0]));
        }
        
        /// <remarks/>
        public void fnSendEmailAsync(string contents) {
            this.fnSendEmailAsync(contents, null);
        }
        
        /// <remarks/>
        public void fnSendEmailAsync(string contents, object userState) {
            if ((this.fnSendEmailOperationCompleted == null)) {
                this.fnSendEmailOperationCompleted = new System.Threading.SendOrPostCallback(this.OnfnSendEmailOperationCompleted);
            }
            this.InvokeAsync("fnSendEmail", new object[] {
                        contents}, this.fnSendEmailOperationCompleted, userState);
        }
        
        private void OnfnSendEmailOperationCompleted(object arg) {
            if ((this.fnSendEmailCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.fnSendEmailCompleted(this, new fnSendEmailCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://hybrid.quatefen.com/")]
    public partial class ServiceAccountDetailsHybrid {
        
        private string strEmailField;
        
        private string strPublicKeyField;
        
        private bool ownerField;
        
        /// <remarks/>
        public string strEmail {
            get {
                return this.strEmailField;
            }
            set {
                this.strEmailField = value;
            }
        }
        
        /// <remarks/>
        public string strPublicKey {
            get {
                return this.strPublicKeyField;
            }
            set {
                this.strPublicKeyField = value;
            }
        }
        
        /// <remarks/>
        public bool Owner {
            get {
                return this.ownerField;
            }
            set {
                this.ownerField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnExecuteCommandCompletedEventHandler(object sender, fnExecuteCommandCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnExecuteCommandCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnExecuteCommandCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public string Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnCheckStatusCompletedEventHandler(object sender, fnCheckStatusCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnCheckStatusCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnCheckStatusCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnCheckKeysFoldersCompletedEventHandler(object sender, fnCheckKeysFoldersCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnCheckKeysFoldersCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnCheckKeysFoldersCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void IsFilePresentInCorporateFolderCompletedEventHandler(object sender, IsFilePresentInCorporateFolderCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class IsFilePresentInCorporateFolderCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal IsFilePresentInCorporateFolderCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnGenerateKeysCompletedEventHandler(object sender, fnGenerateKeysCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnGenerateKeysCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnGenerateKeysCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strEncryptionKey {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[2]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnReplacePasswordOnKeyFileCompletedEventHandler(object sender, fnReplacePasswordOnKeyFileCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnReplacePasswordOnKeyFileCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnReplacePasswordOnKeyFileCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strNewFileName {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
        
        /// <remarks/>
        public string strOldFileName {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[2]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnStoreKeysCompletedEventHandler(object sender, fnStoreKeysCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnStoreKeysCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnStoreKeysCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnRevokeKeysCompletedEventHandler(object sender, fnRevokeKeysCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnRevokeKeysCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnRevokeKeysCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnResetKeysForDomainIdentitiesCompletedEventHandler(object sender, fnResetKeysForDomainIdentitiesCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnResetKeysForDomainIdentitiesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnResetKeysForDomainIdentitiesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnAuthenticateUserByPrivateKeyCompletedEventHandler(object sender, fnAuthenticateUserByPrivateKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnAuthenticateUserByPrivateKeyCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnAuthenticateUserByPrivateKeyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnGenerateGXKForAdminKeyCompletedEventHandler(object sender, fnGenerateGXKForAdminKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnGenerateGXKForAdminKeyCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnGenerateGXKForAdminKeyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string[] lstFilesThatNeedRegeneration {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string[])(this.results[1]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[2]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnUpdateServiceAccountStatusCompletedEventHandler(object sender, fnUpdateServiceAccountStatusCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnUpdateServiceAccountStatusCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnUpdateServiceAccountStatusCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnCreateGXKForKeyCompletedEventHandler(object sender, fnCreateGXKForKeyCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnCreateGXKForKeyCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnCreateGXKForKeyCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        /// <remarks/>
        public string strError {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[1]));
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    public delegate void fnSendEmailCompletedEventHandler(object sender, fnSendEmailCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.1586.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class fnSendEmailCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal fnSendEmailCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
    }
}
