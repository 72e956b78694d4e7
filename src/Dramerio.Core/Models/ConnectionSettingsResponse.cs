/*
 * JSON response wrapper whose single Payload property maps to "payload".
 */
using System.Text.Json.Serialization;

namespace Dramerio.Core.Models;

public sealed class ConnectionSettingsResponse
{
    [JsonPropertyName("payload")]
    public ProtectedSettingsPayload? Payload { get; set; }
}
