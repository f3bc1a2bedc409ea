/*
 * Holds a new and an old file name, a key id and a hybrid flag, which the constructor sets to
 * false.
 */
using System.Web;
using KHelperFunctions;

using System.Security.Cryptography;

using MySql.Data;
using MySql.Data.MySqlClient;

using KSecure;
using System.Xml.Serialization;

namespace LordaVel
{
    internal class FILENAME_PAIRS
    {
        public bool bHybrid { get; set; }
        public string strNewFileName = "";
        public string strOldFileName = "";
        public string strKeysID = "";
        public FILENAME_PAIRS()
        {
            bHybrid = false;
        }
    }
}
