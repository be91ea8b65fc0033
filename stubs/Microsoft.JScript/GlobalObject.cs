// Stand-in for the .NET Framework's Microsoft.JScript.dll, which Debian's Mono lacks: only GlobalObject.unescape.
using System.Globalization;
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        // Decodes %XX and %uXXXX as JavaScript's unescape does; everything else, '+' included, stays.
        public static string unescape(string str)
        {
            var result = new StringBuilder(str.Length);
            for (int i = 0; i < str.Length; i++)
            {
                int code;
                if (str[i] == '%' && i + 5 < str.Length && str[i + 1] == 'u' && IsHex(str.Substring(i + 2, 4), out code))
                {
                    result.Append((char)code);
                    i += 5;
                }
                else if (str[i] == '%' && i + 2 < str.Length && IsHex(str.Substring(i + 1, 2), out code))
                {
                    result.Append((char)code);
                    i += 2;
                }
                else
                {
                    result.Append(str[i]);
                }
            }
            return result.ToString();
        }

        static bool IsHex(string digits, out int code)
        {
            return int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code);
        }
    }
}
