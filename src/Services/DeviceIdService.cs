/*
 * Builds a device identifier by hashing the upper-cased machine name and the registry MachineGuid
 * with SHA-256, returned as lowercase hex and kept after the first call on each instance.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MediaDuplicateFinder.Services;

/// <summary>
/// Постоянный идентификатор компьютера для привязки лицензии: хеш, а не сами имя и GUID.
/// </summary>
public sealed class DeviceIdService
{
    private string? _deviceId;

    public string GetDeviceId()
    {
        // Later calls return the cached value without touching the registry again.
        if (_deviceId is not null) return _deviceId;

        var source = Environment.MachineName.ToUpperInvariant() + "|" + ReadMachineGuid();
        _deviceId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        return _deviceId;
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a missing value or a read error yields an empty string, so the ID
            // then depends on the machine name alone.
            return key?.GetValue("MachineGuid") as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
