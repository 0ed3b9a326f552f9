using System;
using System.Text;

namespace net.welvevel.Encryption
{
    /// <summary>
    /// A reversible transform keyed by the constructor's key that keeps the length: each byte is
    /// XORed with the key byte at its position, so Decode(Encode(x)) == x.
    /// </summary>
    public class SimpleEncryptionRoutine
    {
        private byte[] key;

        public SimpleEncryptionRoutine(string key)
        {
            this.key = Encoding.UTF8.GetBytes(key);
            if (this.key.Length == 0)
                this.key = new byte[1];
        }

        public byte[] Encode(byte[] data)
        {
            byte[] ret = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                ret[i] = (byte)(data[i] ^ key[i % key.Length]);
            return ret;
        }

        public byte[] Decode(byte[] data)
        {
            return Encode(data);
        }
    }
}
