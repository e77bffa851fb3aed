/*
 * Runs the service executable in one of five modes chosen by exact arguments, returning 0 on
 * success, 1 on failure and 2 for anything else. Install records the owner, the version and two
 * flags under one HKLM key and then starts the broker. Remove asks first, then takes down the
 * agent, broker, shortcuts, key and files. Update checks a release folder and starts the update
 * service from it. That service's thread runs ApplyUpdate: it checks the folder again, raises
 * Updating while the broker is stopped and the files are copied, then unregisters itself.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalraDex {
    // Controleert de installatie en voert installeren, verwijderen en bijwerken uit.
    internal static class Installer {
        /// <summary>
        /// Compares the lowercase hex, without BitConverter's dashes, to hash exactly, so hash must
        /// be 64 lowercase hex digits; an uppercase one never matches. A missing file throws from
        /// File.OpenRead.
        /// </summary>
        internal static void VerifyHash(string path, string hash) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != hash)
                    throw new InvalidDataException("Een beheerbestand wijkt af: " + Path.GetFileName(path));
        }

        internal static void ValidateTree() {
            if (!File.Exists(ManagedConstants.Executable)) throw new FileNotFoundException("De beheerinstallatie ontbreekt.", ManagedConstants.Executable);
            CheckTree(ManagedConstants.Folder);
        }

        static void CheckTree(string path) {
            // Checked before descending, so a redirected folder is never listed; GetAttributes
            // works on files and folders alike.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("De beheerinstallatie is doorverwezen: " + path);
            if (Directory.Exists(path)) foreach (string entry in Directory.GetFileSystemEntries(path)) CheckTree(entry);
        }

        // --install <SID>: de verhoogde helper van de klantapp.
        internal static int Install(string sid) {
            try {
                // Only an account SID passes, so a group SID is refused; either way nothing is
                // written and Fail returns 1.
                if (!new SecurityIdentifier(sid).IsAccountSid()) throw new ArgumentException("Geen gebruikersaccount: " + sid);
                // CreateSubKey opens an existing key, so a repeated install overwrites the owner
                // and resets both flags to 0.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ManagedConstants.Registry)) {
                    key.SetValue("OwnerSid", sid, RegistryValueKind.String);
                    key.SetValue("Version", ManagedConstants.Version, RegistryValueKind.String);
                    key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                    key.SetValue("Updating", 0, RegistryValueKind.DWord);
                }
                ServiceNative.Install();
                StartBroker();
                ServiceLog.Write("Beheerdienst geïnstalleerd en gestart voor eigenaar " + sid + ".");
                return 0;
            } catch (Exception error) { return Fail("Installeren van de beheerdienst mislukt: ", error); }
        }

        // --remove: het verwijdervenster dat Mijn installatie opent.
        internal static int Remove() {
            // No is the default; any answer but Yes returns 1 before anything changes.
            if (MessageBox.Show("QuaveRia Hulp op afstand (klant) en het vaste klantbeheer van deze computer verwijderen?", "QuaveRia verwijderen",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 1;
            try {
                ServiceNative.StopAgent();
                ServiceNative.RemoveAgent();
                // The broker steps run only when ExistsAndValidate returns true; the agent steps
                // above run regardless.
                if (ServiceNative.ExistsAndValidate()) { StopBroker(); ServiceNative.Remove(); }
                Shortcuts.Remove();
                Registry.LocalMachine.DeleteSubKeyTree(ManagedConstants.Registry, false);
                // The running executable cannot be deleted on Windows, so it goes at the next restart.
                string self = Path.GetFullPath(ManagedConstants.Executable);
                // Only files are deleted and folders stay; the first file that can't be deleted
                // throws and leaves the rest.
                if (Directory.Exists(ManagedConstants.Folder))
                    foreach (string file in Directory.GetFiles(ManagedConstants.Folder, "*", SearchOption.AllDirectories))
                        if (string.Equals(Path.GetFullPath(file), self, StringComparison.OrdinalIgnoreCase)) ServiceNative.DeleteAtReboot(file);
                        else File.Delete(file);
                MessageBox.Show("QuaveRia is verwijderd. De laatste bestanden verdwijnen na een herstart.", "QuaveRia verwijderen");
                return 0;
            } catch (Exception error) {
                MessageBox.Show("Verwijderen is niet gelukt: " + error.Message, "QuaveRia verwijderen");
                return Fail("Verwijderen mislukt: ", error);
            }
        }

        // --update <map>: alleen een door QuaveRia ondertekende release start de updatedienst.
        internal static int Update(string folder) {
            try {
                // VerifyFolder throws on a refused release, so no service starts; the path is made
                // absolute against this process's current folder.
                ReleaseTrust.VerifyFolder(folder);
                ServiceNative.StartUpdate(Path.Combine(Path.GetFullPath(folder), "QuaveRiaBeheerDienst.exe"));
                ServiceLog.Write("Updatedienst gestart vanuit " + folder + ".");
                return 0;
            } catch (Exception error) { return Fail("Update geweigerd: ", error); }
        }

        // --update-service: de eigen map is de release; die wordt opnieuw gecontroleerd.
        internal static void ApplyUpdate() {
            string release = AppDomain.CurrentDomain.BaseDirectory;
            try {
                // BaseDirectory is the release folder Update started this executable from;
                // checking it again here also refuses files changed since then.
                ReleaseManifest manifest = ReleaseTrust.VerifyFolder(release);
                SetValue("Updating", 1, RegistryValueKind.DWord);
                try {
                    StopBroker();
                    // Only names in the manifest are copied, each overwriting its target. A failed
                    // copy leaves earlier files replaced and Version unchanged, since Version is
                    // written after the last copy.
                    foreach (string name in manifest.Files.Keys) File.Copy(Path.Combine(release, name), Path.Combine(ManagedConstants.Folder, name), true);
                    SetValue("Version", manifest.Version, RegistryValueKind.String);
                } finally { SetValue("Updating", 0, RegistryValueKind.DWord); StartBroker(); }
                ServiceLog.Write("Klantbeheer bijgewerkt naar versie " + manifest.Version + ".");
            } catch (Exception error) { Fail("Bijwerken mislukt: ", error); }
            finally {
                // Runs even when the release was refused; a failure here is only logged.
                try { ServiceNative.RemoveUpdateRegistration(); } catch (Exception error) { Fail("Updatedienst niet verwijderd: ", error); }
            }
        }

        /// <summary>
        /// OpenSubKey never creates the key, so missing settings throw instead of being made anew.
        /// </summary>
        static void SetValue(string name, object value, RegistryValueKind kind) {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ManagedConstants.Registry, true)) {
                if (key == null) throw new InvalidOperationException("Beheerinstellingen ontbreken.");
                key.SetValue(name, value, kind);
            }
        }

        static void StartBroker() { SetBroker(ServiceControllerStatus.Running); }
        static void StopBroker() { SetBroker(ServiceControllerStatus.Stopped); }

        /// <summary>
        /// Does nothing when the broker already has the wanted status; otherwise WaitForStatus
        /// throws if that status isn't reached within 30 seconds.
        /// </summary>
        static void SetBroker(ServiceControllerStatus wanted) {
            using (ServiceController broker = new ServiceController(ManagedConstants.Service)) {
                if (broker.Status == wanted) return;
                if (wanted == ServiceControllerStatus.Running) broker.Start(); else broker.Stop();
                broker.WaitForStatus(wanted, TimeSpan.FromSeconds(30));
            }
        }

        static int Fail(string what, Exception error) {
            ServiceLog.Write(what + error.Message);
            Console.Error.WriteLine(what + error.Message);
            return 1;
        }
    }

    // De aparte updatedienst; hij meldt zich af zodra het bijwerken klaar is.
    internal sealed class UpdateService : ServiceBase {
        internal UpdateService() { ServiceName = ServiceNative.UpdateServiceName; AutoLog = false; }
        /// <summary>
        /// Runs on a background thread so OnStart returns at once; Stop ends the service when
        /// ApplyUpdate returns.
        /// </summary>
        protected override void OnStart(string[] args) { new Thread(delegate () { Installer.ApplyUpdate(); Stop(); }) { IsBackground = true }.Start(); }
    }

    internal static class ServiceProgram {
        [STAThread]
        static int Main(string[] args) {
            // Argument counts must match exactly: --install without a SID has one argument and
            // gets 2.
            if (args.Length == 1 && args[0] == "--service") { ServiceBase.Run(new BrokerService()); return 0; }
            if (args.Length == 1 && args[0] == "--update-service") { ServiceBase.Run(new UpdateService()); return 0; }
            if (args.Length == 2 && args[0] == "--install") return Installer.Install(args[1]);
            if (args.Length == 2 && args[0] == "--update") return Installer.Update(args[1]);
            if (args.Length == 1 && args[0] == "--remove") return Installer.Remove();
            return 2;
        }
    }
}
