/*
 * Fixed names shared by the client and the services: the service name, the pipe name and the HKLM
 * registry path, plus install paths built under Program Files.
 */
using System;
using System.IO;
using System.Security.Principal;

namespace JalraDex {
    // Vaste installatielocatie, vaste servicenaam en interface-id.
    internal static class ManagedConstants {
        internal const string Service="QuaveRiaKlantbeheer";
        internal const string Pipe="QuaveRiaKlantbeheer.LocalControl.v1";
        internal const string Registry=@"SOFTWARE\QuaveRia\Klantbeheer";
        internal const string Version="1.2.3";

        internal static string Folder { get { return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"QuaveRia","Klantbeheer"); } }
        internal static string Executable { get { return Path.Combine(Folder,"QuaveRiaBeheerDienst.exe"); } }
        internal static string AgentFolder { get { return Path.Combine(Folder,"Agent"); } }
        internal static string ClientExecutable { get { return Path.Combine(Folder,"LorneLix.exe"); } }
        /// <summary>
        /// A fresh identity is opened and disposed on each read; its SID is compared with the owner
        /// SID from the registry and from the pipe reply.
        /// </summary>
        internal static string CurrentSid { get { using (WindowsIdentity w=WindowsIdentity.GetCurrent())
            return w.User.Value; } }
    }
}
