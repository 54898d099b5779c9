/*
 * Helpers for converting between bytes and hex text and for copying part of an array.
 */
using System;


namespace TelsaLio
{
    public class utils 
    {
        /// <summary>
        /// Produces uppercase digit pairs with no separators, for example {0x0A, 0xFF} gives
        /// "0AFF"; null gives "".
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            if (data == null) { return ""; }
            return BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// An odd length is left-padded with '0', so "ABC" gives {0x0A, 0xBC}. A pair that fails to
        /// parse becomes 0, and an empty string returns null.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            byte[] ba = null;

            if ((hex.Length % 2) == 1)
            {
                hex = "0" + hex;
            }

            if (hex.Length > 0)
            {
                ba = new byte[hex.Length / 2];
            }

            for (int i = 0; i < hex.Length; i += 2)
            {
                string sb = hex.Substring(i, 2);
                try { ba[i / 2] = byte.Parse(sb, System.Globalization.NumberStyles.HexNumber); }
                catch { ba[i / 2] = 0; }
            }

            return ba;
        }

        /// <summary>
        /// A length of -1 means "to the end", so SubArray({1,2,3}, 1) gives {2,3}. A null source or
        /// an index at or past the end returns null.
        /// </summary>
        public static T[] SubArray<T>(T[] Source, int index, int length = -1)
        {
            if (Source != null && Source.Length > index)
            {
                if (length == -1)
                {
                    length = Source.Length - index;
                }
                T[] result = new T[length];
                Array.Copy(Source, index, result, 0, length);
                return result;
            }
            else
            {
                return null;
            }
        }
    }
}
