using System;

namespace IXVEVO.PlatformCertificate.Util
{
    /// <summary>
    /// This class contains miscellaneous utilities
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Convert a string of type "0A11B35062" to a byte array
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[] HexStringToByteArray(string hex)
        {
            // Two hex digits make one byte, so an odd trailing digit is dropped; "0A1" gives the
            // single byte 0x0A.
            byte[] byteArray = new byte[hex.Length / 2];

            for (int i = 0; i < byteArray.Length; i++)
            {
                // Convert.ToByte with base 16 accepts either letter case and throws
                // FormatException on a non-hex pair.
                byteArray[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }

            return byteArray;
        }

        /// <summary>
        /// Convert a hexadecimal string to bytes while preserving unsigned byte values.
        /// If the most significant bit of the first byte is set, prepend a zero byte to
        /// ensure downstream consumers treat the value as positive (unsigned).
        /// </summary>
        /// <param name="hexString"></param>
        /// <returns></returns>
        public static byte[] HexToUnsignedBytes(this string hexString)
        {
            byte[] bytes = HexStringToByteArray(hexString);
            // A set top bit would read as negative in a signed big-endian integer; "80FF" becomes
            // 00 80 FF so the value stays 0x80FF. Empty input leaves no first byte, so indexing
            // throws here.
            if ((bytes[0] & 0x80) != 0)
            {
                var unsignedbytes = new byte[bytes.Length + 1];
                // The copy starts at offset 1, which leaves the new leading byte at zero.
                Buffer.BlockCopy(bytes, 0, unsignedbytes, 1, bytes.Length);
                return unsignedbytes;
            }
            else
            {
                return bytes;
            }
        }
    }
}
