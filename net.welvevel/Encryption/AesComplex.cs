using System;
using System.Security.Cryptography;

namespace net.welvevel.Encryption
{
    /// <summary>
    /// AES (CBC, PKCS7) under the key given to the constructor (16, 24 or 32 bytes). Encode puts a
    /// random IV in front of the cipher bytes; Decode takes it off.
    /// </summary>
    public class AesComplex
    {
        private byte[] key;

        public AesComplex(byte[] key)
        {
            this.key = key;
        }

        public byte[] Encode(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                byte[] ret = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(ret, 0);
                cipher.CopyTo(ret, aes.IV.Length);
                return ret;
            }
        }

        public byte[] Decode(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                return aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
            }
        }
    }
}
