// Stand-in, compiled in only off Windows, for the Windows shell's WScript.Shell COM object that
// Shortcuts.Create reaches by ProgID: Mono has no COM activation (Type.GetTypeFromProgID throws
// NotImplementedException). CreateShortcut gives a shortcut whose Save writes TargetPath,
// IconLocation and Description to the .lnk path, one "Name=value" a line. Type, Activator and
// Marshal stand in by name inside JalraDex; every other Marshal call made there goes to the real one.
using System;
using System.IO;
using System.Reflection;
using InteropMarshal = System.Runtime.InteropServices.Marshal;

namespace JalraDex {
    internal sealed class Type {
        readonly System.Type type;
        Type(System.Type type) { this.type = type; }

        // Any other ProgID has no registered COM server, so null, as on Windows.
        public static Type GetTypeFromProgID(string progId) { return string.Equals(progId, "WScript.Shell", StringComparison.OrdinalIgnoreCase) ? new Type(typeof(WScriptShell)) : null; }
        public object InvokeMember(string name, BindingFlags flags, Binder binder, object target, object[] args) { return type.InvokeMember(name, flags, binder, target, args); }
        internal object CreateInstance() { return System.Activator.CreateInstance(type); }
    }

    internal static class Activator {
        public static object CreateInstance(Type type) { return type.CreateInstance(); }
    }

    internal sealed class WScriptShell {
        public Shortcut CreateShortcut(string path) { return new Shortcut { path = path }; }

        internal sealed class Shortcut {
            internal string path;
            public string TargetPath { get; set; }
            public string IconLocation { get; set; }
            public string Description { get; set; }
            public void Save() { File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "IconLocation=" + IconLocation, "Description=" + Description }); }
        }
    }

    internal static class Marshal {
        // The stand-in objects hold no COM reference count.
        public static int FinalReleaseComObject(object o) { return 0; }
        public static int SizeOf<T>(T structure) { return InteropMarshal.SizeOf(structure); }
        public static int SizeOf(System.Type type) { return InteropMarshal.SizeOf(type); }
        public static int GetLastWin32Error() { return InteropMarshal.GetLastWin32Error(); }
        public static IntPtr AllocHGlobal(int size) { return InteropMarshal.AllocHGlobal(size); }
        public static object PtrToStructure(IntPtr pointer, System.Type type) { return InteropMarshal.PtrToStructure(pointer, type); }
        public static string PtrToStringUni(IntPtr pointer) { return InteropMarshal.PtrToStringUni(pointer); }
        public static void FreeHGlobal(IntPtr pointer) { InteropMarshal.FreeHGlobal(pointer); }
    }
}
