namespace GXKHandler
{
    /// <summary>
    /// An identity that may open a .gxk: its email, its RSA public key as XML (may be ""), and
    /// whether it is the owner.
    /// </summary>
    public class ServiceAccountDetails
    {
        public string strEmail;
        public string strPublicKey;
        public bool Owner;
    }
}
