using System;

namespace EncryptionUtils
{
    /// <summary>
    /// Only the constructor that MainLibrary.EncryptionUtils calls; nothing reads the box.
    /// </summary>
    [Serializable]
    public class BlackBox
    {
        public BlackBox(long a, long b, long c, long d, long e)
        {
        }
    }
}
