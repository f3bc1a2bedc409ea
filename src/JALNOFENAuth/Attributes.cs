/*
 * Holds a client's permission flags as one int and turns single flags on or off with bitwise
 * operations. The enum gives each flag its own bit, from bit 0 to bit 19.
 */
using System;

namespace JALNOFENAuth
{
    /// <summary>
    /// The flag set sent to clients in AttributeFlags: one bit a flag, in AttributeValue.
    /// </summary>
    public class Attributes
    {
        /// <summary>
        /// Flags lets values combine: AUTHORISED | REGISTERED is 1 | 2 = 3.
        /// </summary>
        [Flags]
        public enum ATTRIBUTES
        {
            AUTHORISED = 1 << 0,
            REGISTERED = 1 << 1,
            ROLE_SWITCH_ALLOWED = 1 << 2,
            CORPORATE_ADMIN_LOGIN = 1 << 3,
            SUPPORT_AUTHENTICATION_FLAG = 1 << 4,
            ADMINISTERIDENTITY_FLAG = 1 << 5,
            ADMINISTERDOMAINS_FLAG = 1 << 6,
            MANAGECONFIG_FLAG = 1 << 7,
            ALLOW_CHANGE_OF_INVITE_PARAMETER_OUTLOOK = 1 << 8,
            ALLOW_MARK_FOR_ENCRYPTION_OUTLOOK = 1 << 9,
            DIGITAL_SIGNATURE_FLAG = 1 << 10,
            ALLOW_REVIEW_ATTACHMENT_WITH_SECONDARY_FLAG = 1 << 11,
            ALLOW_VALID_FROM_FEATURE_OUTLOOK = 1 << 12,
            ALLOW_REVOKE_FLAG = 1 << 13,
            ALLOW_SECURE_SIGN_FLAG = 1 << 14,
            ALLOW_ADDITIONAL_AUTHENTICATION_FLAG = 1 << 15,
            ALLOW_ADD_SERVICE_USERS_FLAG = 1 << 16,
            ENABLE_GROUPS_FLAG = 1 << 17,
            GEOFENCING_ENABLED = 1 << 18,
            /// <summary>
            /// This is the highest flag, 1 &lt;&lt; 19 = 524288, so all flags fit in an int.
            /// </summary>
            GROUP_SUPER_ADMIN = 1 << 19
        }

        public int AttributeValue { get; set; }

        public Attributes(int nValue)
        {
            AttributeValue = nValue;
        }

        public void fnSetAttribute(ATTRIBUTES attribute)
        {
            // OR turns the bit on and leaves the others alone: with AttributeValue 1, setting
            // REGISTERED gives 3, and setting it again keeps 3.
            AttributeValue |= (int)attribute;
        }

        public void fnResetAttribute(ATTRIBUTES attribute)
        {
            // AND with the complement clears only that bit: 3 with REGISTERED reset gives 1.
            AttributeValue &= ~(int)attribute;
        }
    }

    /// <summary>
    /// One identity in the login details: its email and its keysdata status.
    /// </summary>
    internal struct IDENTITY_DETAILS
    {
        public string email;
        public string status;
    }
}
