namespace EncryptionUtils
{
    /// <summary>
    /// A reversible transform of bytes: decode(encode(x)) gives x back.
    /// </summary>
    public interface EncryptionRoutine
    {
        byte[] encode(byte[] data);
        byte[] decode(byte[] data);
    }
}
