/*
 * Handles two-factor login for a login id in three ways: an authenticator key checked against
 * time-based six-digit codes, SMS codes sent to a paired mobile, and the list of paired devices.
 * Each call that uses the file reads it through fnLoad, works on the document in memory and, when
 * it changes it, writes it back with fnSave. An SMS code is issued by fnSendOTP with a purpose,
 * "pair" or "login", and only the validate call of the same purpose accepts it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace KHelperFunctions
{
    /// <summary>
    /// A device paired for two-factor authentication.
    /// </summary>
    public class deviceinfo
    {
        public string deviceId;
        public string deviceName;
        public string twofatype;
    }

    /// <summary>
    /// Two-factor state of a login id, kept in one file, &lt;login id&gt;.2fa, in the folder each
    /// call is given: the authenticator key (SymmIOS-encrypted with IOSEXCHANGE), the paired
    /// devices, and at most one pending one-time code. Codes go out as SMS through the gateway
    /// at the appSetting smsgatewayurl (an HTTP form post of number and text).
    /// </summary>
    public static class TwoFactorFunctions
    {
        /// <summary>
        /// Lifetime of an SMS code, counted from when it is stored.
        /// </summary>
        private const int nOTPMinutes = 5;
        /// <summary>
        /// Base32 alphabet: a character's index is its 5-bit value. It is used both to encode new
        /// keys and to decode stored ones.
        /// </summary>
        private const string strBase32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// A new authenticator key: 160 random bits in Base32.
        /// </summary>
        public static string GenerateKey()
        {
            byte[] key = global::KSecure.KCipher.fnRandom(20);
            StringBuilder sb = new StringBuilder();
            // Walks the key 5 bits at a time: 20 bytes are 160 bits, so nBit runs 0, 5, …, 155 and
            // gives 32 characters.
            for (int nBit = 0; nBit < key.Length * 8; nBit += 5)
            {
                int nValue = 0;
                for (int i = 0; i < 5; i++)
                {
                    int n = nBit + i;
                    // Takes bit n of the key, most significant bit of each byte first. Bits past
                    // the end read as 0, though 160 divides by 5, so none are padded here.
                    nValue = (nValue << 1) | (n < key.Length * 8 ? (key[n / 8] >> (7 - n % 8)) & 1 : 0);
                }
                sb.Append(strBase32[nValue]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stores the already-encrypted key in the key element, replacing any previous key and
        /// keeping devices and pending codes. strFileName receives the file's name without its
        /// folder.
        /// </summary>
        public static bool fnGenerate2FAKey(string strFolder, string strLoginID, string strEncryptedKey, out string strFileName, out string strError)
        {
            strError = "";
            strFileName = "";
            try
            {
                XmlDocument doc = fnLoad(strFolder, strLoginID);
                fnChild(doc, "key").InnerText = strEncryptedKey;
                strFileName = fnSave(doc, strFolder, strLoginID);
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Always three items: "True"/"False" for a paired device, "True"/"False" for an SMS
        /// device, and that device's number with all but its last three digits masked.
        /// </summary>
        public static List<string> fnCheckIfTheLoginIDHas2FAEnabled(string strFolder, string strLoginID)
        {
            XmlDocument doc = fnLoad(strFolder, strLoginID);
            XmlElement sms = doc.SelectSingleNode("/twofactor/device[@type='SMS']") as XmlElement;
            string strMobile = sms == null ? "" : sms.GetAttribute("mobile");
            // Example: "12345678" becomes "*****678"; values of three or fewer characters are
            // returned unmasked.
            string strMasked = strMobile.Length > 3 ? new string('*', strMobile.Length - 3) + strMobile.Substring(strMobile.Length - 3) : strMobile;
            // The first item counts devices of any type, so it can be True while the SMS item is
            // False.
            return new List<string> { (doc.SelectNodes("/twofactor/device").Count > 0).ToString(), (sms != null).ToString(), strMasked };
        }

        /// <summary>
        /// The phone may come plain or SymmIOS-encrypted with IOSEXCHANGE.
        /// </summary>
        public static bool fnCheckIfTheMobileIsAlreadyPaired(string strFolder, string strLoginID, string strPhone)
        {
            string strPlain;
            // If the value does not decrypt, it is taken as the plain number.
            if (!global::KSecure.SymmIOS.Decrypt(strPhone, global::KSecure.Constants.IOSEXCHANGE, out strPlain)) { strPlain = strPhone; }
            // Compares exactly with each device's stored mobile; only the given number is trimmed.
            return fnLoad(strFolder, strLoginID).SelectNodes("/twofactor/device").Cast<XmlElement>().Any(d => d.GetAttribute("mobile") == strPlain.Trim());
        }

        public static bool fnSendOTPfor2FAPairing(string strFolder, string strLoginID, string strPhone, out string strError)
        {
            // A fresh device id of 32 hex digits is generated and stored with the pairing code,
            // then handed back once the code is validated.
            return fnSendOTP(strFolder, strLoginID, "pair", strPhone, Guid.NewGuid().ToString("N"), out strError);
        }

        public static bool fnValidateOTPfor2FAPairing(string strFolder, string strLoginID, string strOTP, out string strError, out string strDeviceID)
        {
            strDeviceID = "";
            // A wrong code, or a code issued for login rather than pairing, gives null, with
            // strError set by fnTakePending.
            XmlElement pending = fnTakePending(strFolder, strLoginID, "pair", strOTP, out strError);
            if (pending == null) { return false; }
            strDeviceID = pending.GetAttribute("deviceid");
            return true;
        }

        /// <summary>
        /// Adds the device, or replaces the one with the same id.
        /// </summary>
        public static bool fnPairDevice(string strFolder, string strLoginID, string strDeviceName, string strMobile, string strDeviceID, string strKey, out string strError, string strTwoFAType)
        {
            strError = "";
            try
            {
                XmlDocument doc = fnLoad(strFolder, strLoginID);
                // Quotes are stripped from the id so it cannot end the XPath string literal early.
                XmlNode old = doc.SelectSingleNode("/twofactor/device[@id='" + strDeviceID.Replace("'", "") + "']");
                if (old != null) { old.ParentNode.RemoveChild(old); }
                XmlElement device = doc.CreateElement("device");
                device.SetAttribute("id", strDeviceID);
                device.SetAttribute("name", strDeviceName);
                device.SetAttribute("mobile", strMobile);
                device.SetAttribute("key", strKey);
                device.SetAttribute("type", strTwoFAType);
                // The new or replacing element goes at the end, so a re-paired device moves to the
                // end of the device list.
                doc.DocumentElement.AppendChild(device);
                fnSave(doc, strFolder, strLoginID);
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        public static bool fnSendOTPforAuthenticationWhileLogin(string strFolder, string strLoginID, out string strError)
        {
            // The code goes to the first SMS device found.
            XmlElement sms = fnLoad(strFolder, strLoginID).SelectSingleNode("/twofactor/device[@type='SMS']") as XmlElement;
            if (sms == null)
            {
                strError = "No mobile is paired for this login";
                return false;
            }
            // Login codes carry an empty device id.
            return fnSendOTP(strFolder, strLoginID, "login", sms.GetAttribute("mobile"), "", out strError);
        }

        /// <summary>
        /// Accepts the pending SMS login code before it expires (and uses it up), or the current
        /// time-based code of the stored key (30-second steps, one step either side).
        /// </summary>
        public static bool fnValidateOTP(string strFolder, string strOTP, string strLoginID, out string strError)
        {
            // A matching SMS login code is accepted first. Otherwise strError keeps the message
            // fnTakePending set, and the lines below overwrite it.
            if (fnTakePending(strFolder, strLoginID, "login", strOTP, out strError) != null) { return true; }
            XmlNode key = fnLoad(strFolder, strLoginID).SelectSingleNode("/twofactor/key");
            string strKey;
            if (key != null && global::KSecure.SymmIOS.Decrypt(key.InnerText, global::KSecure.Constants.IOSEXCHANGE, out strKey))
            {
                // Counts 30-second steps since the Unix epoch: 95 seconds gives step 3, and steps
                // 2, 3 and 4 are tried.
                long nStep = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds / 30;
                for (long n = nStep - 1; n <= nStep + 1; n++)
                {
                    // A missing code compares as "", which never equals a six-digit code.
                    if (fnTimeCode(strKey, n) == (strOTP ?? "").Trim())
                    {
                        strError = "";
                        return true;
                    }
                }
            }
            strError = "The code is not valid";
            return false;
        }

        public static List<deviceinfo> fnGetDevicesRegisteredForTwoFA(string strFolder, string strLoginID, out string strError)
        {
            strError = "";
            // Devices come back in file order; the mobile and key attributes are not copied.
            return fnLoad(strFolder, strLoginID).SelectNodes("/twofactor/device").Cast<XmlElement>()
                .Select(d => new deviceinfo { deviceId = d.GetAttribute("id"), deviceName = d.GetAttribute("name"), twofatype = d.GetAttribute("type") }).ToList();
        }

        public static bool fnRemoveDevicefor2FA(string strFolder, string strLoginID, string strDeviceID, out string strError)
        {
            strError = "";
            XmlDocument doc = fnLoad(strFolder, strLoginID);
            // Removes the first device whose id equals strDeviceID exactly; the match is done in
            // code, not through XPath.
            XmlElement device = doc.SelectNodes("/twofactor/device").Cast<XmlElement>().FirstOrDefault(d => d.GetAttribute("id") == strDeviceID);
            if (device == null)
            {
                strError = "Device not found";
                return false;
            }
            doc.DocumentElement.RemoveChild(device);
            fnSave(doc, strFolder, strLoginID);
            return true;
        }

        private static bool fnSendOTP(string strFolder, string strLoginID, string strPurpose, string strPhone, string strDeviceID, out string strError)
        {
            strError = "";
            try
            {
                // Four random bytes are read as an unsigned number, reduced to 0–999999 and
                // zero-padded: 42 becomes "000042".
                string strOTP = (BitConverter.ToUInt32(global::KSecure.KCipher.fnRandom(4), 0) % 1000000).ToString("D6");
                XmlDocument doc = fnLoad(strFolder, strLoginID);
                // There is only one pending element, so a new code replaces any earlier one,
                // whatever its purpose.
                XmlElement pending = fnChild(doc, "pending");
                pending.SetAttribute("purpose", strPurpose);
                pending.SetAttribute("otp", strOTP);
                // The round-trip format lets fnTakePending parse the expiry back as UTC.
                pending.SetAttribute("expires", DateTime.UtcNow.AddMinutes(nOTPMinutes).ToString("o"));
                pending.SetAttribute("deviceid", strDeviceID);
                // The code is saved before the SMS is posted. If posting fails the call returns
                // false, but the stored code stays valid until it expires.
                fnSave(doc, strFolder, strLoginID);
                using (WebClient client = new WebClient())
                {
                    client.UploadValues(ConfigReader.ConfigReader.fnReadWebConfigData("smsgatewayurl"), new NameValueCollection { { "number", strPhone }, { "text", "Your verification code is " + strOTP } });
                }
                return true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("TwoFactorFunctions", "Application", "fnSendOTP", ex, strLoginID);
                strError = "Unable to send the code";
                return false;
            }
        }

        /// <summary>
        /// The pending code of this purpose when it matches and has not expired; it is removed.
        /// </summary>
        private static XmlElement fnTakePending(string strFolder, string strLoginID, string strPurpose, string strOTP, out string strError)
        {
            strError = "The code is not valid";
            XmlDocument doc = fnLoad(strFolder, strLoginID);
            XmlElement pending = doc.SelectSingleNode("/twofactor/pending") as XmlElement;
            // A wrong code leaves the pending element in place, so it can be retried until it
            // expires or is replaced.
            if (pending == null || pending.GetAttribute("purpose") != strPurpose || pending.GetAttribute("otp") != (strOTP ?? "").Trim()) { return null; }
            // An expired code also stays in the file until the next send replaces it.
            if (DateTime.Parse(pending.GetAttribute("expires"), null, System.Globalization.DateTimeStyles.RoundtripKind) < DateTime.UtcNow)
            {
                strError = "The code has expired";
                return null;
            }
            // Removing the code and saving before returning makes each code work only once.
            doc.DocumentElement.RemoveChild(pending);
            fnSave(doc, strFolder, strLoginID);
            strError = "";
            return pending;
        }

        private static string fnTimeCode(string strBase32Key, long nStep)
        {
            List<byte> key = new List<byte>();
            int nBuffer = 0, nBits = 0;
            foreach (char c in strBase32Key.ToUpperInvariant())
            {
                // Each character adds 5 bits to the buffer. Once 8 or more bits are held, the top
                // 8 form the next byte, so 32 characters give 20 bytes.
                nBuffer = (nBuffer << 5) | strBase32.IndexOf(c);
                nBits += 5;
                if (nBits >= 8)
                {
                    key.Add((byte)(nBuffer >> (nBits - 8)));
                    nBits -= 8;
                }
            }
            byte[] counter = BitConverter.GetBytes(nStep);
            // The step counter is hashed as 8 bytes, most significant first, so little-endian
            // machines reverse it.
            if (BitConverter.IsLittleEndian) { Array.Reverse(counter); }
            using (HMACSHA1 hmac = new HMACSHA1(key.ToArray()))
            {
                byte[] hash = hmac.ComputeHash(counter);
                // The low 4 bits of the last hash byte pick an offset from 0 to 15. Four bytes
                // from there, with the top bit cleared, form a 31-bit number whose last six
                // decimal digits are the code.
                int nOffset = hash[hash.Length - 1] & 0x0f;
                int nCode = ((hash[nOffset] & 0x7f) << 24) | (hash[nOffset + 1] << 16) | (hash[nOffset + 2] << 8) | hash[nOffset + 3];
                return (nCode % 1000000).ToString("D6");
            }
        }

        private static string fnPath(string strFolder, string strLoginID)
        {
            // The id is trimmed and lower-cased, and characters not allowed in file names, as well
            // as '*', become '#'. So ids that differ only in case share one file.
            string strName = string.Concat(strLoginID.Trim().ToLowerInvariant().Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '*' ? '#' : c));
            return Path.Combine(strFolder, strName + ".2fa");
        }

        private static XmlDocument fnLoad(string strFolder, string strLoginID)
        {
            XmlDocument doc = new XmlDocument();
            string strPath = fnPath(strFolder, strLoginID);
            // A login id without a file gets an empty twofactor document, so readers see no key,
            // devices or pending code.
            if (File.Exists(strPath)) { doc.Load(strPath); } else { doc.LoadXml("<twofactor/>"); }
            return doc;
        }

        private static string fnSave(XmlDocument doc, string strFolder, string strLoginID)
        {
            string strPath = fnPath(strFolder, strLoginID);
            doc.Save(strPath);
            return Path.GetFileName(strPath);
        }

        private static XmlElement fnChild(XmlDocument doc, string strName)
        {
            // Returns the first direct child of that name, creating and appending it when absent.
            // So writes through this helper keep at most one key and one pending element.
            XmlElement child = doc.DocumentElement[strName];
            if (child == null)
            {
                child = doc.CreateElement(strName);
                doc.DocumentElement.AppendChild(child);
            }
            return child;
        }
    }
}
