using System.Security.Cryptography;
using System.Text;

namespace bravebex.security
{
    public class Security
    {
        /// <summary>
        /// MD5 of the text's UTF-8 bytes as 32 lower-case hex digits.
        /// </summary>
        public static string md5(string str)
        {
            using (MD5 m = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in m.ComputeHash(Encoding.UTF8.GetBytes(str)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
