namespace KSecure
{
    public class Constants
    {
        /// <summary>
        /// Password of the SymmIOS values exchanged with clients, the hybrid server and the 2FA store.
        /// </summary>
        public const string IOSEXCHANGE = "KSecure.IOSEXCHANGE.7f3a9c21";
        /// <summary>
        /// Password of the Symm payload in account-creation links.
        /// </summary>
        public const string PASS = "KSecure.PASS.4be80d56";
        /// <summary>
        /// Password of the SymmIOS temporary password kept in keysdata.temporary_data.
        /// </summary>
        public const string OTHER = "KSecure.OTHER.c19e72f0";
        /// <summary>
        /// Around the file name that stands in a key file when the key lives on the hybrid server.
        /// No cipher output (Base64) and no key XML starts with it.
        /// </summary>
        public const string PRIVATEKEYSIGNATURE_START = "[[HYBRIDKEY:";
        public const string PRIVATEKEYSIGNATURE_END = "]]";
    }
}
