using System.Text.RegularExpressions;

namespace KHelperFunctions
{
    public static class KValidation
    {
        /// <summary>
        /// True for an address of the form local@domain.tld; false for a bare login id or "".
        /// </summary>
        public static bool ValidateEmail(string strEmail)
        {
            return !string.IsNullOrEmpty(strEmail) && Regex.IsMatch(strEmail.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        }
    }
}
