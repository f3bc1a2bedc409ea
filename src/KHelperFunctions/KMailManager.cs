/*
 * Each sendMail_ method builds a subject and an HTML body, or takes a prepared body. Any link
 * points at the manager_url appSetting and can be rebranded for a reseller. The result goes to
 * fnSend, which makes one message for one recipient and sends it.
 */
using System;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;

namespace KHelperFunctions
{
    /// <summary>
    /// Builds the service's mails and sends them with SmtpClient as the host's
    /// system.net/mailSettings configure it. Each call returns false when sending failed. The
    /// hybrid URL the callers pass is not used: all mail goes out through that SMTP setting.
    /// </summary>
    public static class KMailManager
    {
        /// <summary>
        /// Invitation to accept a domain identity; the reseller logo, the reminder line and the
        /// custom preamble each appear only when given.
        /// </summary>
        public static bool sendMail_WelcomeEmailToDomainEmailIdentity(string strToEmail, string strTemporaryReference, string strInviterEmail, string strInviterName, string strCustomPreamble, string strResellerLogoURL, string strResellerURLReplacementText, bool bReminder, string strOriginalInviteDate, string strHybridURL)
        {
            string strLink = fnBrandLink(fnManagerURL() + "IdentityAcceptance/Accept/" + strTemporaryReference, strResellerURLReplacementText);
            string strBody = "<html><body>"
                + (string.IsNullOrEmpty(strResellerLogoURL) ? "" : "<p><img src=\"" + strResellerLogoURL + "\" alt=\"\"/></p>")
                + (bReminder ? "<p>This is a reminder of the invitation sent on " + strOriginalInviteDate + ".</p>" : "")
                + (string.IsNullOrEmpty(strCustomPreamble) ? "" : "<p>" + strCustomPreamble + "</p>")
                + "<p>" + fnSender(strInviterName, strInviterEmail) + " has set up a secure email identity for " + strToEmail + ".</p>"
                + "<p>To accept it, open <a href=\"" + strLink + "\">" + strLink + "</a></p></body></html>";
            // The inviter becomes the Reply-To, and reminders get a "Reminder: " prefix on the
            // subject.
            return fnSend(strToEmail, strInviterEmail, strInviterName, (bReminder ? "Reminder: " : "") + "Your secure email identity", strBody, true);
        }

        public static bool sendMail_WelcomeEmailToInvitation2(string strToEmail, string strInviterEmail, string strInviterName, string strBody, string strHybridURL)
        {
            // The body is sent as HTML only when it starts with '<' after any leading white space;
            // otherwise it goes as plain text.
            return fnSend(strToEmail, strInviterEmail, strInviterName, "Invitation to secure email", strBody, strBody.TrimStart().StartsWith("<"));
        }

        /// <summary>
        /// strURLSafeQueryString is URL-encoded already and goes into the link as it is.
        /// </summary>
        public static bool sendMail_NewQuatefenAccountWithIdentityCreation(string strName, string strToEmail, string strIdentityEmail, string strURLSafeQueryString, string strHybridURL)
        {
            string strLink = fnManagerURL() + "Account/Activate?q=" + strURLSafeQueryString;
            string strBody = "<html><body><p>" + (string.IsNullOrEmpty(strName) ? "Hello" : "Hello " + strName) + ",</p>"
                + "<p>A secure email account has been created for you with the identity " + strIdentityEmail + ".</p>"
                + "<p>To activate it and choose your password, open <a href=\"" + strLink + "\">" + strLink + "</a></p></body></html>";
            // No Reply-To is set, so replies go to the configured sender address.
            return fnSend(strToEmail, "", "", "Activate your secure email account", strBody, true);
        }

        public static bool sendMail_InformCorporateAdminAboutADConnectorProblems(string strAdminEmail, string strAffectedEmail, string strResellerLogoURL, string strResellerURLReplacementText, string strMainHtml, string strHybridURL)
        {
            // The link is the bare manager site, branded the same way as invitations.
            string strLink = fnBrandLink(fnManagerURL(), strResellerURLReplacementText);
            // strMainHtml is inserted as it stands, so it has to be HTML already.
            string strBody = "<html><body>"
                + (string.IsNullOrEmpty(strResellerLogoURL) ? "" : "<p><img src=\"" + strResellerLogoURL + "\" alt=\"\"/></p>")
                + strMainHtml + "<p>Manage your account at <a href=\"" + strLink + "\">" + strLink + "</a></p></body></html>";
            // The subject names the affected email.
            return fnSend(strAdminEmail, "", "", "Directory connector: action needed for " + strAffectedEmail, strBody, true);
        }

        public static bool sendMail_IdentityUpgradedToPremium(string strToEmail, string strIdentityEmail, bool bReminder)
        {
            string strBody = "<html><body><p>Thank you for your purchase. The identity " + strIdentityEmail + " is now Premium for one year.</p></body></html>";
            return fnSend(strToEmail, "", "", "Your identity has been upgraded to Premium", strBody, true);
        }

        private static string fnManagerURL()
        {
            string strURL = ConfigReader.ConfigReader.fnReadWebConfigData("manager_url") ?? "";
            return strURL.EndsWith("/") ? strURL : strURL + "/";
        }

        /// <summary>
        /// A reseller's text takes the place of "manager" in the link's host.
        /// </summary>
        private static string fnBrandLink(string strLink, string strReplacement)
        {
            if (string.IsNullOrEmpty(strReplacement)) { return strLink; }
            UriBuilder uri = new UriBuilder(strLink);
            uri.Host = uri.Host.Replace("manager", strReplacement);
            return uri.Uri.ToString();
        }

        private static string fnSender(string strName, string strEmail)
        {
            // With both values, the name is followed by the email in parentheses; with only an
            // email, the email alone; with neither, "Your administrator".
            if (!string.IsNullOrEmpty(strName)) { return strName + (string.IsNullOrEmpty(strEmail) ? "" : " (" + strEmail + ")"); }
            return string.IsNullOrEmpty(strEmail) ? "Your administrator" : strEmail;
        }

        /// <summary>
        /// Sends from the configured address; the inviter, when given, is the Reply-To. The
        /// delivery method and pickup folder are taken from the section here, since Mono's
        /// SmtpClient reads only the network settings from it.
        /// </summary>
        private static bool fnSend(string strTo, string strReplyToEmail, string strReplyToName, string strSubject, string strBody, bool bHtml)
        {
            try
            {
                SmtpSection smtp = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                using (MailMessage message = new MailMessage())
                using (SmtpClient client = new SmtpClient())
                {
                    // Only the pickup-directory method is copied across; for any other configured
                    // method the client keeps its network default.
                    if (smtp != null && smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        client.PickupDirectoryLocation = smtp.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    }
                    // The configured from address is used when present; otherwise a fixed no-reply
                    // address is used.
                    message.From = new MailAddress(smtp != null && !string.IsNullOrEmpty(smtp.From) ? smtp.From : "noreply@quatefen.com");
                    message.To.Add(strTo);
                    if (!string.IsNullOrEmpty(strReplyToEmail))
                    {
                        // A null reply-to name becomes an empty display name.
                        message.ReplyToList.Add(new MailAddress(strReplyToEmail, strReplyToName ?? ""));
                    }
                    message.Subject = strSubject;
                    message.Body = strBody;
                    message.IsBodyHtml = bHtml;
                    // Send is synchronous, so a delivery failure surfaces as an exception caught
                    // below.
                    client.Send(message);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Bad addresses, configuration errors and delivery errors all end here; each is
                // logged with the recipient and turned into false.
                KHelper.fnCaptureExceptionToLogs("KMailManager", "Application", "fnSend", ex, strTo);
                return false;
            }
        }
    }
}
