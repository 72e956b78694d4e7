namespace Dramerio.Core.Services;

/// <summary>
/// Abstraction over any binary data encryption / decryption primitive.
/// </summary>
public interface IDataProtectionService
{
    byte[] Encrypt(byte[] data);
    byte[] Decrypt(byte[] data);
    string EncryptString(string plainText);
    string DecryptString(byte[] encryptedData);
}
