/*
 * Hashes a whole byte array with MD5 and returns the digest as 32 lowercase hex characters, two
 * per byte, so 0x0A becomes 0a.
 */
using System.Linq;
using System.Security.Cryptography;

namespace ObviFen
{
    public static class Md5Helper
    {
        public static string Md5File(byte[] file)
        {
            var md5 = new MD5CryptoServiceProvider();
            var md5Arr = md5.ComputeHash(file);

            return string.Concat(md5Arr.Select(x => x.ToString("x2")).ToArray());
        }
    }
}
