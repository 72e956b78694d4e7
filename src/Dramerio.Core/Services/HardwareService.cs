/*
 * Produces a machine identifier and a few environment facts from WMI queries on Windows.
 * GetHardwareId first tries a legacy-compatible id built from disk, board, processor and model
 * values. Only if that yields null does it fall back to a SHA-256 hash of the processor, disk and
 * board serials. GetWmiProperty turns each lookup failure into the text "UNKNOWN" instead of an
 * exception, and off Windows fixed values are returned without querying WMI.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Dramerio.Core.Services
{
    public class HardwareService : IHardwareService
    {
        private readonly ILogger<HardwareService> _logger;

        public HardwareService(ILogger<HardwareService> logger)
        {
            _logger = logger;
        }

        public string GetHardwareId()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "LINUX-DEV-ENV-HWID";
            }

            try
            {
                // Any non-null legacy result wins, so the hashed id below is used only when the
                // legacy path yields null.
                var legacyCompatibleId = GetLegacyCompatibleId();
                if (legacyCompatibleId is not null)
                {
                    return legacyCompatibleId;
                }

                var cpuId = GetWmiProperty("Win32_Processor", "ProcessorId");
                var diskId = GetWmiProperty("Win32_DiskDrive", "SerialNumber");
                var mbId = GetWmiProperty("Win32_BaseBoard", "SerialNumber");

                // A part that could not be read is the literal "UNKNOWN", so a hash is still
                // produced. If every query fails, the input is "UNKNOWN-UNKNOWN-UNKNOWN", which
                // gives the same 64-character lowercase hex id on every such machine.
                var combo = $"{cpuId}-{diskId}-{mbId}";
                
                using var sha256 = SHA256.Create();
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combo));
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to generate Hardware ID");
                return "UNKNOWN-HWID";
            }
        }

        private string? GetLegacyCompatibleId()
        {
            try
            {
                // Only the row tagged as physical drive 0 contributes a serial. string.Concat
                // joins all returned rows with no separator, so two processors reporting "A" and
                // "B" give "AB".
                var diskSerial = string.Concat(ReadWmiRows(
                    "SELECT SerialNumber, Tag FROM Win32_PhysicalMedia",
                    row => string.Equals(row["Tag"]?.ToString(), @"\\.\PHYSICALDRIVE0", StringComparison.OrdinalIgnoreCase)
                        ? row["SerialNumber"]?.ToString()
                        : null));
                var motherboardProduct = string.Concat(ReadWmiRows(
                    "SELECT Product FROM Win32_BaseBoard",
                    row => row["Product"]?.ToString()));
                var processorId = string.Concat(ReadWmiRows(
                    "SELECT ProcessorId FROM Win32_Processor",
                    row => row["ProcessorId"]?.ToString()));
                var computerModel = string.Concat(ReadWmiRows(
                    "SELECT Model FROM Win32_ComputerSystem",
                    row => row["Model"]?.ToString()));

                return LegacyHardwareId.Compute(diskSerial, motherboardProduct, processorId, computerModel, GetAnsiEncoding());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Legacy-compatible hardware id unavailable; using the standard id.");
                return null;
            }
        }

        /// <summary>
        /// The iterator is lazy, so the WMI query actually runs while string.Concat enumerates it,
        /// inside the caller's try block. Rows whose selected value is null are skipped.
        /// </summary>
        private static IEnumerable<string> ReadWmiRows(string query, Func<ManagementBaseObject, string?> select)
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var row in searcher.Get())
            {
                var value = select(row);
                if (value is not null) yield return value;
            }
        }

        private static Encoding GetAnsiEncoding()
        {
            try
            {
                // Registering the code-pages provider makes Windows ANSI code pages such as 1252
                // available on .NET; if the lookup still fails, ASCII is used.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
            }
            catch
            {
                return Encoding.ASCII;
            }
        }

        public string GetOsVersion()
        {
            return Environment.OSVersion.ToString();
        }

        public bool IsVirtualMachine()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            try
            {
                var model = GetWmiProperty("Win32_ComputerSystem", "Model");
                var manufacturer = GetWmiProperty("Win32_ComputerSystem", "Manufacturer");

                // The "UNKNOWN" placeholder matches none of these substrings, so a failed query
                // reports a physical machine.
                if (model.ToLower().Contains("virtual") || 
                    manufacturer.ToLower().Contains("vmware") || 
                    model.ToLower().Contains("qemu"))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        private string GetWmiProperty(string className, string propertyName)
        {
            try
            {
                // Returns only the first non-empty value, trimmed; on a machine with several
                // disks, that is whichever row WMI lists first.
                using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
                foreach (var obj in searcher.Get())
                {
                    var value = obj[propertyName]?.ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to get WMI property {Class}.{Property}", className, propertyName);
            }
            return "UNKNOWN";
        }
    }
}
