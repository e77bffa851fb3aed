// Stand-in, compiled in only off Windows: Mono's WindowsIdentity.GetCurrent throws
// NotImplementedException. The account SID is made from the effective Unix user id, which
// RunAsClient switches to the pipe client's.
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace JalraDex {
    internal sealed class WindowsIdentity : IDisposable {
        [DllImport("libc")] static extern uint geteuid();
        public SecurityIdentifier User { get; private set; }
        public static WindowsIdentity GetCurrent() { return new WindowsIdentity { User = new SecurityIdentifier("S-1-5-21-1000-1000-1000-" + geteuid()) }; }
        public static WindowsIdentity GetCurrent(bool ifImpersonating) { return GetCurrent(); }
        public void Dispose() { }
    }
}
