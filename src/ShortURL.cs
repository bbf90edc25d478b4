/*
 * Converts text to and from a URL-safe Base64 form: UTF-8 bytes are Base64-encoded, trailing '='
 * padding is dropped, and '+' and '/' become '-' and '_'. Decode reverses this.
 */
using System;
using System.Text;

namespace DalvaTix
{
    public static class ShortURL
    {
        public static string Encode(string text)
        {
            var str = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
            var badstr = str.TrimEnd(new char[] { '=' }).Replace('+', '-').Replace('/', '_');   // replace some chars to avoid %2f.... in URL

            return badstr;
        }
        public static string Decode(string text)
        {
            var str = text.Replace('_', '/').Replace('-', '+');
            // A remainder of 2 or 3 means two or one '=' were trimmed, e.g. "QQ" becomes "QQ==". A
            // remainder of 1 is not padded, and FromBase64String throws.
            switch (str.Length % 4)
            {
                case 2:
                    str += "==";
                    break;
                case 3:
                    str += "=";
                    break;
            }
            return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(str));
        }
    }
}
