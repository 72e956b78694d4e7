#if WINDOWS
namespace Dramerio.Core.Services;

internal sealed class NetworkPowerSavingTransaction(
    NetworkPowerSavingTransaction.IPlatform platform,
    NetworkPowerSavingTransaction.IJournal journal)
{
    private readonly SemaphoreSlim gate = new(1, 1);

    internal sealed record Identity(string AdapterId, string ClassPath, string DeviceInstance,
        string DriverFingerprint, string MetadataFingerprint);

    internal sealed record Value(bool Exists, string? Text = null, int? Number = null)
    {
        internal void Validate()
        {
            if (!Exists && Text is null && Number is null)
                return;
            if (Exists && Number is null && Text is "0" or "1")
                return;
            if (Exists && Text is null && Number is 0 or 1)
                return;
            throw new InvalidOperationException("Invalid captured adapter property.");
        }
    }

    internal sealed record Observation(Identity Identity, Value Value, bool Qualified);

    internal sealed record Snapshot(int Version, Identity Identity, Value Original,
        bool MutationStarted = false);

    internal interface IJournal
    {
        IDisposable AcquireLease();
        Task<Snapshot?> LoadAsync();
        Task SaveAsync(Snapshot snapshot);
        Task MarkMutationStartedAsync(Snapshot expected);
        Task ClearAsync(Snapshot expected);
    }

    internal interface IPlatform
    {
        Task<Observation> ReadAsync(string adapterId);
        Task WriteAsync(Identity expectedIdentity, Value value);
        Task RestartAndVerifyAsync(Identity expectedIdentity);
    }

    internal async Task ApplyAsync(string adapterId, bool networkInterruptionConfirmed)
    {
        RequireConfirmation(networkInterruptionConfirmed);
        if (!Guid.TryParse(adapterId, out var id) || id == Guid.Empty)
            throw new InvalidOperationException("Invalid adapter selection.");

        await gate.WaitAsync();
        try
        {
            using var lease = journal.AcquireLease();
            var saved = await journal.LoadAsync();
            if (saved is not null)
                Validate(saved);
            var current = await platform.ReadAsync(adapterId);
            Validate(current);
            if (Guid.Parse(current.Identity.AdapterId) != id)
                throw new InvalidOperationException("The platform returned another adapter.");

            if (saved is null)
            {
                saved = new Snapshot(1, current.Identity, current.Value);
                await journal.SaveAsync(saved);
            }
            else
            {
                RequireSame(saved.Identity, current.Identity);
            }

            if (!saved.MutationStarted && saved.Original != current.Value)
                throw new InvalidOperationException("The unused adapter baseline changed.");

            var recaptured = await platform.ReadAsync(adapterId);
            Validate(recaptured);
            RequireSame(saved.Identity, recaptured.Identity);
            if (current.Value != recaptured.Value)
                throw new InvalidOperationException("Adapter property changed during capture.");

            var disabled = saved.Original.Number is null
                ? new Value(true, "0", null)
                : new Value(true, null, 0);
            if (!saved.MutationStarted)
                await journal.MarkMutationStartedAsync(saved);
            await platform.WriteAsync(saved.Identity, disabled);
            await platform.RestartAndVerifyAsync(saved.Identity);
            await VerifyAsync(saved.Identity, disabled);
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task RestoreAsync(bool networkInterruptionConfirmed)
    {
        RequireConfirmation(networkInterruptionConfirmed);
        await gate.WaitAsync();
        try
        {
            using var lease = journal.AcquireLease();
            var saved = await journal.LoadAsync()
                ?? throw new InvalidOperationException("Adapter recovery snapshot is missing.");
            Validate(saved);
            if (!saved.MutationStarted)
            {
                await journal.ClearAsync(saved);
                return;
            }

            var current = await platform.ReadAsync(saved.Identity.AdapterId);
            Validate(current);
            RequireSame(saved.Identity, current.Identity);
            await platform.WriteAsync(saved.Identity, saved.Original);
            await platform.RestartAndVerifyAsync(saved.Identity);
            await VerifyAsync(saved.Identity, saved.Original);
            await journal.ClearAsync(saved);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task VerifyAsync(Identity expected, Value value)
    {
        var observed = await platform.ReadAsync(expected.AdapterId);
        Validate(observed);
        RequireSame(expected, observed.Identity);
        if (observed.Value != value)
            throw new InvalidOperationException("Adapter property verification failed.");
    }

    private static void Validate(Snapshot snapshot)
    {
        if (snapshot.Version != 1)
            throw new InvalidOperationException("Unsupported adapter recovery snapshot.");
        Validate(snapshot.Identity);
        snapshot.Original.Validate();
    }

    private static void Validate(Observation observation)
    {
        Validate(observation.Identity);
        observation.Value.Validate();
        if (!observation.Qualified)
            throw new InvalidOperationException("Adapter property is not qualified.");
    }

    private static void Validate(Identity identity)
    {
        const string expectedPrefix =
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}\";
        if (!Guid.TryParse(identity.AdapterId, out var id) || id == Guid.Empty ||
            !identity.ClassPath.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase) ||
            identity.ClassPath.Length != expectedPrefix.Length + 4 ||
            identity.ClassPath[expectedPrefix.Length..].Any(static c => c is < '0' or > '9') ||
            string.IsNullOrWhiteSpace(identity.DeviceInstance) ||
            string.IsNullOrWhiteSpace(identity.DriverFingerprint) ||
            string.IsNullOrWhiteSpace(identity.MetadataFingerprint))
            throw new InvalidOperationException("Invalid adapter recovery identity.");
    }

    private static void RequireSame(Identity expected, Identity actual)
    {
        if (expected != actual)
            throw new InvalidOperationException("Adapter or driver identity changed.");
    }

    private static void RequireConfirmation(bool confirmed)
    {
        if (!confirmed)
            throw new InvalidOperationException("Network interruption confirmation is required.");
    }
}
#endif
