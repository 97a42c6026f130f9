/*
 * Writes a .lnk file through the WScript.Shell COM object, pointing at target with workDir as its
 * start folder, the target's first icon and a description.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelnoTor.Setup
{
    // Creates .lnk shortcuts through the Windows Script Host shell object (late bound,
    // so no COM interop assembly is needed in the build).
    internal static class Shortcut
    {
        public static void Create(string lnkPath, string target, string workDir, string description)
        {
            // GetTypeFromProgID returns null when the ProgID is not registered, and that case
            // becomes a clear error.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new InvalidOperationException("Windows Script Host is not available, so shortcuts cannot be created.");
            object shell = Activator.CreateInstance(t);
            try
            {
                // CreateShortcut only returns an object bound to lnkPath; nothing is written to
                // disk until Save.
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
                try
                {
                    Type st = sc.GetType();
                    st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                    st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                    st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                    st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
                    // Save writes the file. If any property call throws, the finally blocks still
                    // release both COM objects.
                    st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                }
                finally { Marshal.FinalReleaseComObject(sc); }
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
    }
}
