/*
 * Wraps the two kernel32 imports used to map a module into the process. The Check helpers turn a
 * false or zero result into a Win32Exception carrying the last Win32 error, and otherwise return
 * the value unchanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SymSync
{
    static class Win32
    {
        public const int MAX_PATH = 260;
        public const string KERNEL32 = "kernel32.dll";

        [DllImport(KERNEL32, CharSet = CharSet.Auto, SetLastError=true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport(KERNEL32, SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        public static bool Check(bool ret)
        {
            if (!ret)
                throw new Win32Exception();

            return ret;
        }

        public static IntPtr Check(IntPtr ret)
        {
            if (IntPtr.Zero == ret)
                throw new Win32Exception();

            return ret;
        }
    }
}
