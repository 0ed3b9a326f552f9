using System;
using System.Security.Cryptography;
using System.Text;

namespace EncryptionUtils
{
    /// <summary>
    /// Rijndael (AES) encryption under a key derived from a pass phrase. A random salt, between
    /// minSaltLen and maxSaltLen bytes long and holding its own length in its first byte, goes in
    /// front of the plain bytes, so two encodes of the same bytes differ. encode returns the
    /// cipher bytes as Base64 text (one byte a char); decode takes that text back.
    /// </summary>
    [Serializable]
    public class RijndaelEnhanced : EncryptionRoutine
    {
        public const int MIN_ALLOWED_SALT_LEN = 4;
        public const int MAX_ALLOWED_SALT_LEN = 255;

        private byte[] key;
        private byte[] iv;
        private int minSaltLen;
        private int maxSaltLen;

        /// <param name="keySize">in bits; a size Rijndael doesn't take is raised to the next one it does</param>
        public RijndaelEnhanced(string passPhrase, string initVector, int minSaltLen, int maxSaltLen, int keySize)
        {
            this.minSaltLen = Math.Max(minSaltLen, MIN_ALLOWED_SALT_LEN);
            this.maxSaltLen = Math.Max(this.minSaltLen, Math.Min(maxSaltLen, MAX_ALLOWED_SALT_LEN));

            int keyBytes = keySize <= 128 ? 16 : keySize <= 192 ? 24 : 32;
            byte[] hash = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(passPhrase));
            key = new byte[keyBytes];
            Array.Copy(hash, key, keyBytes);

            iv = new byte[16];
            byte[] ivText = Encoding.ASCII.GetBytes(initVector);
            Array.Copy(ivText, iv, Math.Min(ivText.Length, iv.Length));
        }

        public byte[] encode(byte[] data)
        {
            byte[] salt = new byte[new Random().Next(minSaltLen, maxSaltLen + 1)];
            new RNGCryptoServiceProvider().GetBytes(salt);
            salt[0] = (byte)salt.Length;

            byte[] plain = new byte[salt.Length + data.Length];
            salt.CopyTo(plain, 0);
            data.CopyTo(plain, salt.Length);

            using (Rijndael r = Create())
            {
                byte[] cipher = r.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Encoding.ASCII.GetBytes(Convert.ToBase64String(cipher));
            }
        }

        public byte[] decode(byte[] data)
        {
            byte[] cipher = Convert.FromBase64String(Encoding.ASCII.GetString(data));
            using (Rijndael r = Create())
            {
                byte[] plain = r.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length);
                int saltLen = plain.Length > 0 ? plain[0] : 0;
                if (saltLen < MIN_ALLOWED_SALT_LEN || saltLen > plain.Length)
                    throw new CryptographicException("The data holds no valid salt.");

                byte[] ret = new byte[plain.Length - saltLen];
                Array.Copy(plain, saltLen, ret, 0, ret.Length);
                return ret;
            }
        }

        private Rijndael Create()
        {
            Rijndael r = new RijndaelManaged();
            r.Mode = CipherMode.CBC;
            r.Padding = PaddingMode.PKCS7;
            r.Key = key;
            r.IV = iv;
            return r;
        }
    }
}
