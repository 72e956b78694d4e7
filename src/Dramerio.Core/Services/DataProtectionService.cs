using System.Security.Cryptography;
using System.Text;

namespace Dramerio.Core.Services
{
    public class DataProtectionService : IDataProtectionService
    {
        // Fixed entropy keeps this user-bound store parseable across process restarts.
        private static readonly byte[] Entropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public byte[] Encrypt(byte[] data)
        {
            if (data == null || data.Length == 0) return Array.Empty<byte>();
            try
            {
                // With CurrentUser scope, only the same Windows user account can decrypt the data,
                // so a config file copied to another account fails to load.
                return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (Exception)
            {
                // Return empty bytes instead of the plain data so the persisted file can never
                // carry readable content. The caller checks Length == 0 to detect encryption
                // failure (e.g. in non-Windows environments or restricted sandboxes).
                return Array.Empty<byte>();
            }
        }

        public byte[] Decrypt(byte[] data)
        {
            if (data == null || data.Length == 0) return Array.Empty<byte>();
            try
            {
                return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
            }
            catch (Exception)
            {
                // Cannot decrypt (corrupted or tampered with) — return empty bytes so callers
                // treat it as missing data.
                return Array.Empty<byte>();
            }
        }

        public string EncryptString(string plainText)
        {
            // An empty input and an encryption failure both yield an empty string, so callers
            // cannot tell them apart.
            if (string.IsNullOrEmpty(plainText)) return string.Empty;
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(Encrypt(plainBytes));
        }

        /// <summary>
        /// This takes raw protected bytes, not Base64, so output from EncryptString has to be
        /// decoded first.
        /// </summary>
        public string DecryptString(byte[] encryptedData)
        {
            var decryptedBytes = Decrypt(encryptedData);
            if (decryptedBytes.Length == 0) return string.Empty;
            return Encoding.UTF8.GetString(decryptedBytes);
        }
    }
}
