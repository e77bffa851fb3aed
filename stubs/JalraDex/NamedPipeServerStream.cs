// Stand-in, compiled in only off Windows: Mono throws PlatformNotSupportedException for a named
// pipe server made with a PipeSecurity. This one makes the real pipe without it and applies the
// rules to the pipe's Unix socket: an allow rule with read/write access for the Users group opens
// it to every local user, otherwise only its owner may open it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace JalraDex {
    internal sealed class NamedPipeServerStream : Stream {
        [DllImport("libc")] static extern int chmod(string path, uint mode);
        readonly System.IO.Pipes.NamedPipeServerStream pipe;

        // Mono closes the pipe's listening socket with its last server, and resets a client that
        // connects before the next server is made; on Windows that client waits. So a server that
        // was connected is disconnected and kept for the next one of the same name.
        static readonly Dictionary<string, System.IO.Pipes.NamedPipeServerStream> idle = new Dictionary<string, System.IO.Pipes.NamedPipeServerStream>();
        readonly string name;

        public NamedPipeServerStream(string name, PipeDirection direction, int instances, PipeTransmissionMode mode, PipeOptions options, int inSize, int outSize, PipeSecurity security) {
            this.name = name;
            lock (idle) if (idle.TryGetValue(name, out pipe)) { idle.Remove(name); return; }
            pipe = new System.IO.Pipes.NamedPipeServerStream(name, direction, instances, mode, options, inSize, outSize);
            SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            bool everyone = false;
            foreach (PipeAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                everyone |= rule.IdentityReference.Equals(users) && rule.AccessControlType == AccessControlType.Allow && (rule.PipeAccessRights & PipeAccessRights.ReadWrite) == PipeAccessRights.ReadWrite;
            chmod(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name), everyone ? 438u : 384u);
        }

        public void WaitForConnection() { pipe.WaitForConnection(); }
        public void RunAsClient(PipeStreamImpersonationWorker worker) { pipe.RunAsClient(worker); }
        public override bool CanRead { get { return pipe.CanRead; } }
        public override bool CanWrite { get { return pipe.CanWrite; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { pipe.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) { return pipe.Read(buffer, offset, count); }
        public override void Write(byte[] buffer, int offset, int count) { pipe.Write(buffer, offset, count); }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) { return pipe.ReadAsync(buffer, offset, count, token); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) { return pipe.WriteAsync(buffer, offset, count, token); }
        protected override void Dispose(bool disposing) {
            if (disposing) lock (idle) {
                if (!pipe.IsConnected || idle.ContainsKey(name)) pipe.Dispose();
                else { pipe.Disconnect(); idle.Add(name, pipe); }
            }
            base.Dispose(disposing);
        }
    }
}
