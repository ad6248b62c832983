using System;
using System.Text;

namespace MMLibD
{
    /// <summary>
    /// Conversions of text sent by the web services.
    /// </summary>
    public static class Transform
    {
        /// <summary>
        /// Each pair of hex digits becomes one character, e.g. "4142" gives "AB".
        /// </summary>
        public static string ConvertHexToAscii(string hex)
        {
            StringBuilder text = new StringBuilder(hex.Length / 2);
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                text.Append((char)Convert.ToByte(hex.Substring(i, 2), 16));
            }
            return text.ToString();
        }
    }
}
