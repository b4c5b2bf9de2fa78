/*
 * Imports library loading calls and uses them to test whether a DLL exports a named function.
 */
using System;

namespace ScreenTransfer
{
    public class Kernel32
    {

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(String filename);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr module);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr module, string procname);

        /// <summary>
        /// Returns false when the DLL cannot be loaded or lacks the export; the library is freed
        /// before returning, so only the lookup result is kept and the address is not used.
        /// </summary>
        public static bool ProcedureExists(string dll, string procedure)
        {
            IntPtr libHandle = LoadLibrary(dll);
            if (libHandle == IntPtr.Zero)
                return false;
            IntPtr procAddr = GetProcAddress(libHandle, procedure);
            FreeLibrary(libHandle);
            if (procAddr == IntPtr.Zero)
                return false;
            return true;
        }
    }
}
