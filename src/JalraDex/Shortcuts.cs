/*
 * Creates and removes an all-users Start menu shortcut to the client executable, kept in its own
 * program folder. Create drives the WScript.Shell COM object through late-bound reflection calls
 * rather than interop types. Both COM objects are released even when setting a property or saving
 * fails. Remove deletes the link, and deletes the folder only once it is empty.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace JalraDex {
	internal static class Shortcuts {
		static string Folder { get { return Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonPrograms), "QuaveRia"); } }
		static string Link { get { return Path.Combine (Folder, "QuaveRia Hulp op afstand (klant).lnk"); } }
		internal static void Create () {
			// CreateDirectory does nothing when the folder already exists.
			Directory.CreateDirectory (Folder);
			Type t = Type.GetTypeFromProgID ("WScript.Shell");
			object shell = Activator.CreateInstance (t);
			object shortcut = t.InvokeMember ("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Link });
			try {
				shortcut.GetType ().InvokeMember ("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { ManagedConstants.ClientExecutable });
				// The ",0" suffix selects the first icon in the executable.
				shortcut.GetType ().InvokeMember ("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { ManagedConstants.ClientExecutable + ",0" });
				shortcut.GetType ().InvokeMember ("Description", System.Reflection.BindingFlags.SetProperty, null, shortcut, new object[] { "QuaveRia-klanthulp en uw keuze voor vast computerbeheer." });
				shortcut.GetType ().InvokeMember ("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
			}
			finally {
				Marshal.FinalReleaseComObject (shortcut);
				Marshal.FinalReleaseComObject (shell);
			}
		}
		internal static void Remove () {
			if (File.Exists (Link)) File.Delete (Link);
			// The folder is kept while other entries remain in it.
			if (Directory.Exists (Folder) && Directory.GetFileSystemEntries (Folder).Length == 0) Directory.Delete (Folder);
		}
	}
}
