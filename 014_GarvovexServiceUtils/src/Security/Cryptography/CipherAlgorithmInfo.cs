namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public enum CipherName
    {
        None,
        AES,
        RSA
    }

    public enum CipherMode
    {
        None,
        ECB,
        CBC,
        SIC,
        CTR,
        CFB,
        OFB
    }

    public enum CipherPadding
    {
        None,
        PKCS7,
        PKCS1,
        OAEP
    }

    public enum CipherDigest
    {
        None,
        SHA1,
        SHA256
    }

    public interface ICipherAlgorithmInfo
    {
        CipherName Name { get; }
        int BitStrength { get; }
        CipherMode Mode { get; }
        CipherPadding Padding { get; }
        CipherDigest Digest { get; }

        /// <summary>
        /// Block modes other than ECB take a random initialization vector per encryption.
        /// </summary>
        bool NeedsInitializationVector { get; }

        /// <summary>
        /// Upper bound of the random bytes put before the plain text.
        /// </summary>
        int ConfounderMaxLength { get; }
    }

    /// <summary>
    /// Cipher name, key size, mode, padding and digest of a key.
    /// </summary>
    public class CipherAlgorithmInfo : ICipherAlgorithmInfo
    {
        public CipherAlgorithmInfo(CipherName name, int bitStrength, CipherMode mode, CipherPadding padding, CipherDigest digest)
        {
            Name = name;
            BitStrength = bitStrength;
            Mode = mode;
            Padding = padding;
            Digest = digest;
        }

        public CipherName Name { get; }
        public int BitStrength { get; }
        public CipherMode Mode { get; }
        public CipherPadding Padding { get; }
        public CipherDigest Digest { get; }

        public bool NeedsInitializationVector => Name != CipherName.None && Name != CipherName.RSA && Mode != CipherMode.None && Mode != CipherMode.ECB;

        public int ConfounderMaxLength => 16;

        public override string ToString() => $"{Name}/{BitStrength}/{Mode}/{Padding}/{Digest}";
    }
}
