using System.Security.Cryptography;
using System.Text;

namespace Dramerio.Core.Services
{
    /// <summary>
    /// The hardware id of earlier releases: a hash of the disk serial, motherboard product, processor id and
    /// computer model, read in the machine's ANSI code page.
    /// </summary>
    internal static class LegacyHardwareId
    {
        internal static string? Compute(
            string? diskSerial,
            string? motherboardProduct,
            string? processorId,
            string? computerModel,
            Encoding ansiEncoding)
        {
            var parts = new[] { diskSerial, motherboardProduct, processorId, computerModel }
                .Select(part => (part ?? string.Empty).Trim())
                .ToArray();
            if (parts.All(part => part.Length == 0))
            {
                return null;
            }

            var hash = SHA256.HashData(ansiEncoding.GetBytes(string.Join("|", parts)));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
