/*
 * Converts spectrum channel counts between int arrays and flat byte arrays, four bytes per value,
 * in the byte order BitConverter uses on the running machine. The two byte conversions are
 * inverses, so an array written with one comes back unchanged through the other.
 */
using System;
using System.Linq;

namespace Fenvaza.Bruker.Common.XRayProcessing
{
    public static class ArrayConverter
    {
        private const int BytesPerInt = 4;

        /// <summary>
        /// Writes each value's four bytes at offset 4 times its index; for example, two ints give 8
        /// bytes, the second starting at offset 4. An empty array gives an empty result.
        /// </summary>
        public static byte[] ConvertIntArrayToBytes(int[] channelData)
        {
            if (channelData == null)
            {
                throw new ArgumentNullException(nameof(channelData));
            }

            var bytesResult = new byte[channelData.Length * BytesPerInt];
            var index = 0;
            foreach (var item in channelData)
            {
                var intAsBytes = BitConverter.GetBytes(item);
                intAsBytes.CopyTo(bytesResult, index);
                index += BytesPerInt;
            }

            return bytesResult;
        }

        /// <summary>
        /// In an unchecked context the cast keeps only the low 32 bits of each long. A null
        /// sequence makes Select throw.
        /// </summary>
        public static int[] AsIntArray(System.Collections.Generic.IEnumerable<long> longArray)
        {
            return longArray.Select(o => (int) o).ToArray();
        }

        /// <summary>
        /// Reads one int from every four-byte block; for example, 12 bytes give 3 ints. An empty
        /// array gives an empty result.
        /// </summary>
        public static int[] ConvertByteArrayToInts(byte[] rawByteArray)
        {
            if (rawByteArray == null)
            {
                throw new ArgumentNullException(nameof(rawByteArray));
            }

            if (rawByteArray.Length % BytesPerInt != 0)
            {
                throw new ArgumentException("Unable to convert byte array to int array as it must have a length that is a multiple of 4");
            }

            var intCount = rawByteArray.Length / BytesPerInt;
            var result = new int[intCount];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = BitConverter.ToInt32(rawByteArray, i * BytesPerInt);
            }

            return result;
        }
    }
}
