namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Encrypts and decrypts raw bytes with a key the cipher holds itself.
    /// </summary>
    public interface ISimpleDataCipher
    {
        byte[] Encrypt(byte[] input);

        byte[] Decrypt(byte[] input);
    }
}
