using System;

namespace net.welvevel.Encryption
{
    /// <summary>
    /// Four-byte values for the data stores: an int, and a char as the int of its code, so every
    /// record value in a store stays one int.
    /// </summary>
    public class BitConvert
    {
        public static byte[] GetBytes(int value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(char value)
        {
            return BitConverter.GetBytes((int)value);
        }

        public static int ToInt32(byte[] value, int startIndex)
        {
            return BitConverter.ToInt32(value, startIndex);
        }

        public static char ToChar(byte[] value, int startIndex)
        {
            return (char)BitConverter.ToInt32(value, startIndex);
        }
    }
}
