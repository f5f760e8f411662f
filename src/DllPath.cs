/*
 * Lets native libraries for the process bitness be found by appending the x64 or x86 folder beside
 * this assembly to the process PATH, once per process; an 8-byte pointer size means a 64-bit
 * process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Selnenia.Device
{
    static class DllPath
    {
        static object monitor = new object();
        static bool inited = false;

        public static bool Is64BitProcess()
        {
            return Marshal.SizeOf(typeof(IntPtr)) == 8;
        }

        public static void init()
        {
            lock (monitor)
            {
                if (inited) return;

                // 現在のメイン dll の path を得る
                var this_path = typeof(DllPath).Assembly.Location;
                var dir_path = Path.Combine(Path.GetDirectoryName(this_path), Is64BitProcess() ? @"x64" : @"x86");

                // env.PATH に x64 / x86 のディレクトリを加える
                var lib_path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // The folder goes last, so existing PATH entries are searched first.
                lib_path = string.Format("{0}{1}{2}", lib_path, Path.PathSeparator, dir_path);
                Environment.SetEnvironmentVariable("PATH", lib_path);

                inited = true;
            }
        }
    }
}
