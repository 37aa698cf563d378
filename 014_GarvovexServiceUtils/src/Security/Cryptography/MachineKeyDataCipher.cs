using System.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    // The data cipher protects and unprotects data with a key derived from the local machine.
    // Wraps System.Security.Cryptography.ProtectedData.
    public class MachineKeyDataCipher : ISimpleDataCipher
    {
        public byte[] Encrypt(byte[] input)
        {
            // LocalMachine scope lets any process on this machine unprotect the data, but the data
            // cannot be unprotected on another machine.
            return ProtectedData.Protect(input, null, DataProtectionScope.LocalMachine);
        }

        public byte[] Decrypt(byte[] input)
        {
            return ProtectedData.Unprotect(input, null, DataProtectionScope.LocalMachine);
        }
    }
}
