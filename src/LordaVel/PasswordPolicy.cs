/*
 * Checks a candidate password against configurable minimum counts of length, upper-case,
 * lower-case, digit and special characters. It builds one combined message describing every rule
 * that failed.
 */
using System.Text.RegularExpressions;
namespace LordaVel
{
    public class PasswordPolicy
    {
        /// <summary>
        /// With these defaults, only the length rule can fail, because every count rule requires
        /// zero.
        /// </summary>
        public int password_policy_minimum_length = 6;
        public int password_policy_upper_case_length = 0;
        public int password_policy_lower_case_length = 0;
        public int password_policy_non_alpha_numeric_length = 0;
        public int password_policy_numeric_length = 0;
        public string strError = "";
        /// <summary>
        /// Every rule is checked, rather than stopping at the first failure. A null Password throws
        /// at the length check.
        /// </summary>
        public bool IsValid(string Password)
        {
            bool bPasswordStatus = true;
            bool bError = false;
            if (Password.Length < password_policy_minimum_length)
            {
                strError = strError + "Password length should be minimum " + password_policy_minimum_length.ToString();
                bError = true;
            }

            if (UpperCaseCount(Password) < password_policy_upper_case_length)
            {
                // A comma separator is added only when an earlier message already exists.
                if (strError != "") { strError += ", "; }
                strError = strError + "Password should have minimum " + password_policy_upper_case_length.ToString() + " upper case characters";
                bError = true;
            }

            if (LowerCaseCount(Password) < password_policy_lower_case_length)
            {
                if (strError != "") { strError += ", "; }
                strError = strError + "Password should have minimum " + password_policy_lower_case_length.ToString() + " lower case characters";
                bError = true;
            }

            if (NumericCount(Password) < password_policy_numeric_length)
            {
                if (strError != "") { strError += ", "; }
                strError = strError + "Password should have minimum " + password_policy_numeric_length.ToString() + " numeric characters.";
                bError = true;
            }

            if (NonAlphaCount(Password) < password_policy_non_alpha_numeric_length)
            {
                if (strError != "") { strError += ", "; }
                strError = strError + "Password should have minimum " + password_policy_non_alpha_numeric_length.ToString() + " special characters";
                bError = true;
            }
            if (bError)
            {
                // Example with the defaults: "Ab1" has length 3, which is below 6. strError
                // becomes "******* Password Policy Validation Failures ---> Password length should
                // be minimum 6" and the method returns false.
                strError = "******* Password Policy Validation Failures ---> " + strError;
                bPasswordStatus = false;
            }
            return bPasswordStatus;
        }


        /// <summary>
        /// These character classes match ASCII letters only, so accented letters are not counted as
        /// upper or lower case.
        /// </summary>
        private int UpperCaseCount(string Password)
        {
            return Regex.Matches(Password, "[A-Z]").Count;
        }
        private int LowerCaseCount(string Password)
        {
            return Regex.Matches(Password, "[a-z]").Count;
        }

        private int NumericCount(string Password)
        {
            return Regex.Matches(Password, "[0-9]").Count;
        }

        private int NonAlphaCount(string Password)
        {
            // Counts every character that is not an ASCII letter, a digit, a period or an
            // underscore. "." and "_" therefore never count as special characters, while spaces
            // and non-ASCII letters do.
            return Regex.Matches(Password, @"[^0-9a-zA-Z\._]").Count;
        }
    }
}
