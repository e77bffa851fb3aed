/*
 * Runs three self-checks and returns 0 only when all pass; Check prints an OK or FOUT line for
 * each and counts an exception as 1. Two checks call CheckConsentGate on a HelpForm, once in
 * normal and once in preview mode. The third starts a session with the test-spawner argument and
 * requires that the process whose id appears in the marker file ends once the session is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace LorneLix {
    // Ingebouwde zelftest: de toestemmingspoort en het beëindigen van de hele hulpsessie.
    internal static class Tests {
        internal static int Run() {
            int failed = Check("Toestemmingspoort", () => { using (HelpForm form = new HelpForm(false)) form.CheckConsentGate(); })
                + Check("Toestemmingspoort in voorbeeld", () => { using (HelpForm form = new HelpForm(true)) form.CheckConsentGate(); })
                + Check("Hulpsessie stopt met kleinkind", SessionEndsWholeJob);
            return failed == 0 ? 0 : 1;
        }

        static int Check(string name, Action test) {
            try { test(); Console.WriteLine("OK    " + name); return 0; }
            catch (Exception error) { Console.WriteLine("FOUT  " + name + ": " + error.Message); return 1; }
        }

        static void SessionEndsWholeJob() {
            string folder = AppDomain.CurrentDomain.BaseDirectory, marker = Path.Combine(folder, "test-grandchild.txt");
            File.Delete(marker);
            Process grandchild;
            using (SessionProcess session = new SessionProcess(Application.ExecutablePath, "--process-test-spawner", folder)) {
                // Waits up to 100 × 100 ms, 10 seconds, for the marker; if it never appears,
                // ReadAllText below throws and the check fails.
                for (int i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
                Thread.Sleep(200);
                grandchild = Process.GetProcessById(int.Parse(File.ReadAllText(marker)));
                if (session.Process.HasExited || grandchild.HasExited) throw new Exception("De testprocessen liepen niet.");
            }
            if (!grandchild.WaitForExit(5000)) throw new Exception("Het kleinkind draait nog na het sluiten van de sessie.");
            File.Delete(marker);
        }
    }
}
