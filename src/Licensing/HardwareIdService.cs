/*
 * Builds a device ID by hashing machine, user and registry values, and an operating system
 * description from the Windows registry with a runtime fallback.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace WerWirdMillionaer.Licensing
{
    public static class HardwareIdService
    {
        /// <summary>
        /// The five values are joined with "|" and hashed with SHA-256, giving 64 uppercase hex
        /// characters. Any change, such as another user name or processor count, yields a different
        /// ID. An unreadable MachineGuid adds an empty last field instead of failing.
        /// </summary>
        public static string GetDeviceId()
        {
            string machineGuid = ReadMachineGuid();
            string seed = string.Join("|", new[]
            {
                Environment.MachineName,
                Environment.UserName,
                Environment.ProcessorCount.ToString(),
                RuntimeInformation.OSArchitecture.ToString(),
                machineGuid
            });

            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Marketing OS name + real Windows build (Win11-aware on 22000+).
        /// Example: «Windows 11 Pro 23H2».
        /// </summary>
        public static string GetOperatingSystemDescription()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                string productName = Convert.ToString(key?.GetValue("ProductName")) ?? string.Empty;
                string displayVersion = Convert.ToString(key?.GetValue("DisplayVersion")) ?? string.Empty;
                string build = Convert.ToString(key?.GetValue("CurrentBuildNumber")) ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(productName))
                {
                    // A Windows 10 product name on build 22000 or higher is renamed. For example,
                    // "Windows 10 Pro" on build 22631 becomes "Windows 11 Pro", and the display
                    // version is then appended after a space.
                    if (int.TryParse(build, out int buildNumber) &&
                        buildNumber >= 22000 &&
                        productName.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase))
                    {
                        productName = "Windows 11" + productName["Windows 10".Length..];
                    }

                    return string.IsNullOrWhiteSpace(displayVersion)
                        ? productName
                        : $"{productName} {displayVersion}";
                }
            }
            catch
            {
                ;
            }

            // Used when the registry cannot be read or has no product name.
            return RuntimeInformation.OSDescription.Trim();
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography");
                return Convert.ToString(key?.GetValue("MachineGuid")) ?? string.Empty;
            }
            catch
            {
                // Any registry error becomes an empty GUID, so GetDeviceId still returns a hash.
                return string.Empty;
            }
        }
    }
}
