using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace KHelperFunctions
{
    public static class KHelper
    {
        /// <summary>
        /// The user_master.user_type values.
        /// </summary>
        public enum KUserType
        {
            kADMINISTRATOR = 1,
            kRESELLER = 2,
            kCORPORATE_USER_TYPE = 3,
            kINDIVIDUAL_USER_TYPE = 4,
            kDISTRIBUTOR = 5
        }

        private static readonly object logLock = new object();

        /// <summary>
        /// Builds the reply envelope root/result/message/data. The message is escaped as text; the
        /// data goes in as it is, since it is often an XML fragment that callers read back.
        /// </summary>
        public static string fnGenerateReturnXML(string strRoot, string strResult, string strMessage, string strData)
        {
            return "<" + strRoot + "><result>" + strResult + "</result><message>" + SecurityElement.Escape(strMessage ?? "")
                + "</message><data>" + strData + "</data></" + strRoot + ">";
        }

        /// <summary>
        /// Logs an error. The exception may be null, with the text in strAdditionalInfo. Never throws.
        /// </summary>
        public static void fnCaptureExceptionToLogs(string strSource, string strLogName, string strMethod, Exception ex, string strAdditionalInfo = "")
        {
            fnWriteLogLine("ERROR", strSource + "/" + strLogName + " " + strMethod + ": " + strAdditionalInfo + (ex == null ? "" : " " + ex));
        }

        /// <summary>
        /// Logs an informational line. Never throws.
        /// </summary>
        public static void fnCaptureInfoToLogs(string strMessage, bool bVerbose = false)
        {
            fnWriteLogLine("INFO", strMessage);
        }

        /// <summary>
        /// Appends one line to lordavel.log in the folder named by the appSetting logfolder, or in
        /// the temporary folder when it is not set.
        /// </summary>
        internal static void fnWriteLogLine(string strLevel, string strMessage)
        {
            try
            {
                string strFolder = ConfigurationManager.AppSettings["logfolder"];
                if (string.IsNullOrEmpty(strFolder)) { strFolder = Path.GetTempPath(); }
                lock (logLock)
                {
                    File.AppendAllText(Path.Combine(strFolder, "lordavel.log"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " " + strLevel + " " + strMessage + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static string fnConvertToBase64(string strText)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(strText ?? ""));
        }

        public static string fnConvertToBase64(byte[] data)
        {
            return Convert.ToBase64String(data ?? new byte[0]);
        }

        public static string fnConvertFromBase64(string strBase64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(strBase64 ?? ""));
        }

        /// <summary>
        /// A random string of letters and digits from a cryptographic generator, so it is safe in
        /// URLs. bLowerCase leaves out the upper-case letters.
        /// </summary>
        public static string fnRandomString(int nLength, bool bLowerCase)
        {
            string strChars = bLowerCase ? "abcdefghijklmnopqrstuvwxyz0123456789" : "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            byte[] data = new byte[nLength];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                StringBuilder sb = new StringBuilder(nLength);
                while (sb.Length < nLength)
                {
                    rng.GetBytes(data);
                    foreach (byte b in data)
                    {
                        // Bytes past the last whole run of the alphabet are skipped so no character is favoured.
                        if (b < 256 - (256 % strChars.Length) && sb.Length < nLength) { sb.Append(strChars[b % strChars.Length]); }
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Parses a date that a reader value gave as text: in the current culture, else invariant.
        /// </summary>
        public static DateTime fnConvertToDateTimeAsDateTime(string strDate)
        {
            DateTime dt;
            if (DateTime.TryParse(strDate, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt)) { return dt; }
            return DateTime.Parse(strDate, CultureInfo.InvariantCulture);
        }
    }
}
