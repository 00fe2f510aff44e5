/*
 * Derives a device id by hashing several machine and account values with SHA-256, and builds a
 * readable Windows version string from the registry. Both registry reads catch any exception,
 * falling back to an empty MachineGuid or to the runtime's OS description.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WerWirdMillionaer.Licensing;

/// <summary>
/// Stable device id: SHA256 of machine name, user name, processor count, OS architecture and MachineGuid.
/// </summary>
public static class HardwareIdService
{
    public static string GetDeviceId()
    {
        var machineGuid = ReadMachineGuid();
        // The fields are joined with '|'. The user name is included, so two accounts on one
        // machine get different ids, and an unreadable MachineGuid leaves an empty last field
        // instead of failing.
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}|{RuntimeInformation.OSArchitecture}|{machineGuid}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // The 32-byte hash becomes 64 uppercase hex characters.
        return Convert.ToHexString(bytes);
    }

    /// <summary>Produktname inkl. Release, z. B. „Windows 11 Pro 24H2“.</summary>
    public static string GetOperatingSystemDescription()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = Convert.ToString(key?.GetValue("ProductName"));
            var release = Convert.ToString(key?.GetValue("DisplayVersion"));
            var build = Convert.ToString(key?.GetValue("CurrentBuildNumber"));
            if (!string.IsNullOrWhiteSpace(product))
            {
                // Example: ProductName "Windows 10 Pro", build 22631 and DisplayVersion "23H2"
                // give "Windows 11 Pro 23H2"; a build below 22000 keeps the product name as read.
                if (int.TryParse(build, out var buildNumber) && buildNumber >= 22000 &&
                    product.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                {
                    product = "Windows 11" + product["Windows 10".Length..];
                }

                return string.IsNullOrWhiteSpace(release) ? product : product + " " + release;
            }
        }
        catch
        {
            // Fallback below
        }

        // Used when the key or ProductName is missing or blank, or when reading the registry
        // throws.
        return RuntimeInformation.OSDescription.Trim();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
