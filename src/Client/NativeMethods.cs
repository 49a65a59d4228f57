/*
 * Wraps the Windows shell's command-line parser, so a raw command line string is split into
 * arguments using the same quoting rules Windows applies. It also declares the delegate shape for
 * window message handlers. The native argument array is copied into managed strings and then
 * released.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.ComponentModel;

namespace Belmetra.Client
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        // Win32 helper methods

        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Reads numArgs consecutive pointer-sized slots (8 bytes each in a 64-bit process) and
        /// copies the UTF-16 string each slot points to. The finally block frees the native block
        /// on every path, including when argv is zero.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                var result = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                _LocalFree(argv);
            }
        }

        /// <summary>
        /// The handled out parameter tells the caller whether the message was consumed.
        /// </summary>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
