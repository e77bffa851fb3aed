// Stand-in, compiled in only off Windows: Mono's ServiceController throws
// NotImplementedException. This one asks the stand-in service control manager (stubs/win32.c)
// through the same advapi32 calls.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace JalraDex {
    internal sealed class ServiceController : IDisposable {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr OpenSCManager(string machine, string database, uint access);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr OpenService(IntPtr manager, string name, uint access);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatusEx(IntPtr service, int info, out ServiceNative.StatusProcess status, int size, out int needed);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool StartService(IntPtr service, int count, IntPtr args);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool ControlService(IntPtr service, uint control, out ServiceNative.StatusProcess status);
        [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr handle);
        readonly string name;

        public ServiceController(string name) { this.name = name; }

        /// <summary>
        /// Queries anew on every read, while the .NET class caches Status until Refresh.
        /// </summary>
        public ServiceControllerStatus Status { get {
            ServiceNative.StatusProcess status = new ServiceNative.StatusProcess(); int needed;
            Call(service => QueryServiceStatusEx(service, 0, out status, Marshal.SizeOf(typeof(ServiceNative.StatusProcess)), out needed));
            return (ServiceControllerStatus)status.state;
        } }

        public void Start() { Call(service => StartService(service, 0, IntPtr.Zero)); }
        /// <summary>
        /// Sends only the stop control; the .NET class stops dependent services first.
        /// </summary>
        public void Stop() { ServiceNative.StatusProcess status; Call(service => ControlService(service, 1, out status)); }

        public void WaitForStatus(ServiceControllerStatus wanted, TimeSpan timeout) {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != wanted) {
                if (DateTime.UtcNow > end) throw new System.ServiceProcess.TimeoutException("De dienst " + name + " bereikte de status " + wanted + " niet op tijd.");
                Thread.Sleep(250);
            }
        }

        void Call(Func<IntPtr, bool> action) {
            IntPtr manager = OpenSCManager(null, null, 1u), service = IntPtr.Zero;
            try {
                if (manager == IntPtr.Zero || (service = OpenService(manager, name, 0xF01FFu)) == IntPtr.Zero || !action(service)) {
                    Win32Exception error = new Win32Exception();
                    throw new InvalidOperationException("Dienst " + name + ": " + error.Message, error);
                }
            } finally {
                if (service != IntPtr.Zero) CloseServiceHandle(service);
                if (manager != IntPtr.Zero) CloseServiceHandle(manager);
            }
        }

        /// <summary>
        /// Empty, unlike the .NET class, which frees the resources it allocated.
        /// </summary>
        public void Dispose() { }
    }
}
