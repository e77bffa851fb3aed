/*
 * Sets up the all-users client. Install copies the allowed release files from the running
 * program's folder into the fixed program folder, creates the Start shortcut, logs the result and
 * returns 0 or 1. ElevatedHelper runs the service executable with the runas verb and returns its
 * exit code. IsInstalledClient tells whether the running program is the copy in that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using JalraDex;

namespace LorneLix {
    // Installatie voor alle gebruikers: de vaste programmamap, de Start-snelkoppeling en de verhoogde helper.
    internal static class MachineInstallation {
        internal static bool IsInstalledClient {
            // Full paths are compared without regard to case, so differently written paths to the
            // same file match.
            get { return string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(ManagedConstants.ClientExecutable), StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Starts the service executable elevated, waits for it and returns its exit code.
        /// </summary>
        internal static int ElevatedHelper(string arguments) {
            using (Process helper = Process.Start(new ProcessStartInfo(ManagedConstants.Executable, arguments) { UseShellExecute = true, Verb = "runas" })) {
                helper.WaitForExit();
                return helper.ExitCode;
            }
        }

        internal static int Install() {
            try {
                Directory.CreateDirectory(ManagedConstants.Folder);
                foreach (string name in ReleaseTrust.AllowedFiles) {
                    string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                    // Allowed files missing beside the program are skipped; existing copies are
                    // overwritten.
                    if (File.Exists(source)) File.Copy(source, Path.Combine(ManagedConstants.Folder, name), true);
                }
                Shortcuts.Create();
                LocalData.Write("Klanthulp geïnstalleerd in " + ManagedConstants.Folder + ".");
                return 0;
            } catch (Exception error) {
                LocalData.Write("Installeren mislukt: " + error.Message);
                Console.Error.WriteLine("Installeren mislukt: " + error.Message);
                return 1;
            }
        }
    }
}
