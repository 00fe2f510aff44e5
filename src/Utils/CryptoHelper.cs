/*
 * Stores a string on disk encrypted with Windows DPAPI and reads it back. The text is UTF-8
 * encoded, protected without extra entropy and written as raw bytes; reading reverses these steps.
 * Both calls default to LocalMachine scope, and a file must be read with the scope it was written
 * with.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WerWirdMillionaer.Utils
{
    public static class CryptoHelper
    {
        public static void ProtectStringToFile(string plaintext, string path, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));

            // Creates the parent folder if needed; a bare file name has no directory part and
            // skips this.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var data = Encoding.UTF8.GetBytes(plaintext);
            var protectedBytes = ProtectedData.Protect(data, null, scope);
            File.WriteAllBytes(path, protectedBytes);
            Log.Info("CryptoHelper: Protected data written to {0} (scope={1})", path, scope);
        }

        public static string UnprotectStringFromFile(string path, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Protected file not found", path);

            var protectedBytes = File.ReadAllBytes(path);
            // Throws CryptographicException when the data was protected under another scope, user
            // or machine.
            var unprotected = ProtectedData.Unprotect(protectedBytes, null, scope);
            var text = Encoding.UTF8.GetString(unprotected);
            Log.Info("CryptoHelper: Unprotected data read from {0} (scope={1})", path, scope);
            return text;
        }
    }
}
