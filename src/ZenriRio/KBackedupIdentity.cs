/*
 * Holds one backed-up identity: an email id, private and public key strings, the node names for
 * those two keys, and a flag for a missing original. Each value sits behind a plain get/set
 * property, with no checks on assignment.
 */
using System;
using System.Xml.Serialization;

namespace ZenriRio
{
	/// <summary>
	/// The class has no access modifier, so it is internal and visible only within its own
	/// assembly.
	/// </summary>
	[Serializable()]
	class KBackedupIdentity
	{
		private string strEmailID;		
		private string strPrivateKey;
		private string strPublicKey;
		private string strPrivateKeyNodeName;
		private string strPublicKeyNodeName;
        private bool bMissingOriginal;
		
		public string EmailID
		{
			get { return strEmailID; }
			set { strEmailID = value; } 
		}
        public string PrivateKey
        {
            get { return strPrivateKey; }
            set { strPrivateKey = value; }
        }
        public string PublicKey
        {
            get { return strPublicKey; }
            set { strPublicKey = value; }
        }
        public string PrivateKeyNodeName
        {
            get { return strPrivateKeyNodeName; }
            set { strPrivateKeyNodeName = value; }
        }
        public string PublicKeyNodeName
        {
            get { return strPublicKeyNodeName; }
            set { strPublicKeyNodeName = value; }
        }
        public bool MissingOriginal
        {
            get { return bMissingOriginal; }
            set { bMissingOriginal = value; }
        }
    }
}
