/*
 * Main reads at most one command-line switch and either runs the machine installer, one of two
 * helper processes for tests, the self-tests, or the help window, which only one instance per
 * logon session can open. The static Temporary flag is set in Main and read by the other classes:
 * it picks the agent verb, moves local data next to the executable, and blocks the startup entry.
 * Main must set it before those classes are used. VerifiedFiles checks the agent and its settings
 * file before launch arguments are built, and LocalData keeps a log of the newest 200 lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorneLix {
    internal static class Program {
        internal static bool Testing, PreviewManaged, Temporary;

        [STAThread]
        private static int Main(string[] args) {
            // Each switch counts only as the sole argument; with two or more arguments nothing
            // matches and Main returns 2 further down.
            if (args.Length == 1 && args[0] == "--install-machine") { return MachineInstallation.Install(); }
            if (args.Length == 1 && args[0] == "--process-test-child") { Thread.Sleep(30000); return 0; }
            // The spawner starts a child that sleeps 30 seconds and writes that child's process id
            // to test-grandchild.txt beside the executable, then sleeps 30 seconds itself.
            if (args.Length == 1 && args[0] == "--process-test-spawner") {
                using (Process grandchild = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--process-test-child") { UseShellExecute = false, CreateNoWindow = true })) {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-grandchild.txt"), grandchild.Id.ToString());
                    Thread.Sleep(30000);
                }
                return 0;
            }
            // Testing and Temporary are set before Tests.Run so that code reading these statics
            // during the tests sees test mode.
            if (args.Length == 1 && (args[0] == "--self-test" || args[0] == "--self-test-temporary")) {
                Testing = true;
                Temporary = args[0] == "--self-test-temporary";
                return Tests.Run();
            }
            PreviewManaged = args.Length == 1 && args[0] == "--preview-managed";
            bool preview = PreviewManaged || (args.Length == 1 && args[0] == "--preview");
            bool runMode = args.Length == 1 && args[0] == "--startup";
            Temporary = args.Length == 1 && args[0] == "--temporary";
            // Exit code 2 covers any argument that is not one of the known switches.
            if (args.Length != 0 && !preview && !runMode && !Temporary) { return 2; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The mutex is requested as initially owned under a Local\ name, so the check is per
            // logon session; a second launch shows the notice and exits with 0.
            using (Mutex single = new Mutex(true, @"Local\QuaveRiaKlanthulp-1", out bool firstInstance)) {
                if (!firstInstance) {
                    MessageBox.Show("QuaveRia Hulp op afstand is al geopend. Open het bestaande venster via de taakbalk.", "QuaveRia Hulp op afstand");
                    return 0;
                }
                Application.Run(new HelpForm(preview));
            }
            return 0;
        }
    }

    internal static class VerifiedFiles {
        public const string AgentName = "QuaveRia-Klanthulp-Windows-x64.exe";
        public const string AgentHash = "50de90d3c2c263b00b9ee423a35e80e7b65d37d5e75bf72cb87017a12a7af6cc";
        public const string ConfigName = "QuaveRia-Klanthulp-Windows-x64.msh";

        /// <summary>
        /// Returns 64 lowercase hex characters without dashes, the same form as the stored
        /// constants, so a plain string comparison works.
        /// </summary>
        public static string Hash(string path) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Both hashes are checked before the settings are parsed. A missing file makes
        /// File.OpenRead throw instead of returning a mismatch.
        /// </summary>
        public static void Check(string basePath) {
            if (Hash(Path.Combine(basePath, AgentName)) != AgentHash) { throw new InvalidDataException("Het hulpbestand wijkt af. Installeer de app opnieuw via de officiële QuaveRia-downloadpagina."); }
            if (Hash(Path.Combine(basePath, ConfigName)) != "4c31cbc9ccfed01cb348f397e559e773224e536f14543fcb35e540b5a5afba7b") { throw new InvalidDataException("De verbindingsinstellingen wijken af. Installeer de app opnieuw via de officiële QuaveRia-downloadpagina."); }
            string configText = File.ReadAllText(Path.Combine(basePath, ConfigName));
            bool tls = false, installFlags = false;
            // Carriage returns are stripped so CRLF lines compare exactly. A repeated key passes
            // if every copy holds the accepted value.
            foreach (string line in configText.Replace("\r", "").Split('\n')) {
                if (line.StartsWith("MeshServer=", StringComparison.Ordinal)) {
                    if (line != "MeshServer=wss://remote-support.example:443/agent.ashx") { throw new InvalidDataException("Onverwacht hulpserveradres."); }
                    tls = true;
                }
                if (line.StartsWith("InstallFlags=", StringComparison.Ordinal)) {
                    if (line != "InstallFlags=1") { throw new InvalidDataException("Onverwachte installatie-instelling."); }
                    installFlags = true;
                }
            }
            // A file lacking either key fails here even though its hash matched.
            if (!tls || !installFlags) { throw new InvalidDataException("Verbindingsinstellingen ontbreken."); }
        }

        /// <summary>
        /// For example, parentPid 1234 outside temporary mode gives "run --configUsesCWD=1
        /// --disableUpdate=1 --hideConsole=1 --LocalConsent=56 --exitPID=1234"; temporary mode
        /// swaps "run" for "connect".
        /// </summary>
        public static string Arguments(int parentPid) {
            return (Program.Temporary ? "connect" : "run") + " --configUsesCWD=1 --disableUpdate=1 --hideConsole=1 --LocalConsent=56 --exitPID=" + parentPid;
        }
    }

    internal static class LocalData {
        public static string Root {
            get { return Program.Temporary ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session-data") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaveRia", "Klanthulp"); }
        }
        public static string Agent { get { return Path.Combine(Root, "agent"); } }
        public static string Log { get { return Path.Combine(Root, "gebruik.log"); } }

        /// <summary>
        /// The whole log is read and rewritten on each call: with 201 lines, RemoveRange(0, 1)
        /// drops the oldest. IO and access errors are swallowed so logging cannot fail the caller;
        /// other exceptions still propagate.
        /// </summary>
        public static void Write(string message) {
            try {
                Directory.CreateDirectory(Root);
                var lines = File.Exists(Log) ? new List<string>(File.ReadAllLines(Log)) : new List<string>();
                lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message);
                if (lines.Count > 200) { lines.RemoveRange(0, lines.Count - 200); }
                File.WriteAllLines(Log, lines.ToArray(), System.Text.Encoding.UTF8);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Reads the 64-bit uninstall entry's InstallLocation. It returns null when the key is
        /// absent or any exception occurs, and an empty string when the value is missing. Trim
        /// removes NUL characters at either end.
        /// </summary>
        public static string LegacyFolder() {
            try {
                using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\vivaremote")) {
                    return key == null ? null : Convert.ToString(key.GetValue("InstallLocation")).Trim('\0');
                }
            } catch { return null; }
        }
    }

    internal static class StartupSetting {
        private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "QuaveRiaKlanthulp";
        /// <summary>
        /// Counts as on only when the stored value equals the exact current command, so a moved
        /// executable reads as off.
        /// </summary>
        public static bool Enabled {
            get {
                if (Program.Temporary) { return false; }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) return key != null && Convert.ToString(key.GetValue(Name)) == Command;
            }
        }
        private static string Command { get { return "\"" + Application.ExecutablePath + "\" --startup"; } }
        /// <summary>
        /// Temporary mode throws before the registry is touched. Deleting passes false, so a
        /// missing value does not throw; the log line is written only after the registry change
        /// succeeds.
        /// </summary>
        public static void Set(bool enabled) {
            if (Program.Temporary) { throw new InvalidOperationException("Tijdelijke klanthulp kan niet met Windows worden gestart. Kies Installeren wanneer u de app wilt bewaren."); }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) {
                if (enabled) key.SetValue(Name, Command, RegistryValueKind.String);
                else key.DeleteValue(Name, false);
            }
            LocalData.Write(enabled ? "App starten met Windows: aangezet. Vast beheer volgt de aparte lokale beheerkeuze." : "App starten met Windows: uitgezet door gebruiker.");
        }
    }
}
