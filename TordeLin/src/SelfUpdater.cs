/*
 * Copies the installer into a fresh temp folder, starts it from there, and shuts the app down, so
 * the installer runs from a copy outside the app directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace TordeLin
{
    internal static class SelfUpdater
    {
        public static void RunBootstrapper()
        {
            var tempPath = Path.Combine(Path.GetTempPath(), "TordeLinBootstrapper");
            try
            {
                // The recursive delete removes any earlier copy; only a missing folder is ignored,
                // and other errors such as a locked file propagate.
                Directory.Delete(tempPath, true);
            }
            catch (DirectoryNotFoundException)
            {
                // ignore if it doesn't exist
            }

            Directory.CreateDirectory(tempPath);

            File.Copy(Path.Combine(AppContext.BaseDirectory, "TordeLinInstaller.exe"), Path.Combine(tempPath, "TordeLinInstaller.exe"));

            Process.Start(
                new ProcessStartInfo
                {
                    FileName = Path.Combine(tempPath, "TordeLinInstaller.exe"),
                    WorkingDirectory = tempPath,
                    UseShellExecute = true
                }
            );

            // Shutdown follows the start request at once, without waiting for the installer.
            Application.Current.Shutdown();
        }
    }
}
