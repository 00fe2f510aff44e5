/*
 * Entry point that first tries to restore the executable from a leftover .old copy after an
 * interrupted self-update, then constructs and runs the WPF application. Any exception during
 * startup or the run is reported in an error message box. A failure to show that box is swallowed,
 * so Main still returns.
 */
using System;
using System.IO;
using System.Windows;

namespace WerWirdMillionaer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                TryRecoverFromInterruptedUpdate(AppContext.BaseDirectory);
                var app = new App();
                app.Run();
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox.Show(
                        "Die Anwendung konnte nicht gestartet werden:\n\n" + ex.Message,
                        "Wer wird Millionär 2026 Edition",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch
                {
                    // keine UI verfuegbar
                }
            }
        }

        /// <summary>
        /// Selbst-Update ersetzt die exe per rename: .exe -> .exe.old. Fehlt die exe
        /// danach oder ist sie offensichtlich unvollstaendig, wird die letzte Version
        /// aus .exe.old wiederhergestellt.
        /// </summary>
        private static void TryRecoverFromInterruptedUpdate(string appDir)
        {
            try
            {
                var exePath = Path.Combine(appDir, "WerWirdMillionaer.exe");
                var oldPath = exePath + ".old";

                // Case one: the exe is missing but the backup exists, so the backup is moved back
                // under the exe name.
                if (!File.Exists(exePath) && File.Exists(oldPath))
                {
                    File.Move(oldPath, exePath, overwrite: true);
                    return;
                }

                // Case two: an exe smaller than 10,000 bytes counts as an incomplete write and is
                // overwritten by the backup. Without a backup, both files stay as they are.
                if (File.Exists(exePath) && new FileInfo(exePath).Length < 10_000 && File.Exists(oldPath))
                    File.Move(oldPath, exePath, overwrite: true);
            }
            catch
            {
                // Recovery ist best-effort
            }
        }
    }
}
