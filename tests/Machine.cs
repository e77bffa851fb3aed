using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using JalraDex;
using Microsoft.Win32;

namespace QuaveRia.Tests {
    // A fresh folder that stands for the machine, the current folder while a test runs: under Mono
    // ManagedConstants.Folder is the relative QuaveRia/Klantbeheer. Services started in it are
    // stopped, and the machine's registry key removed, when the test ends.
    sealed class Machine : IDisposable {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "quaveria-" + Guid.NewGuid().ToString("N"));
        readonly string previous = Environment.CurrentDirectory;
        internal static string Bin { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        internal static string Shortcut { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "QuaveRia", "QuaveRia Hulp op afstand (klant).lnk"); } }

        internal Machine() {
            Directory.CreateDirectory(Root);
            Environment.CurrentDirectory = Root;
            Registry.LocalMachine.DeleteSubKeyTree(ManagedConstants.Registry, false);
        }

        // The client's own machine install: copies the programs into ManagedConstants.Folder.
        internal int InstallClient() { string output; return Run(Path.Combine(Bin, "LorneLix.exe"), "--install-machine", out output); }

        // The installed service program, as the client starts it; --install registers and starts the broker.
        internal int Service(string arguments, out string output) { return Run(Path.GetFullPath(ManagedConstants.Executable), arguments, out output); }

        internal void InstallBroker() {
            string output;
            InstallClient();
            if (Service("--install " + ManagedConstants.CurrentSid, out output) != 0) throw new InvalidOperationException(output);
            KnownStatus();
        }

        internal int Run(string program, string arguments, out string output, int timeout = 60000) {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true })) {
                var text = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeout)) { process.Kill(); throw new System.TimeoutException(program + " " + arguments); }
                output = text.Result + error.Result;
                return process.ExitCode;
            }
        }

        // Clicks a button of a message box under Xvfb, offset from the centre on the button row,
        // until that box is gone.
        internal void Click(string title, int fromCentre) {
            string clicked = null, shape = null, found, geometry = "";
            for (int i = 0; i < 150; i++, Thread.Sleep(200)) {
                Run("xdotool", "search --maxdepth 1 --onlyvisible --name \"^" + title + "$\"", out found);
                string id = found.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                geometry = "";
                if (id != null) Run("xdotool", "getwindowgeometry --shell " + id, out geometry);
                int[] size = geometry.Split('\n').Where(line => line.StartsWith("WIDTH=") || line.StartsWith("HEIGHT=")).Select(line => int.Parse(line.Split('=')[1])).ToArray();
                // Done once the box is gone or another stands in its place (X may reuse its id).
                if (clicked != null && (id != clicked || string.Join("x", size) != shape)) return;
                if (id == null || size.Length != 2) continue;
                Run("xdotool", "mousemove --window " + id + " " + (size[0] / 2 + fromCentre) + " " + (size[1] - 22) + " click 1", out found);
                clicked = id; shape = string.Join("x", size);
            }
            throw new System.TimeoutException("Geen venster " + title);
        }

        internal static ManagedStatus KnownStatus() {
            ManagedStatus status = null;
            for (int i = 0; i < 50 && (status == null || !status.Known); i++, Thread.Sleep(200)) status = ManagedClient.Status();
            return status;
        }

        public void Dispose() {
            string services = Path.Combine(Root, ".win32stub", "services");
            if (Directory.Exists(services))
                foreach (string name in Directory.GetFiles(services).Select(Path.GetFileName).Where(name => !name.Contains(".")))
                    using (var service = new JalraDex.ServiceController(name))
                        if (service.Status == ServiceControllerStatus.Running) { service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); }
            Registry.LocalMachine.DeleteSubKeyTree(ManagedConstants.Registry, false);
            Environment.CurrentDirectory = previous;
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
