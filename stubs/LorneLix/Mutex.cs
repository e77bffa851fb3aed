// Stand-in, compiled in only off Windows: Mono's named mutexes are not seen by other processes,
// so a second start would not find the first. This one holds an exclusive lock (flock) on a file
// named after the mutex; a "Local\" name is kept per user, and the lock ends with its process.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LorneLix {
    internal sealed class Mutex : IDisposable {
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int flock(int fd, int operation);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern uint geteuid();
        int fd;

        public Mutex(bool initiallyOwned, string name, out bool createdNew) {
            // O_RDWR | O_CREAT, then LOCK_EX | LOCK_NB.
            fd = open(Path.Combine(Path.GetTempPath(), "mutex-" + geteuid() + "-" + name.Replace('\\', '_')), 66, 384);
            if (fd < 0) throw new IOException("Mutex " + name + ": " + Marshal.GetLastWin32Error());
            createdNew = flock(fd, 6) == 0;
        }

        public void Dispose() { if (fd >= 0) close(fd); fd = -1; }
    }
}
