namespace KHelperFunctions
{
    public class KSecure
    {
        /// <summary>
        /// user_master.user_type of an individual account.
        /// </summary>
        public enum KUserType { eIndependent_Commercial = 4 }

        /// <summary>
        /// keysdata.key_type: a corporate domain identity or a personal one.
        /// </summary>
        public enum KURLLinks { eDomain = 0, ePersonal = 1 }

        /// <summary>
        /// reseller_logos.type.
        /// </summary>
        public enum KResellerImagesType { email_logo = 0, block_replacement_url_text = 1 }
    }
}
