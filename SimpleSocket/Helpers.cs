/*
 * Joins byte arrays and tests MessageFlags bits. Each Combine overload allocates one array sized
 * to the summed input lengths and block-copies the inputs into it in argument order. HasFlag
 * reports whether every bit of one flag value is set or, given several values, whether any one of
 * them is fully set.
 */
using System;
using System.Linq;


namespace SimpleSocket
{

    static class Helpers
    {
        public static byte[] Combine(byte[] first, byte[] second)
        {
            byte[] ret = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            return ret;
        }
        public static byte[] Combine(byte[] first, byte[] second, byte[] third)
        {
            byte[] ret = new byte[first.Length + second.Length + third.Length];
            Buffer.BlockCopy(first, 0, ret, 0, first.Length);
            Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
            Buffer.BlockCopy(third, 0, ret, first.Length + second.Length,
                             third.Length);
            return ret;
        }

        public static byte[] Combine(params byte[][] arrays)
        {
            // The total is known before copying, so each array lands at the running offset; no
            // arrays, or only empty ones, give an empty result.
            byte[] ret = new byte[arrays.Sum(x => x.Length)];
            int offset = 0;
            foreach (byte[] data in arrays)
            {
                Buffer.BlockCopy(data, 0, ret, offset, data.Length);
                offset += data.Length;
            }
            return ret;
        }


        public static bool HasFlag(MessageFlags value, MessageFlags contains)
        {
            return ((value & contains) == contains);
        }
        public static bool HasFlag(MessageFlags value, params MessageFlags[] contains)
        {
            // A zero item always matches, and an empty list returns false.
            foreach (var item in contains)
            {
                if ((value & item) == item)
                    return true;
            }
            return false;
        }

    }
}
