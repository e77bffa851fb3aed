/*
 * Hosts a Windows service that takes commands over a local named pipe and passes each one, with
 * the caller's account SID, to an AccessController. OnStart builds that controller from a
 * registry-backed on/off choice, an agent launcher and the owner SID read from the registry. It
 * then opens the first pipe, starts the listener thread, tries ResumeAfterBoot and runs a health
 * check every three seconds. OnStop undoes these steps in order. The agent is launched only after
 * the install tree and payload hashes are checked, and state changes go to a small rolling log in
 * the managed folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace JalraDex
{
    internal sealed class RegistryChoice : IChoiceStore
    {
        /// <summary>
        /// Reads OwnerSid from the managed key under HKLM. A missing key gives an empty string,
        /// which the SecurityIdentifier constructor in OnStart rejects.
        /// </summary>
        internal static string Owner
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ManagedConstants.Registry)) return key == null ? "" : Convert.ToString(key.GetValue("OwnerSid"));
            }
        }

        public bool Enabled
        {
            get
            {
                // Only a stored value of exactly 1 counts as enabled. A missing key or value reads
                // as false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ManagedConstants.Registry))
                    return key != null && Convert.ToInt32(key.GetValue("Enabled", 0)) == 1;
            }
            set
            {
                // The key is opened writable, and the setter throws rather than create it, so the
                // key must already exist. Flush pushes the write out before the change is logged.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ManagedConstants.Registry, true))
                {
                    if (key == null) throw new InvalidOperationException("Beheerinstellingen ontbreken.");
                    key.SetValue("Enabled", value ? 1 : 0, RegistryValueKind.DWord);
                    key.Flush();
                }
                ServiceLog.Write(value ? "Onbeheerde toegang aangezet door lokale eigenaar." : "Onbeheerde toegang uitgezet.");
            }
        }
    }

    internal static class ServiceLog
    {
        /// <summary>
        /// Rewrites the whole log on each call: it reads the existing lines, appends a timestamped
        /// entry, trims the list and writes it back as UTF-8. Any exception is swallowed so that
        /// logging never breaks the caller.
        /// </summary>
        internal static void Write(string value)
        {
            try
            {
                string path = Path.Combine(ManagedConstants.Folder, "beheer.log");
                List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + value);
                // Keeps only the newest 200 entries. For example, 201 lines drop the oldest one
                // and 205 lines drop the first five.
                if (lines.Count > 200) lines.RemoveRange(0, lines.Count - 200);
                File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
            }
            catch { }
        }
    }

    /// <summary>
    /// Owns at most one agent process, wrapped in a ServiceProcessJob. Alive is false when none has
    /// been started or the wrapped one has ended.
    /// </summary>
    internal sealed class ManagedAgent : IManagedAgent, IDisposable
    {
        ServiceProcessJob process;
        public bool Alive { get { return process != null && process.Alive; } }

        public void Start()
        {
            // A running agent makes Start a no-op. Otherwise Stop first clears any leftover
            // process before a new launch.
            if (Alive) return;
            Stop();
            // The tree layout and both payload hashes are checked before anything is launched.
            Installer.ValidateTree();
            string agent = Path.Combine(ManagedConstants.AgentFolder, "QuaveRiaBeheerAgent.exe");
            string config = Path.Combine(ManagedConstants.AgentFolder, "QuaveRiaBeheerAgent.msh");
            Installer.VerifyHash(agent, PayloadHashes.Agent);
            Installer.VerifyHash(config, PayloadHashes.Config);
            // If wrapping the started agent fails, StopAgent is called so that no unowned agent
            // keeps running, and then the error is rethrown.
            try { process = new ServiceProcessJob(ServiceNative.StartAgent(Process.GetCurrentProcess().Id)); } catch { ServiceNative.StopAgent(); throw; }
            // An agent that is not alive right after launch is treated as a failed start and
            // cleaned up.
            if (!Alive) { Stop(); throw new InvalidOperationException("De beheerverbinding kon niet starten."); }
            ServiceLog.Write("Beheerproces gestart; verbinding via relay.support.example.");
        }

        public void Stop()
        {
            // The finally block releases the wrapped process even when StopAgent throws, so Alive
            // reads false afterwards.
            try { ServiceNative.StopAgent(); }
            finally
            {
                if (process != null) { process.Dispose(); process = null; ServiceLog.Write("Beheerproces en alle bijbehorende sessies gestopt."); }
            }
        }

        public void Dispose() { Stop(); }
    }

    internal sealed class BrokerService : ServiceBase
    {
        AccessController controller;
        Thread listener;
        Timer monitor;
        /// <summary>
        /// Set by OnStop and read without locking by the listener thread and the timer callback,
        /// hence volatile.
        /// </summary>
        volatile bool stopping;
        /// <summary>
        /// The pipe instance now waiting for a client. pipeGate guards it so that OnStop and the
        /// listener never dispose or replace it at the same time.
        /// </summary>
        NamedPipeServerStream pending;
        readonly object pipeGate = new object();

        internal BrokerService()
        {
            ServiceName = ManagedConstants.Service;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            Installer.ValidateTree();
            // An empty or malformed OwnerSid makes this constructor throw, and a non-account SID
            // is rejected next, so the service will not start without a valid owner.
            SecurityIdentifier owner = new SecurityIdentifier(RegistryChoice.Owner);
            if (!owner.IsAccountSid()) throw new InvalidOperationException("Lokale eigenaar ontbreekt.");
            controller = new AccessController(new RegistryChoice(), new ManagedAgent(), owner.Value);
            stopping = false;
            pending = NewPipe();
            // The listener starts before ResumeAfterBoot, so local commands are still served if
            // resuming fails; that failure is only logged.
            listener = new Thread(Listen) { IsBackground = true };
            listener.Start();
            try { controller.ResumeAfterBoot(); } catch (Exception error) { ServiceLog.Write("Automatisch starten gestopt: " + error.GetType().Name); }
            // Health checks run every 3000 ms after a first delay of 3000 ms. Exceptions are
            // logged by type name so that later checks still run.
            monitor = new Timer(delegate
            {
                if (stopping) return;
                try { controller.CheckHealth(); }
                catch (Exception error) { ServiceLog.Write("Statuscontrole: " + error.GetType().Name); }
            }, null, 3000, 3000);
        }

        static NamedPipeServerStream NewPipe()
        {
            PipeSecurity security = new PipeSecurity();
            // Inherited rules are blocked and dropped, so only the rules below apply: network
            // logons are denied, SYSTEM and Administrators get full control, and local Users may
            // read and write.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // Only one instance of this pipe may exist, so clients are served one at a time.
            return new NamedPipeServerStream(ManagedConstants.Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
        }

        /// <summary>
        /// Serves one client per loop. It takes or creates the waiting pipe and blocks for a
        /// connection, then reads one request line within 3000 ms. It finds the caller's SID by
        /// impersonating the client, asks the controller for a reply and writes that back as one
        /// ASCII line within 3000 ms.
        /// </summary>
        void Listen()
        {
            while (!stopping)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    // The flag is checked under the lock, so no pipe is created after OnStop has
                    // disposed the pending one.
                    lock (pipeGate) { if (stopping) break; stream = pending ?? (pending = NewPipe()); }
                    stream.WaitForConnection();
                    string request = PipeProtocol.ReadLine(stream, 3000);
                    string caller = null;
                    // The SID comes from the impersonation token. If no user SID is found, caller
                    // stays null and the reply is DENIED without calling the controller.
                    stream.RunAsClient(delegate
                    {
                        using (WindowsIdentity identity = WindowsIdentity.GetCurrent(true))
                            if (identity != null && identity.User != null) caller = identity.User.Value;
                    });
                    string response = caller == null ? "DENIED" : controller.Command(request, caller);
                    byte[] bytes = Encoding.ASCII.GetBytes(response + "\n");
                    Task write = stream.WriteAsync(bytes, 0, bytes.Length);
                    // A write that is not finished within 3000 ms throws, so a stalled client
                    // cannot hold the single pipe instance.
                    if (!write.Wait(3000)) throw new System.TimeoutException();
                }
                catch (Exception error)
                {
                    // Errors caused by OnStop disposing the pipe are not logged.
                    if (!stopping) ServiceLog.Write("Lokale beheeropdracht niet afgerond: " + error.GetType().Name);
                }
                finally
                {
                    // Each connection's pipe is disposed, and pending is cleared only while it
                    // still points to that pipe, so the next loop creates a fresh instance.
                    lock (pipeGate)
                    {
                        if (stream != null) stream.Dispose();
                        if (object.ReferenceEquals(pending, stream)) pending = null;
                    }
                }
            }
        }

        protected override void OnStop()
        {
            // Asks for 15 s, since the steps below may wait about 5 s for the timer and 3.5 s for
            // the listener.
            RequestAdditionalTime(15000);
            stopping = true;
            // Dispose with a wait handle signals once running callbacks have ended. Waiting up to
            // 5 s keeps a health check from overlapping controller disposal.
            if (monitor != null) using (ManualResetEvent stopped = new ManualResetEvent(false)) { monitor.Dispose(stopped); stopped.WaitOne(5000); }
            // Disposing the waiting pipe makes the blocked WaitForConnection fail, so the listener
            // loop ends and Join can return.
            lock (pipeGate) if (pending != null) pending.Dispose();
            if (listener != null) listener.Join(3500);
            if (controller != null) controller.Dispose();
        }

        protected override void OnShutdown() { OnStop(); }
    }
}
