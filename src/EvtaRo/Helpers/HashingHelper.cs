using System.Security.Cryptography;
using System.Text;

namespace EvtaRo.Helpers
{
    public class HashingHelper : IHashingHelper
    {
        public string Md5Hash(string input)
        {
            using var md5 = MD5.Create();
            var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            // Two lowercase hex digits per byte, so always 32 characters; for example, byte 0x0A
            // becomes "0a".
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }
    }
}
