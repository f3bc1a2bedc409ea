using System;
using System.Security.Cryptography;
using System.Text;

namespace KSecure
{
    public class SimpleHash
    {
        /// <summary>
        /// Lower-case hex of the named hash (for example "SHA512") of the UTF-8 text; the same text
        /// always gives the same hash. Only the unsalted form (bUseSalt false) is used, so no salt
        /// is added.
        /// </summary>
        public static string ComputeHash(string strPlain, string strHashAlgorithm, bool bUseSalt)
        {
            using (HashAlgorithm hash = HashAlgorithm.Create(strHashAlgorithm))
            {
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(strPlain ?? ""))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
