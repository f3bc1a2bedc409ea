/*
 * Pairs a keysdata id with its key type or its email. The enum gives the numbers stored as
 * key_type.
 */
namespace LordaVel
{
    internal class KKeyTypePair
    {
        public string strKeysID = "";
        public string strKeyType = "";
        /// <summary>
        /// Both arguments are stored as given, with no check, so a null argument replaces the ""
        /// default.
        /// </summary>
        public KKeyTypePair(string _strKeysID, string _strKeyType)
        {
            strKeysID = _strKeysID;
            strKeyType = _strKeyType;
        }
    }

    internal class KKeyEmailPair
    {
        public string strKeysID = "";
        public string strEmail = "";
        public KKeyEmailPair(string _strKeysID, string _strEmail)
        {
            strKeysID = _strKeysID;
            strEmail = _strEmail;
        }
    }

    /// <summary>
    /// keysdata.key_type values.
    /// </summary>
    public enum KGlobalConstants
    {
        KEY_TYPE_DOMAIN = 0,
        KEY_TYPE_USER = 1
    }
}
