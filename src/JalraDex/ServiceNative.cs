/*
 * Wraps the Win32 Service Control Manager for three services: the management service, the agent
 * service started for a broker process, and a one-off update service. It also provides the
 * process-ID lookup that ManagedClient uses to verify the pipe server. Operations on the
 * management and agent services first validate any existing registration with the same name. They
 * return false when it is absent and throw when its command line differs, so a foreign service of
 * that name is never reconfigured or deleted. SCM handles and buffers are released in finally
 * blocks.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace JalraDex {
    // Win32-invoer voor dienstbeheer.
    internal static class ServiceNative {
        /// <summary>
        /// StartUpdate creates this service and RemoveUpdateRegistration deletes it; neither checks
        /// an existing registration's command line.
        /// </summary>
        internal const string UpdateServiceName="QuaveRiaKlantbeheerUpdate";

        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr OpenSCManager(string machine, string database,uint access);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr OpenService(IntPtr manager,string name,uint access);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr CreateService(IntPtr manager,string name,string display,uint access,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool ChangeServiceConfig(IntPtr service,uint type,uint start,uint error,string binary,string group,IntPtr tag,string dependencies,string account,string password,string display);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool ChangeServiceConfig2(IntPtr service,uint level,ref Description description);
        /// <summary>
        /// Mirrors the start of QUERY_SERVICE_CONFIG: service type, start type and error control,
        /// then pointers to the binary path and other strings. Only start and binary are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        struct Config { public uint type,start,error; public IntPtr binary,group; public uint tag; public IntPtr dependencies,account,display; }
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        struct Description { [MarshalAs(UnmanagedType.LPWStr)] public string text; }
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool QueryServiceConfig(IntPtr service,IntPtr config,int size,out int required);
        /// <summary>
        /// Mirrors SERVICE_STATUS_PROCESS as nine 32-bit fields. Only state and pid are used; state
        /// 4 means running and state 1 means stopped.
        /// </summary>
        internal struct StatusProcess {
            public uint type,state,controls,winError,serviceError,checkpoint,hint,pid,flags; }
        [DllImport("advapi32.dll",SetLastError=true)]
        static extern bool QueryServiceStatusEx(IntPtr service,int info,
            out StatusProcess status,int size,out int needed);
        [DllImport("advapi32.dll",SetLastError=true)]
        static extern bool DeleteService(IntPtr service);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool StartService(IntPtr service,int count,IntPtr args);
        [DllImport("advapi32.dll")]
        static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Returns the PID of the process that created the server end of a connected pipe.
        /// </summary>
        [DllImport("kernel32.dll",SetLastError=true)]
        internal static extern bool GetNamedPipeServerProcessId(
            SafePipeHandle pipe,out uint pid);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool MoveFileEx(string source,string target,int flags);

        // Schermdienst: zonder updates, console, certificaatopslag en lokale consent.
        internal const string AgentServiceName="QuaveRiaKlantAgent";
        /// <summary>
        /// Holds the quoted agent path and switches, ending in --exitPID=. StartAgent appends the
        /// broker PID, so a full image is this prefix followed by a number such as 4312.
        /// </summary>
        static string AgentPrefix { get { return "\""+Path.Combine(
            ManagedConstants.AgentFolder,"QuaveRiaBeheerAgent.exe")+
            "\" --disableUpdate=1 --hideConsole=1 --LocalConsent=0 --nocertstore=1 --exitPID="; } }
        // Aparte name- en configuratie-eigenaarscontrole.
        static bool ValidateAgent() {
            // SC manager access 1 is connect only and service access 1 is query-config, which is
            // enough to read the registration.
            IntPtr m=OpenSCManager(null,null,1u),h=IntPtr.Zero,d=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                h=OpenService(m,AgentServiceName,1u);
                if (h==IntPtr.Zero) {
                    // 1060 is ERROR_SERVICE_DOES_NOT_EXIST, the one case reported as false so that
                    // the caller creates the service.
                    if (Marshal.GetLastWin32Error()==1060) return false;
                    throw new Win32Exception();
                }
                // The first call only learns the buffer size the configuration needs; the second
                // call fills the buffer.
                int needed; QueryServiceConfig(h,IntPtr.Zero,0,out needed);
                d=Marshal.AllocHGlobal(needed);
                if (!QueryServiceConfig(h,d,needed,out needed)) throw new Win32Exception();
                Config c=(Config)Marshal.PtrToStructure(d,typeof(Config));
                string image=Marshal.PtrToStringUni(c.binary);
                int pid;
                // A match needs the exact prefix (ignoring case), a positive integer after it and
                // demand start (3). For example, prefix plus "0", or an auto-start registration,
                // throws.
                if (!image.StartsWith(AgentPrefix,StringComparison.OrdinalIgnoreCase) ||
                    !int.TryParse(image.Substring(AgentPrefix.Length),out pid) || pid<1 ||
                    c.start!=3)
                    throw new InvalidOperationException(
                        "De naam van de schermdienst is in gebruik door een andere installatie.");
                return true;
            } finally {
                if (d!=IntPtr.Zero) Marshal.FreeHGlobal(d);
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }
        internal static uint StartAgent(int brokerPid) {
            // Validation runs before any write. True means the existing registration is reused;
            // false means a new one is created.
            bool reconcile=ValidateAgent();
            // Access 3 combines connect and create-service.
            IntPtr m=OpenSCManager(null,null,3u),h=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                // The image is rebuilt with the current broker PID. A new registration is an
                // own-process (0x10), demand-start (3) service with normal error control (1), and
                // with no account given it runs as LocalSystem.
                string image=AgentPrefix+brokerPid;
                // Dezelfde, bevestigde servicenaam.
                h=reconcile
                    ? OpenService(m,AgentServiceName,0xF01FFu)
                    : CreateService(m,AgentServiceName,"QuaveRia klantbeheer - scherm en systeem",
                        0xF01FFu,0x10,3,1,image,null,IntPtr.Zero,null,null,null);
                if (h==IntPtr.Zero) throw new Win32Exception();
                // uint.MaxValue is SERVICE_NO_CHANGE for type and error control. Only start type
                // and image are rewritten, so a stale broker PID is replaced.
                if (reconcile && !ChangeServiceConfig(h,uint.MaxValue,3u,uint.MaxValue,image,null,
                    IntPtr.Zero,null,null,null,null)) throw new Win32Exception();
                if (!StartService(h,0,IntPtr.Zero)) throw new Win32Exception();
                // Polls at most 100 times with 100 ms pauses, about 10 seconds, until the SCM
                // reports running with a real PID. A service that falls back to stopped fails at
                // once.
                for (int i=0;i<100;i++) {
                    StatusProcess s; int n;
                    if (!QueryServiceStatusEx(h,0,out s,
                            Marshal.SizeOf(typeof(StatusProcess)),out n))
                        throw new Win32Exception();
                    // Alleen EEN actieve, door SCM getraceerde PID.
                    if (s.state==4 && s.pid>0) return s.pid;
                    if (s.state==1) throw new InvalidOperationException(
                        "De schermdienst kon niet starten.");
                    Thread.Sleep(100);
                }
                throw new System.TimeoutException("De schermdienst start niet op tijd.");
            } finally {
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }
        internal static void StopAgent() {
            // A missing agent service is treated as already stopped.
            if (!ValidateAgent()) return;
            using (ServiceController c=new ServiceController(AgentServiceName)) {
                if (c.Status!=ServiceControllerStatus.Stopped) {
                    // WaitForStatus throws System.ServiceProcess.TimeoutException if the service
                    // has not stopped within 10 seconds.
                    c.Stop(); c.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(10));
                }
            }
        }
        internal static void RemoveAgent() {
            if (!ValidateAgent()) return;
            IntPtr m=OpenSCManager(null,null,1u),h=IntPtr.Zero;
            try { if (m==IntPtr.Zero) throw new Win32Exception();
                h=OpenService(m,AgentServiceName,0x10000u);
                // DeleteService only marks the service for deletion; the SCM removes it once it is
                // stopped and all handles are closed.
                if (h==IntPtr.Zero || !DeleteService(h)) throw new Win32Exception();
            } finally { if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m); }
        }
        // Verwijdert het bestand bij de volgende herstart (MOVEFILE_DELAY_UNTIL_REBOOT).
        internal static void DeleteAtReboot(string path) {
            // Passing null as the target makes this a deletion rather than a move.
            if (!MoveFileEx(path,null,4)) throw new Win32Exception();
        }
        // PID van de SCM-geclaimde actieve installatieservice, anders 0.
        internal static uint ProcessId() {
            // Any OpenService failure, not only a missing service, yields 0, as does any state
            // other than running (4). ManagedClient treats 0 as an unverifiable server.
            IntPtr m=OpenSCManager(null,null,1u),h=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                h=OpenService(m,ManagedConstants.Service,4u);
                if (h==IntPtr.Zero) return 0;
                StatusProcess s; int n;
                if (!QueryServiceStatusEx(h,0,out s,Marshal.SizeOf(typeof(StatusProcess)),
                        out n)) throw new Win32Exception();
                return s.state==4 ? s.pid : 0;
            } finally { if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m); }
        }
        /// <summary>
        /// Follows the same pattern as ValidateAgent, but the management service's image must equal
        /// the quoted executable plus --service exactly, ignoring case.
        /// </summary>
        internal static bool ExistsAndValidate() {
            IntPtr m=OpenSCManager(null,null,1u),h=IntPtr.Zero,d=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                h=OpenService(m,ManagedConstants.Service,0x0001);
                if (h==IntPtr.Zero) {
                    if (Marshal.GetLastWin32Error()==1060) return false;
                    throw new Win32Exception();
                }
                int needed;
                QueryServiceConfig(h,IntPtr.Zero,0,out needed);
                d=Marshal.AllocHGlobal(needed);
                if (!QueryServiceConfig(h,d,needed,out needed)) throw new Win32Exception();
                Config c=(Config)Marshal.PtrToStructure(d,typeof(Config));
                string image=Marshal.PtrToStringUni(c.binary);
                string expected="\""+ManagedConstants.Executable+"\" --service";
                if (!string.Equals(image,expected,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "De naam van de beheerdienst is al in gebruik door een andere installatie.");
                return true;
            } finally {
                if (d!=IntPtr.Zero) Marshal.FreeHGlobal(d);
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }
        internal static void Install() {
            // Reconciling keeps the registration but rewrites the image and sets the start type to
            // automatic (2). Otherwise a new own-process auto-start service is created.
            bool reconcile=ExistsAndValidate();
            IntPtr m=OpenSCManager(null,null,3u),h=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                string image="\""+ManagedConstants.Executable+"\" --service";
                h=reconcile
                    ? OpenService(m,ManagedConstants.Service,0xF01FFu)
                    : CreateService(m,ManagedConstants.Service,"QuaveRia Hulp op afstand - klantbeheer",
                        0xF01FFu,0x10,2,1,image,null,IntPtr.Zero,null,null,null);
                if (h==IntPtr.Zero) throw new Win32Exception();
                if (reconcile) {
                    if (!ChangeServiceConfig(h,uint.MaxValue,2u,uint.MaxValue,image,null,
                            IntPtr.Zero,null,null,null,null))
                        throw new Win32Exception();
                }
                // The description is written on both paths through ChangeServiceConfig2 level 1,
                // SERVICE_CONFIG_DESCRIPTION.
                Description d=new Description{ text=
                    "Vast QuaveRia-computerbeheer. Alleen actief nadat de klant onbeheerde toegang inschakelt. Uitschakelen kan via QuaveRia Hulp op afstand (klant)." };
                if (!ChangeServiceConfig2(h,1,ref d)) throw new Win32Exception();
            } finally {
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }
        internal static void Remove() {
            // Only a validated registration is deleted; an absent one returns quietly.
            if (!ExistsAndValidate()) return;
            IntPtr m=OpenSCManager(null,null,1u),h=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                h=OpenService(m,ManagedConstants.Service,0x10000u);  // alleen DELETE nodig
                if (h==IntPtr.Zero || !DeleteService(h)) throw new Win32Exception();
            } finally {
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }

        // Aparte updatedienst.
        internal static void StartUpdate(string executable) {
            IntPtr m=OpenSCManager(null,null,3u),h=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                // No existing registration is reused here. If the name is already registered,
                // CreateService fails and a Win32Exception is thrown.
                h=CreateService(m,UpdateServiceName,"QuaveRia klantbeheer bijwerken",0xF01FFu,0x10,3,1,
                    "\""+executable+"\" --update-service",null,IntPtr.Zero,null,null,null);
                if (h==IntPtr.Zero) throw new Win32Exception();
                if (!StartService(h,0,IntPtr.Zero)) {
                    // The error code is captured before DeleteService can change the last error,
                    // and the just-created registration is deleted again after a failed start.
                    int e=Marshal.GetLastWin32Error(); DeleteService(h); throw new Win32Exception(e);
                }
            } finally {
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }
        internal static void RemoveUpdateRegistration() {
            IntPtr m=OpenSCManager(null,null,1u),h=IntPtr.Zero;
            try {
                if (m==IntPtr.Zero) throw new Win32Exception();
                h=OpenService(m,UpdateServiceName,0x10000u);
                // Unlike the other removals, an absent service throws here instead of returning.
                if (h==IntPtr.Zero || !DeleteService(h)) throw new Win32Exception();
            } finally {
                if (h!=IntPtr.Zero) CloseServiceHandle(h);
                if (m!=IntPtr.Zero) CloseServiceHandle(m);
            }
        }
    }
}
