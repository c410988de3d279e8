/*
 * Turns a byte array into a hex string.
 */
using System.Text;

namespace Torritix.Asimov.FrameworkCore
{
    public static class ByteArrayExtension
    {
        /// <summary>
        /// Lower-case hex, two characters a byte.
        /// </summary>
        public static string HexStringEncode(this byte[] bytes)
        {
            // Two characters per byte, so the capacity is exact: {0x0A, 0xFF} gives "0aff" and an
            // empty array gives "".
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
                builder.Append(value.ToString("x2"));
            return builder.ToString();
        }
    }
}
