/*
 * Tests the client at two levels. Whole runs of LorneLix.exe under a Machine fixture are checked
 * through their exit codes, output, log lines and registry values, while HelpForm, Program and
 * helper classes are driven in-process. Private fields are read or set by reflection through Field
 * or GetField, All searches the whole control tree, and Settle lets the form handle queued
 * messages. Program.Temporary and Program.PreviewManaged are static, so each test that sets one
 * puts it back in a finally block for the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalraDex;
using LorneLix;
using Microsoft.Win32;
using Xunit;

namespace QuaveRia.Tests {
    // The client, LorneLix.exe: one test a job, then the rules they rest on.
    public class ClientTests {
        /// <summary>
        /// GetField returns null for an unknown name, which ends in a NullReferenceException; a
        /// wrong T throws at the cast.
        /// </summary>
        static T Field<T>(object target, string name) { return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target); }
        /// <summary>
        /// Yields each child followed by its own descendants, depth first; the parent itself is not
        /// included.
        /// </summary>
        static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child))); }
        /// <summary>
        /// Twenty rounds of DoEvents with a 20 ms sleep, about 400 ms in all.
        /// </summary>
        static void Settle(Form form) { for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); } }

        [Fact]
        public void MainWindowOpensOnceAndASecondStartShowsTheNotice() {
            using (Machine machine = new Machine())
            using (Process first = Process.Start(new ProcessStartInfo(Path.Combine(Machine.Bin, "LorneLix.exe")) { UseShellExecute = false })) {
                try {
                    // False here means the first instance is still open after 4 seconds.
                    Assert.False(first.WaitForExit(4000));
                    // The second start runs on its own task because it doesn't finish until its
                    // notice window is clicked; it must exit with 0 and leave the first one
                    // running.
                    Task<int> second = Task.Run(() => { string output; return machine.Run(Path.Combine(Machine.Bin, "LorneLix.exe"), "--startup", out output); });
                    machine.Click("QuaveRia Hulp op afstand", 0);
                    Assert.Equal(0, second.Result);
                    Assert.False(first.HasExited);
                } finally { first.Kill(); }
            }
        }

        [Theory]
        [InlineData("--unknown")]
        [InlineData("--preview", "--temporary")]
        public void OtherArgumentsExitWithTwoBeforeAnyWindow(params string[] arguments) {
            // Program.Main is not public, so it is called by reflection; an unknown option and
            // preview combined with temporary both return 2.
            MethodInfo main = typeof(HelpForm).Assembly.GetType("LorneLix.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(2, main.Invoke(null, new object[] { arguments }));
        }

        [Fact]
        public void PreviewShowsManagedAccessOnAndConnectsNothing() {
            // Preview must show managed access as on and the no-connection notice, and leave the
            // tray field null.
            Program.PreviewManaged = true;
            try {
                using (HelpForm form = new HelpForm(true)) {
                    form.Show(); Settle(form);
                    Assert.Contains(All(form), control => control.Text == "Onbeheerde toegang: AAN");
                    Assert.Contains(All(form), control => control.Text == "Voorbeeld — er wordt geen verbinding gemaakt.");
                    Assert.Null(Field<NotifyIcon>(form, "tray"));
                }
            } finally { Program.PreviewManaged = false; }
        }

        [Fact]
        public void TemporaryUseKeepsDataBesideTheExeAndRefusesStartWithWindows() {
            Program.Temporary = true;
            try {
                // Temporary data goes to session-data beside the test binaries, turning on start
                // with Windows throws and leaves it off, and the title ends with tijdelijk.
                Assert.Equal(Path.Combine(Machine.Bin, "session-data"), LocalData.Root);
                Assert.Throws<InvalidOperationException>(() => StartupSetting.Set(true));
                Assert.False(StartupSetting.Enabled);
                using (HelpForm form = new HelpForm(false)) Assert.EndsWith("tijdelijk", form.Text);
            } finally { Program.Temporary = false; }
        }

        [Fact]
        public void StartHelpEndsInTheVerifiedFilesRefusal() {
            // These files are not the verified release files, so starting help must fail at the
            // check. The status text, the last log line naming InvalidDataException and a null
            // session field all show it.
            string agent = Path.Combine(Machine.Bin, VerifiedFiles.AgentName), config = Path.Combine(Machine.Bin, VerifiedFiles.ConfigName);
            File.WriteAllText(agent, "stand-in agent");
            File.WriteAllText(config, "MeshServer=wss://remote-support.example:443/agent.ashx\nInstallFlags=1\n");
            Program.Temporary = true;
            try {
                using (Machine machine = new Machine())
                using (HelpForm form = new HelpForm(false)) {
                    form.Show(); Settle(form);
                    All(form).OfType<CheckBox>().First().Checked = true;
                    // Started before PerformClick so that a window opened during the click can be
                    // answered while PerformClick is still running.
                    Task click = Task.Run(() => machine.Click("QuaveRia Hulp op afstand", 0));
                    All(form).OfType<Button>().First(button => button.Text == "Start hulp").PerformClick();
                    click.Wait();
                    Assert.Contains(All(form), control => control.Text.StartsWith("Starten is niet gelukt."));
                    Assert.EndsWith("Starten mislukt: InvalidDataException", File.ReadAllLines(LocalData.Log).Last());
                    Assert.Null(Field<SessionProcess>(form, "session"));
                }
            } finally { Program.Temporary = false; File.Delete(agent); File.Delete(config); }
        }

        [Fact]
        public void StartWithWindowsIsTheRunValueOfThisExecutable() {
            // The Run value holds the quoted executable path plus --startup; Enabled follows Set
            // both ways, and the test ends with the value turned off.
            StartupSetting.Set(true);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --startup", key.GetValue("QuaveRiaKlanthulp"));
            Assert.True(StartupSetting.Enabled);
            StartupSetting.Set(false);
            Assert.False(StartupSetting.Enabled);
        }

        [Fact]
        public void AnOlderSeparateInstallationIsFoundWithoutTrailingNuls() {
            const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\vivaremote";
            // Null while no such entry exists; after writing one whose value ends in two NULs, the
            // folder must come back without them. The key is removed in finally.
            Assert.Null(LocalData.LegacyFolder());
            using (RegistryKey legacy = Registry.LocalMachine.CreateSubKey(key)) legacy.SetValue("InstallLocation", "/opt/oud\0\0");
            try { Assert.Equal("/opt/oud", LocalData.LegacyFolder()); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key, false); }
        }

        [Fact]
        public void ClosingHidesToTheTrayWhileManagedAccessIsOn() {
            using (Machine machine = new Machine())
            using (HelpForm form = new HelpForm(false)) {
                ToolStripItemCollection menu = Field<NotifyIcon>(form, "tray").ContextMenuStrip.Items;
                // The menu must have these items in this order, with the separator showing as
                // empty text.
                Assert.Equal(new[] { "Hulp uit", "QuaveRia openen", "Stop alle klanttoegang", "Mijn installatie", "", "Uitschakelen en afsluiten" }, menu.Cast<ToolStripItem>().Select(item => item.Text));
                form.Show(); Settle(form);
                // With managed access installed, known and on, Close only hides the form; with the
                // status merely known, Close disposes it.
                typeof(HelpForm).GetField("managedState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new ManagedStatus { Installed = true, Known = true, Enabled = true });
                form.Close(); Settle(form);
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);
                typeof(HelpForm).GetField("managedState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new ManagedStatus { Known = true });
                form.Close();
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void AnUpdateInProgressClosesTheInstalledClient() {
            using (Machine machine = new Machine()) {
                machine.InstallClient();
                // With Updating at 1, the installed client must exit with 0 within 30 seconds and
                // log that the local help session closes.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ManagedConstants.Registry)) { key.SetValue("Updating", 1, RegistryValueKind.DWord); key.Flush(); }
                string output;
                Assert.Equal(0, machine.Run(Path.GetFullPath(ManagedConstants.ClientExecutable), "", out output, 30000));
                Assert.EndsWith("lokale hulpsessie wordt afgesloten.", File.ReadAllLines(LocalData.Log).Last());
            }
        }

        [Fact]
        public void AFailedStatusQueryLeavesStopToTheOwner() {
            using (Machine machine = new Machine()) {
                // A value that can't be read makes ManagedClient.Status throw.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ManagedConstants.Registry)) key.SetValue("Updating", "ja");
                using (HelpForm form = new HelpForm(false)) {
                    form.Show();
                    // Polls up to 50 Settle rounds, about 20 seconds, until the label reports an
                    // unknown status; Stop must still be enabled then.
                    for (int i = 0; i < 50 && !Field<Label>(form, "managedLabel").Text.StartsWith("Beheerstatus onbekend"); i++) Settle(form);
                    Assert.True(Field<Button>(form, "stop").Enabled);
                }
            }
        }

        [Theory]
        [InlineData("--self-test")]
        [InlineData("--self-test-temporary")]
        public void SelfTestEndsTheHelperAndItsGrandchild(string mode) {
            using (Machine machine = new Machine()) {
                string output;
                // Both self-test modes must exit with 0 and report the grandchild check as passed.
                Assert.Equal(0, machine.Run(Path.Combine(Machine.Bin, "LorneLix.exe"), mode, out output));
                Assert.Contains("OK    Hulpsessie stopt met kleinkind", output);
            }
        }

        [Fact]
        public void AHelperThatEndsByItselfIsSeenAsExited() {
            // --unknown makes the helper exit by itself; its exit must be seen within 10 seconds.
            using (SessionProcess session = new SessionProcess(Path.Combine(Machine.Bin, "LorneLix.exe"), "--unknown", Machine.Bin)) {
                // As HelpForm's poll sees it.
                for (int i = 0; i < 100 && !session.Process.HasExited; i++) System.Threading.Thread.Sleep(100);
                Assert.True(session.Process.HasExited);
            }
            // A missing executable throws Win32Exception from the SessionProcess constructor.
            Assert.Throws<System.ComponentModel.Win32Exception>(() => new SessionProcess(Path.Combine(Machine.Bin, "missing.exe"), "", Machine.Bin));
        }

        [Fact]
        public void MachineInstallCopiesTheProgramsAndCreatesTheShortcut() {
            using (Machine machine = new Machine()) {
                Assert.Equal(0, machine.InstallClient());
                Assert.True(File.Exists(ManagedConstants.ClientExecutable));
                Assert.True(File.Exists(ManagedConstants.Executable));
                Assert.Contains("TargetPath=" + ManagedConstants.ClientExecutable, File.ReadAllLines(Machine.Shortcut));
                // The comparison skips the first 21 characters of the log line, the prefix
                // LocalData.Write puts before the text.
                Assert.StartsWith("Klanthulp geïnstalleerd in " + ManagedConstants.Folder, File.ReadAllLines(LocalData.Log).Last().Substring(21));
            }
        }

        [Fact]
        public void VerifiedFilesRefuseAChangedAgentBeforeReadingSettings() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, VerifiedFiles.AgentName), "abc");
            // The expected value is the SHA-256 of abc in lowercase hex; Check must then refuse
            // the folder with a message containing hulpbestand.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", VerifiedFiles.Hash(Path.Combine(folder, VerifiedFiles.AgentName)));
            Assert.Contains("hulpbestand", Assert.Throws<InvalidDataException>(() => VerifiedFiles.Check(folder)).Message);
            // Arguments must start with run and end with the given process id after --exitPID.
            Assert.EndsWith("--LocalConsent=56 --exitPID=42", VerifiedFiles.Arguments(42));
            Assert.StartsWith("run ", VerifiedFiles.Arguments(42));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UsageLogKeepsTheNewest200Lines() {
            Program.Temporary = true;
            try {
                Directory.CreateDirectory(LocalData.Root);
                File.WriteAllLines(LocalData.Log, Enumerable.Range(1, 230).Select(i => "regel " + i));
                LocalData.Write("nieuw");
                string[] lines = File.ReadAllLines(LocalData.Log);
                // 230 lines plus one new line makes 231; keeping the newest 200 drops 31, so the
                // first kept is regel 32 and the last is the new entry.
                Assert.Equal(200, lines.Length);
                Assert.Equal("regel 32", lines[0]);
                Assert.EndsWith("  nieuw", lines[199]);
            } finally { Directory.Delete(LocalData.Root, true); Program.Temporary = false; }
        }
    }
}
