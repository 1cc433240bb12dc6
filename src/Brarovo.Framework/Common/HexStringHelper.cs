namespace Brarovo.Framework.Common
{
    using System;

    public static class HexStringHelper
    {
        /// <summary>
        /// Converts a string of hex digit pairs, such as a SHA-256 sum, to its bytes.
        /// </summary>
        public static byte[] ToByteArray(string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException(nameof(hex));
            }
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("A hex string holds an even number of digits.");
            }

            var bytes = new byte[hex.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
