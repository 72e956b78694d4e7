namespace Dramerio.Core.Models;

public sealed class ProtectedSettingsPayload
{
}
