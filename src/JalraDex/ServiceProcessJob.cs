/*
 * Binds an existing process, found by its id, to a new Windows job object so that the process's
 * lifetime follows the job handle held here. The constructor opens the process, creates the job,
 * sets its extended limits and assigns the process. If setting the limits or assigning the process
 * fails, it releases the job and the process before throwing. Alive reports whether the process is
 * still running. Dispose closes the job handle, which under these limits ends the process, and
 * then waits for it to exit.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalraDex {
	internal sealed class ServiceProcessJob : IDisposable {
		IntPtr job;
		Process process;
		[DllImport ("kernel32.dll", EntryPoint = "CreateJobObject", SetLastError = true)] static extern IntPtr CreateJobObject (IntPtr attributes, string name);
		[DllImport ("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)] static extern bool SetInformationJobObject (IntPtr job, int type, ref Extended value, uint size);
		[DllImport ("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)] static extern bool AssignProcessToJobObject (IntPtr job, IntPtr process);
		[DllImport ("kernel32.dll", EntryPoint = "CloseHandle")] static extern bool CloseHandle (IntPtr handle);
		internal bool Alive { get { return process != null && !process.HasExited; } }
		internal ServiceProcessJob (uint pid) {
			process = Process.GetProcessById ((int)pid);
			job = CreateJobObject (IntPtr.Zero, null);
			if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception ();
			Extended value = new Extended ();
			// 0x3000 combines kill-on-job-close (0x2000) with die-on-unhandled-exception (0x1000).
			// Kill-on-job-close makes closing the handle terminate the process.
			value.basic.flags = 0x3000;
			// Class 9 is the extended limit information, and the size passed must match the
			// Extended layout exactly.
			if (!SetInformationJobObject (job, 9, ref value, (uint)Marshal.SizeOf (value)) || !AssignProcessToJobObject (job, process.Handle)) {
				// The error is read before CloseHandle runs, because that call could overwrite it.
				int error = Marshal.GetLastWin32Error ();
				CloseHandle (job);
				job = IntPtr.Zero;
				process.Dispose ();
				process = null;
				throw new System.ComponentModel.Win32Exception (error);
			}
		}
		public void Dispose () {
			if (job != IntPtr.Zero) {
				CloseHandle (job);
				job = IntPtr.Zero;
			}
			if (process != null) {
				// If the wait times out, the exception leaves the process field set, so a later
				// Dispose call waits again.
				if (!process.WaitForExit (5000)) throw new InvalidOperationException ("Het beheerproces is nog niet gestopt.");
				process.Dispose ();
				process = null;
			}
		}
		[StructLayout (LayoutKind.Sequential)] struct Extended {
			public Limits basic;
			public Io io;
			public UIntPtr processMemory;
			public UIntPtr jobMemory;
			public UIntPtr peakProcessMemory;
			public UIntPtr peakJobMemory;
		}
		[StructLayout (LayoutKind.Sequential)] struct Io {
			public ulong reads;
			public ulong writes;
			public ulong others;
			public ulong readBytes;
			public ulong writeBytes;
			public ulong otherBytes;
		}
		[StructLayout (LayoutKind.Sequential)] struct Limits {
			public long processTime;
			public long jobTime;
			public uint flags;
			public UIntPtr minimumWorkingSet;
			public UIntPtr maximumWorkingSet;
			public uint activeProcessLimit;
			public UIntPtr affinity;
			public uint priority;
			public uint scheduling;
		}
	}
}
