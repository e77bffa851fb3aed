/*
 * Starts an executable with no window inside a newly created job object and exposes it as a
 * Process. The process is created suspended, placed in the job, looked up by id and only then
 * resumed, so none of its code runs outside the job. Any failure on that path terminates it,
 * releases the job and rethrows. Dispose closes the job handle and then waits up to five seconds
 * for the process to exit, throwing if it has not.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LorneLix
{
    internal sealed class SessionProcess : IDisposable
    {
        public Process Process { get; private set; }
        /// <summary>
        /// Job handle, set to IntPtr.Zero once closed, so Dispose can run more than once.
        /// </summary>
        private IntPtr job;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(string app, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit,
            uint flags, IntPtr environment, string cwd, ref StartupInfo startup, out ProcessInfo info);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr thread);

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr process, uint code);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public SessionProcess(string executable, string arguments, string workingDirectory)
        {
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();

            // Only the limit flag in the basic part is set; every other field stays zero.
            ExtendedLimits limits = new ExtendedLimits();
            limits.Basic.LimitFlags = 0x00002000;
            // The size comes from the marshalled layout, so it follows the UIntPtr fields, whose
            // width changes between 32-bit and 64-bit processes.
            int size = Marshal.SizeOf<ExtendedLimits>(limits);
            if (!SetInformationJobObject(job, 9, ref limits, (uint)size))
            {
                // The error code is read before Dispose, whose CloseHandle call could overwrite
                // the last Win32 error.
                int error = Marshal.GetLastWin32Error();
                Dispose();
                throw new System.ComponentModel.Win32Exception(error);
            }

            StartupInfo startup = new StartupInfo();
            startup.cb = Marshal.SizeOf<StartupInfo>(startup);
            ProcessInfo info;
            // The executable path is quoted at the front and the arguments are appended as given.
            // A StringBuilder is passed because CreateProcess may write into the command buffer.
            string command = "\"" + executable + "\" " + arguments;
            uint CREATE_SUSPENDED = 0x00000004, CREATE_NO_WINDOW = 0x08000000;
            // Handles are not inherited, and the process starts suspended so it can be placed in
            // the job before it runs.
            if (!CreateProcess(executable, new StringBuilder(command), IntPtr.Zero, IntPtr.Zero, false,
                CREATE_SUSPENDED | CREATE_NO_WINDOW, IntPtr.Zero, workingDirectory, ref startup, out info))
            {
                int error = Marshal.GetLastWin32Error();
                Dispose();
                throw new System.ComponentModel.Win32Exception(error);
            }
            try
            {
                if (!AssignProcessToJobObject(job, info.process)) throw new System.ComponentModel.Win32Exception();
                Process = Process.GetProcessById((int)info.processId);
                // ResumeThread reports failure as uint.MaxValue, which is a DWORD of -1.
                if (ResumeThread(info.thread) == uint.MaxValue) throw new System.ComponentModel.Win32Exception();
            }
            catch
            {
                // A failure after creation kills the process with exit code 1 before the job is
                // released. If Process was already set, Dispose then waits for it to exit.
                TerminateProcess(info.process, 1);
                Dispose();
                throw;
            }
            finally
            {
                // Both raw handles are closed in every case. On success, access goes on through
                // the Process object.
                CloseHandle(info.thread);
                CloseHandle(info.process);
            }
        }

        public void Dispose()
        {
            if (job != IntPtr.Zero)
            {
                CloseHandle(job);
                job = IntPtr.Zero;
            }
            if (Process != null)
            {
                // If the process is still running after 5 s, this throws and leaves Process set,
                // so a later Dispose call waits again.
                if (!Process.WaitForExit(5000)) throw new InvalidOperationException("De hulpsessie is nog niet volledig gestopt. Sluit de app en neem contact op met QuaveRia.");
                Process.Dispose();
                Process = null;
            }
        }

        /// <summary>
        /// Sequential layouts mirror the Win32 structures, so SetInformationJobObject and
        /// CreateProcess read each field at the right offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicLimits
        {
            public long PerProcessTime, PerJobTime;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSet, MaximumWorkingSet;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOps, WriteOps, OtherOps, ReadBytes, WriteBytes, OtherBytes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ExtendedLimits
        {
            public BasicLimits Basic;
            public IoCounters Io;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemory, PeakJobMemory;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            /// <summary>
            /// Must hold the marshalled size of this struct; the constructor sets it before calling
            /// CreateProcess.
            /// </summary>
            public int cb;
            public string reserved, desktop, title;
            public int x, y, xSize, ySize, xChars, yChars, fill, flags;
            public short showWindow, reservedSize;
            public IntPtr reservedPointer, stdin, stdout, stderr;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInfo
        {
            public IntPtr process, thread;
            public uint processId, threadId;
        }
    }
}
