// Stand-in for DPAPI: it protects nothing. Snapshots and settings are written as plain bytes, which is only
// acceptable because this host runs the service off Windows for development and tests.
using Dramerio.Core.Services;

namespace WindowsHost;

public sealed class PlainDataProtection : IDataProtectionService
{
    public byte[] Encrypt(byte[] data) => data.ToArray();

    public byte[] Decrypt(byte[] data) => data.ToArray();

    public string EncryptString(string plainText) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainText));

    public string DecryptString(byte[] encryptedData) => System.Text.Encoding.UTF8.GetString(encryptedData);
}
