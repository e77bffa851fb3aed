/*
 * Queries and switches the local management service. Status reads the install record from the HKLM
 * registry key and then, unless an update is in progress, asks the service over the named pipe.
 * SetEnabled sends ENABLE or DISABLE and accepts only a reply that confirms the requested state.
 * Before anything is sent, each pipe request checks that the pipe server is the running service.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace JalraDex {
    /// <summary>
    /// Known is true only when a state was actually established: either the registry key is absent
    /// or a pipe reply was parsed.
    /// </summary>
    sealed class ManagedStatus {
        internal bool Installed,Known,Enabled,Running,Owner,Updating; internal string Version;
    }
    // Spreekt de lokale beheerdienst aan via de vaste named pipe.
    static class ManagedClient {
        internal static ManagedStatus Status() {
            ManagedStatus r=new ManagedStatus();
            using (RegistryKey k=Registry.LocalMachine.OpenSubKey(ManagedConstants.Registry)) {
                if (k==null) { r.Known=true; return r; }
                r.Installed=true; r.Owner=Convert.ToString(k.GetValue("OwnerSid"))==ManagedConstants.CurrentSid;
                r.Version=Convert.ToString(k.GetValue("Version"));
                r.Updating=Convert.ToInt32(k.GetValue("Updating",0))==1;
                // During an update the pipe is not queried, so Enabled, Running and Known stay
                // false.
                if (r.Updating) return r;
            }
            // Any failure leaves Known false instead of throwing, including a timeout or a server
            // that fails verification.
            try { ReadStatus(Request("STATUS",800),r); }
            catch { r.Known=false; }
            return r;
        }
        static void ReadStatus(string text,ManagedStatus result) {
                string[] p=text.Split('|');
                // The reply must have exactly four fields, e.g. OK|ON|RUNNING|<owner SID>;
                // anything else throws, so callers never act on a partial reply.
                if (p.Length!=4 || p[0]!="OK" || (p[1]!="ON" && p[1]!="OFF") ||
                    (p[2]!="RUNNING" && p[2]!="STOPPED")) throw new InvalidDataException("Geen bevestigde beheerstatus.");
                result.Enabled=p[1]=="ON"; result.Running=p[2]=="RUNNING";
                result.Owner=p[3]==ManagedConstants.CurrentSid; result.Known=true;
        }
        // ENABLE/DISABLE retourneert pas een bevestigde OK-status.
        internal static ManagedStatus SetEnabled(bool enabled) {
            ManagedStatus before=Status();
            if (!before.Installed) throw new InvalidOperationException("Vast beheer is nog niet geïnstalleerd.");
            ReadStatus(Request(enabled ? "ENABLE" : "DISABLE",8000),before);
            // Disabling is confirmed only by OFF and STOPPED, so a reply of OFF|RUNNING throws.
            if (before.Enabled!=enabled || (!enabled && before.Running))
                throw new InvalidOperationException("De wijziging is niet bevestigd. Neem contact op met QuaveRia.");
            return before;
        }
        static string Request(string command,int timeout) {
            using (NamedPipeClientStream c=new NamedPipeClientStream(".",ManagedConstants.Pipe,
                    PipeDirection.InOut,PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Identification)) {
                c.Connect(timeout);
                uint serverReported;
                // ProcessId is 0 unless the service is running, and the pipe server's PID must
                // equal that SCM-tracked PID. A pipe of the same name created by another process
                // is therefore refused.
                uint expected=ServiceNative.ProcessId();
                if (expected==0 || !ServiceNative.GetNamedPipeServerProcessId(
                        c.SafePipeHandle,out serverReported) || serverReported!=expected)
                    throw new InvalidOperationException(
                        "De lokale beheerdienst kon niet worden geverifieerd.");
                byte[] send=Encoding.ASCII.GetBytes(command+"\n");
                var write=c.WriteAsync(send,0,send.Length);
                if (!write.Wait(timeout)) throw new TimeoutException();
                return PipeProtocol.ReadLine(c,timeout);
            }
        }
    }
}
