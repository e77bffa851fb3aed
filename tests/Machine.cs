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

        internal Machine() {
            Directory.CreateDirectory(Root);
            Environment.CurrentDirectory = Root;
            Registry.LocalMachine.DeleteSubKeyTree(ManagedConstants.Registry, false);
        }

        // The client's own machine install: copies the programs into ManagedConstants.Folder.
        internal int InstallClient() { string output; return Run(Path.Combine(Bin, "LorneLix.exe"), "--install-machine", out output); }

        internal int Run(string program, string arguments, out string output, int timeout = 60000) {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true })) {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(timeout)) { process.Kill(); throw new System.TimeoutException(program + " " + arguments); }
                output += error.Result;
                return process.ExitCode;
            }
        }

        // Clicks a button of a message box under Xvfb, offset from the centre on the button row,
        // until that box is gone.
        internal void Click(string title, int fromCentre) {
            string clicked = null, found, geometry;
            for (int i = 0; i < 150; i++, Thread.Sleep(200)) {
                Run("xdotool", "search --onlyvisible --name \"^" + title + "$\"", out found);
                string[] ids = found.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (clicked != null && !ids.Contains(clicked)) return;
                if (ids.Length == 0) continue;
                clicked = ids[0];
                Run("xdotool", "getwindowgeometry --shell " + clicked, out geometry);
                Func<string, int> value = name => int.Parse(geometry.Split('\n').First(line => line.StartsWith(name + "=")).Substring(name.Length + 1));
                Run("xdotool", "mousemove --window " + clicked + " " + (value("WIDTH") / 2 + fromCentre) + " " + (value("HEIGHT") - 22) + " click 1", out geometry);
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
