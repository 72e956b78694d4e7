#if WINDOWS
using System.Text.Json;

namespace Dramerio.Core.Services;

/// <summary>
/// The adapter-power recovery snapshot, protected as BackupService protects its own: encrypted, written to a
/// temp file and moved into place. A lease file keeps a second writer out.
/// </summary>
internal sealed class ProtectedNetworkPowerJournal(string path, IDataProtectionService dataProtectionService)
    : NetworkPowerSavingTransaction.IJournal
{
    public IDisposable AcquireLease()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            return new FileStream(path + ".lease", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("Another adapter power change is in progress.", ex);
        }
    }

    public async Task<NetworkPowerSavingTransaction.Snapshot?> LoadAsync()
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var decrypted = dataProtectionService.Decrypt(await File.ReadAllBytesAsync(path));
        if (decrypted.Length == 0)
        {
            throw new InvalidOperationException("Adapter recovery snapshot could not be decrypted.");
        }

        return JsonSerializer.Deserialize<NetworkPowerSavingTransaction.Snapshot>(decrypted)
            ?? throw new InvalidOperationException("Adapter recovery snapshot is invalid.");
    }

    public async Task SaveAsync(NetworkPowerSavingTransaction.Snapshot snapshot)
    {
        var encrypted = dataProtectionService.Encrypt(JsonSerializer.SerializeToUtf8Bytes(snapshot));
        if (encrypted.Length == 0)
        {
            throw new InvalidOperationException("Adapter recovery snapshot encryption failed.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        await File.WriteAllBytesAsync(tempPath, encrypted);
        File.Move(tempPath, path, true);
    }

    public async Task MarkMutationStartedAsync(NetworkPowerSavingTransaction.Snapshot expected)
    {
        await RequireStoredAsync(expected);
        await SaveAsync(expected with { MutationStarted = true });
    }

    public async Task ClearAsync(NetworkPowerSavingTransaction.Snapshot expected)
    {
        await RequireStoredAsync(expected);
        File.Delete(path);
    }

    private async Task RequireStoredAsync(NetworkPowerSavingTransaction.Snapshot expected)
    {
        if (await LoadAsync() != expected)
        {
            throw new InvalidOperationException("The stored adapter recovery snapshot is not the expected one.");
        }
    }
}
#endif
