using System;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    /// <summary>Loading the native engine and analyzer libraries (kernel32; libdl where there is no kernel32).</summary>
    internal static class NativeMethods
    {
        static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static IntPtr LoadLibrary(string lpFileName) => IsWindows ? Kernel32.LoadLibrary(lpFileName) : Libdl.dlopen(lpFileName, 2 /* RTLD_NOW */);

        public static IntPtr GetProcAddress(IntPtr hModule, string procName) => IsWindows ? Kernel32.GetProcAddress(hModule, procName) : Libdl.dlsym(hModule, procName);

        static class Kernel32
        {
            [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr LoadLibrary(string lpFileName);

            [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        }

        static class Libdl
        {
            [DllImport("libdl.so.2")]
            public static extern IntPtr dlopen(string fileName, int flags);

            [DllImport("libdl.so.2")]
            public static extern IntPtr dlsym(IntPtr handle, string symbol);
        }
    }
}
