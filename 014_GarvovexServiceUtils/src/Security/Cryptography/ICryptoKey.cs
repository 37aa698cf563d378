namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public interface ICryptoKey
    {
        ICipherAlgorithmInfo AlgorithmInfo { get; }

        /// <summary>
        /// Text methods wrap the byte methods for string plaintext.
        /// </summary>
        byte[] Encrypt(string plaintext);

        byte[] EncryptFromBytes(byte[] plainBytes);

        string Decrypt(byte[] bytes);

        byte[] DecryptToBytes(byte[] bytes);
    }
}
