/*
 * Exercises the remote-management broker and its parts through two kinds of test. The first kind
 * installs real programs into a throwaway Machine folder and talks to the broker over its named
 * pipe. The second kind drives AccessController, PipeProtocol, ReleaseTrust, ManagedClient's
 * status parser and RegistryChoice directly, using in-memory fakes. The machine tests depend on
 * Machine: it sets the current folder, which fixes where ManagedConstants.Folder resolves, and it
 * stops started services and removes the registry key when disposed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalraDex;
using LorneLix;
using Microsoft.Win32;
using Xunit;

namespace QuaveRia.Tests {
    // The service, QuaveRiaBeheerDienst.exe: one test a job, then the rules they rest on.
    public class ServiceTests {
        /// <summary>
        /// Lets one test change its effective user id, so the broker sees a caller other than the
        /// owner; the same test sets it back to 0 afterwards.
        /// </summary>
        [DllImport("libc")] static extern int seteuid(uint uid);

        /// <summary>
        /// Sends one command line over the broker pipe and returns the single reply line. It allows
        /// 3 seconds to connect and 5 seconds for the reply, so a broker that never answers fails
        /// the test instead of hanging it.
        /// </summary>
        static string Ask(string command) {
            using (var pipe = new NamedPipeClientStream(".", ManagedConstants.Pipe, PipeDirection.InOut)) {
                pipe.Connect(3000);
                byte[] bytes = Encoding.ASCII.GetBytes(command + "\n");
                pipe.Write(bytes, 0, bytes.Length);
                return PipeProtocol.ReadLine(pipe, 5000);
            }
        }

        [Fact]
        public void ManagedAccessIsInstalledAndSwitchedThroughTheBrokerService() {
            using (Machine machine = new Machine()) {
                machine.InstallClient();
                // Registers the broker for the current user's SID through the same helper the
                // client uses, rather than through Machine.InstallBroker.
                Assert.Equal(0, MachineInstallation.ElevatedHelper("--install " + ManagedConstants.CurrentSid));
                ManagedStatus status = Machine.KnownStatus();
                // A fresh install makes the caller the owner but leaves the access switched off
                // and the agent stopped.
                Assert.True(status.Installed && status.Known && status.Owner && !status.Enabled && !status.Running);
                Assert.Equal(ManagedConstants.Version, status.Version);
                // ManagedAgent's payload check refuses the missing agent: the service answers nothing.
                Assert.ThrowsAny<Exception>(() => ManagedClient.SetEnabled(true));
                // The failed enable leaves the stored choice off; a later DISABLE still succeeds
                // and also reports off.
                Assert.False(ManagedClient.Status().Enabled);
                Assert.False(ManagedClient.SetEnabled(false).Enabled);
                // The failed enable is logged with the exception type, since no agent folder was
                // installed.
                Assert.Contains("Lokale beheeropdracht niet afgerond: DirectoryNotFoundException", File.ReadAllText(Path.Combine(ManagedConstants.Folder, "beheer.log")));
            }
        }

        [Fact]
        public void BrokerAnswersStatusToAnyoneAndCommandsOnlyToTheOwner() {
            using (Machine machine = new Machine()) {
                machine.InstallBroker();
                // A status reply has four fields: result, choice, agent state and owner SID.
                string output, status = "OK|OFF|STOPPED|" + ManagedConstants.CurrentSid;
                // Even the owner gets INVALID for a command the broker does not know.
                Assert.Equal("INVALID", Ask("RESTART"));
                Assert.Equal(status, Ask("DISABLE"));
                // From here on the caller is no longer the owner: STATUS is still answered, but
                // ENABLE is refused.
                Assert.Equal(0, seteuid(65534));
                try {
                    Assert.Equal(status, Ask("STATUS"));
                    Assert.Equal("DENIED", Ask("ENABLE"));
                } finally { seteuid(0); }
                // A second install naming a different SID fails with exit code 1 while the broker
                // is already registered.
                Assert.Equal(1, machine.Service("--install S-1-5-18", out output));
                Assert.Contains("Installeren van de beheerdienst mislukt", output);
                // OnStop ends the listener before the process goes, so nothing is cut off.
                using (var broker = new JalraDex.ServiceController(ManagedConstants.Service)) { broker.Stop(); broker.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
                // A clean stop writes no unfinished-command entry to the log.
                Assert.DoesNotContain("niet afgerond", File.ReadAllText(Path.Combine(ManagedConstants.Folder, "beheer.log")));
            }
        }

        [Fact]
        public void RemoveStopsTheBrokerAndDeletesRegistrationsKeyAndFiles() {
            using (Machine machine = new Machine()) {
                machine.InstallBroker();
                string output;
                // A non-zero process id shows the broker is actually running before removal
                // starts.
                uint broker = ServiceNative.ProcessId();
                Assert.NotEqual(0u, broker);
                Assert.True(File.Exists(Machine.Shortcut));
                // Removal waits on two message boxes, so it runs on another task while this thread
                // clicks them. The first click lands 43 pixels left of centre, the second at the
                // centre.
                Task<int> remove = Task.Run(() => machine.Service("--remove", out output));
                machine.Click("QuaveRia verwijderen", -43);
                machine.Click("QuaveRia verwijderen", 0);
                Assert.Equal(0, remove.Result);
                Assert.False(ServiceNative.ExistsAndValidate());
                Assert.Null(Registry.LocalMachine.OpenSubKey(ManagedConstants.Registry));
                Assert.False(File.Exists(Machine.Shortcut));
                // Only the running executable survives in the folder; the stub's pending-reboot
                // file queues it for deletion.
                Assert.Equal(new[] { Path.GetFullPath(ManagedConstants.Executable) }, Directory.GetFiles(Path.GetFullPath(ManagedConstants.Folder)));
                Assert.StartsWith(Path.GetFullPath(ManagedConstants.Executable) + "|", File.ReadAllText(Path.Combine(machine.Root, ".win32stub", "pending-reboot")));
            }
        }

        [Fact]
        public void UpdateFromAnUnsignedReleaseIsRefusedAndChangesNothing() {
            using (Machine machine = new Machine()) {
                string release = Path.Combine(machine.Root, "release"), output;
                Directory.CreateDirectory(release);
                // The manifest has the expected shape: a version line plus one name|hash line for
                // each allowed file. The signature file, however, does not verify.
                File.WriteAllText(Path.Combine(release, "release-manifest.txt"), "version=1.2.4\n" + string.Join("\n", ReleaseTrust.AllowedFiles.Select(name => name + "|" + new string('0', 64))));
                File.WriteAllBytes(Path.Combine(release, "release-manifest.sig"), new byte[384]);
                // The update runs straight from the build output, because nothing has been
                // installed on this machine.
                Assert.Equal(1, machine.Run(Path.Combine(Machine.Bin, "QuaveRiaBeheerDienst.exe"), "--update " + release, out output));
                Assert.Contains("De QuaveRia-handtekening van deze update klopt niet.", output);
                // A refused update must not register the separate update service.
                Assert.False(File.Exists(Path.Combine(machine.Root, ".win32stub", "services", ServiceNative.UpdateServiceName)));
            }
        }

        [Fact]
        public void AgentStartRefusesFilesThatDoNotMatchThePayloadHashes() {
            using (Machine machine = new Machine()) {
                machine.InstallClient();
                Directory.CreateDirectory(ManagedConstants.AgentFolder);
                // Both agent files exist but their contents do not match the payload hashes. Start
                // names the executable in its error and leaves the agent not alive.
                File.WriteAllText(Path.Combine(ManagedConstants.AgentFolder, "QuaveRiaBeheerAgent.exe"), "stand-in");
                File.WriteAllText(Path.Combine(ManagedConstants.AgentFolder, "QuaveRiaBeheerAgent.msh"), "stand-in");
                using (ManagedAgent agent = new ManagedAgent()) {
                    Assert.Contains("QuaveRiaBeheerAgent.exe", Assert.Throws<InvalidDataException>(() => agent.Start()).Message);
                    Assert.False(agent.Alive);
                }
            }
        }

        [Fact]
        public void InstalledTreeMustExistAndHoldNoLinks() {
            using (Machine machine = new Machine()) {
                // Validation fails with FileNotFoundException before anything is installed. After
                // install it passes, until a symbolic link pointing back at Root is added inside
                // the tree.
                Assert.Throws<FileNotFoundException>(() => Installer.ValidateTree());
                machine.InstallClient();
                Installer.ValidateTree();
                Mono.Unix.UnixFileSystemInfo.GetFileSystemEntry(machine.Root).CreateSymbolicLink(Path.Combine(ManagedConstants.Folder, "link"));
                Assert.Throws<InvalidDataException>(() => Installer.ValidateTree());
            }
        }

        sealed class Store : IChoiceStore { public bool Enabled { get; set; } }
        sealed class Agent : IManagedAgent {
            internal bool Fails, Stopped;
            public bool Alive { get; set; }
            public void Start() { if (Fails) throw new InvalidDataException(); Alive = true; }
            public void Stop() { Alive = false; Stopped = true; }
            public void Dispose() { }
        }

        [Fact]
        public void ControllerAnswersByCommandAndCaller() {
            var store = new Store(); var agent = new Agent();
            var controller = new AccessController(store, agent, "S-1-5-21-1-2-3-1000");
            // STATUS is answered to any caller. Other commands from a non-owner are DENIED, even
            // unknown ones. Commands are case-sensitive, so lowercase status from the owner is
            // INVALID.
            Assert.Equal("OK|OFF|STOPPED|S-1-5-21-1-2-3-1000", controller.Command("STATUS", "S-1-5-21-1-2-3-1001"));
            Assert.Equal("DENIED", controller.Command("ENABLE", "S-1-5-21-1-2-3-1001"));
            Assert.Equal("DENIED", controller.Command("BOGUS", "S-1-5-21-1-2-3-1001"));
            Assert.Equal("INVALID", controller.Command("status", "S-1-5-21-1-2-3-1000"));
            // ENABLE from S-1-5-18 is accepted even though that SID differs from the owner. The
            // reply still names the owner.
            Assert.Equal("OK|ON|RUNNING|S-1-5-21-1-2-3-1000", controller.Command("ENABLE", "S-1-5-18"));
            Assert.Equal("OK|OFF|STOPPED|S-1-5-21-1-2-3-1000", controller.Command("DISABLE", "S-1-5-21-1-2-3-1000"));
        }

        [Fact]
        public void AFailedOrDeadAgentTurnsTheChoiceOff() {
            var store = new Store(); var agent = new Agent { Fails = true };
            var controller = new AccessController(store, agent, "S-1-5-21-1-2-3-1000");
            // Each path that finds the agent failing must both clear the stored choice and call
            // Stop: a throwing ENABLE, a throwing ResumeAfterBoot, and CheckHealth while the
            // choice is on but the agent is not alive.
            Assert.Throws<InvalidDataException>(() => controller.Command("ENABLE", "S-1-5-21-1-2-3-1000"));
            Assert.False(store.Enabled); Assert.True(agent.Stopped);
            store.Enabled = true; agent.Stopped = false;
            Assert.Throws<InvalidDataException>(() => controller.ResumeAfterBoot());
            Assert.False(store.Enabled); Assert.True(agent.Stopped);
            store.Enabled = true; agent.Stopped = false; agent.Fails = false;
            controller.CheckHealth();
            Assert.False(store.Enabled); Assert.True(agent.Stopped);
            // With the choice now off, resuming after boot does not start the agent.
            controller.ResumeAfterBoot();
            Assert.False(agent.Alive);
        }

        sealed class Silent : MemoryStream {
            /// <summary>
            /// The returned task never completes, so ReadLine can only end through its own timeout.
            /// </summary>
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) { return new TaskCompletionSource<int>().Task; }
        }

        [Fact]
        public void ReadLineTakesOnePrintableLineWithinItsTime() {
            // ReadLine stops right after the newline. "STATUS\n" is 7 bytes, so the stream is left
            // at position 7 with "REST" unread.
            var stream = new MemoryStream(Encoding.ASCII.GetBytes("STATUS\nREST"));
            Assert.Equal("STATUS", PipeProtocol.ReadLine(stream, 1000));
            Assert.Equal(7, stream.Position);
            // A carriage return is refused as unprintable, and a 300-character line is refused as
            // too long. End of stream before a newline raises EndOfStreamException.
            Assert.Throws<InvalidDataException>(() => PipeProtocol.ReadLine(new MemoryStream(Encoding.ASCII.GetBytes("STATUS\r\n")), 1000));
            Assert.Throws<InvalidDataException>(() => PipeProtocol.ReadLine(new MemoryStream(Encoding.ASCII.GetBytes(new string('A', 300) + "\n")), 1000));
            Assert.Throws<EndOfStreamException>(() => PipeProtocol.ReadLine(new MemoryStream(Encoding.ASCII.GetBytes("STAT")), 1000));
            Assert.Throws<TimeoutException>(() => PipeProtocol.ReadLine(new Silent(), 300));
        }

        [Fact]
        public void ReleaseVerificationRefusesOversizedAndUnsignedManifests() {
            // Size limits are checked first. A 16385-byte manifest or a 1025-byte signature is
            // refused, whatever the other argument holds.
            Assert.Throws<InvalidDataException>(() => ReleaseTrust.Verify(new byte[16385], new byte[256]));
            Assert.Throws<InvalidDataException>(() => ReleaseTrust.Verify(new byte[10], new byte[1025]));
            // A manifest of acceptable size whose signature fails is refused with a message about
            // the signature.
            Assert.Contains("handtekening", Assert.Throws<InvalidDataException>(() => ReleaseTrust.Verify(Encoding.UTF8.GetBytes("version=1.2.4\n"), new byte[384])).Message);
        }

        [Theory]
        [InlineData("OK|ON|RUNNING|{0}", true)]
        [InlineData("OK|MAYBE|RUNNING|{0}", false)]
        [InlineData("OK|ON|RUNNING", false)]
        [InlineData("ERROR|OFF|STOPPED|{0}", false)]
        public void StatusRepliesAreAcceptedOnlyInTheirFourFieldForm(string reply, bool valid) {
            // ReadStatus is private, so it is reached by reflection.
            MethodInfo read = typeof(ManagedStatus).Assembly.GetType("JalraDex.ManagedClient").GetMethod("ReadStatus", BindingFlags.NonPublic | BindingFlags.Static);
            var status = new ManagedStatus();
            // Invoke wraps exceptions thrown inside ReadStatus, so the inner one is rethrown for
            // Assert.Throws to see. Rejected replies are those with an unknown choice word, three
            // fields, or a non-OK result.
            Action parse = () => { try { read.Invoke(null, new object[] { string.Format(reply, ManagedConstants.CurrentSid), status }); } catch (TargetInvocationException error) { throw error.InnerException; } };
            if (!valid) { Assert.Throws<InvalidDataException>(parse); return; }
            parse();
            Assert.True(status.Known && status.Enabled && status.Running && status.Owner);
        }

        [Fact]
        public void RegistryChoiceNeedsTheKeyAndLogsEachChange() {
            using (Machine machine = new Machine()) {
                // Without the registry key the choice reads as off, and setting it throws.
                Assert.False(new RegistryChoice().Enabled);
                Assert.Equal("", RegistryChoice.Owner);
                Assert.Throws<InvalidOperationException>(() => new RegistryChoice().Enabled = true);
                Directory.CreateDirectory(ManagedConstants.Folder);
                // The log starts with 230 lines. One change adds a line, making 231. The log is
                // then cut to its last 200 lines, which start at "regel 32".
                File.WriteAllLines(Path.Combine(ManagedConstants.Folder, "beheer.log"), Enumerable.Range(1, 230).Select(i => "regel " + i));
                Registry.LocalMachine.CreateSubKey(ManagedConstants.Registry).Dispose();
                new RegistryChoice().Enabled = true;
                Assert.True(new RegistryChoice().Enabled);
                string[] log = File.ReadAllLines(Path.Combine(ManagedConstants.Folder, "beheer.log"));
                Assert.Equal(200, log.Length);
                Assert.Equal("regel 32", log[0]);
                Assert.EndsWith("Onbeheerde toegang aangezet door lokale eigenaar.", log[199]);
            }
        }
    }
}
