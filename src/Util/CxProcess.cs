/*
 * Launches a program into the interactive user's session from a service. It finds the session
 * attached to the physical console and takes that session's user token. It builds the user's
 * environment block from the token and passes both to CreateProcessAsUser on the interactive
 * desktop. GetProcessUserName separately reads the signed-in user's name for a given session. The
 * class keeps no state, and each call acquires and releases its own native handles and buffers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValtaBex.Util
{
    /// <summary>
    /// Starts programs in the signed-in user's session from this LocalSystem service, through the
    /// Windows terminal services and user environment API.
    /// </summary>
    public static class CxProcess
    {
        private const int WTSUserName = 5;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        private const uint NORMAL_PRIORITY_CLASS = 0x00000020;

        /// <summary>
        /// Field order and types mirror the native STARTUPINFO layout, so they must not be
        /// reordered or retyped. With CharSet.Ansi the string fields marshal as single-byte string
        /// pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        /// <summary>
        /// The session attached to the physical console.
        /// </summary>
        public static int GetCurrentSessionId()
        {
            // When no session is attached to the console, the native call returns 0xFFFFFFFF,
            // which reads here as -1. WTSQueryUserToken then fails for it and
            // ProcessStartByUserContext returns false.
            return WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Sets userName to the user signed in to the session; leaves it as it was when the query
        /// fails.
        /// </summary>
        public static void GetProcessUserName(int sessionId, ref string userName)
        {
            IntPtr buffer;
            int bytesReturned;
            // IntPtr.Zero selects the local server. The buffer belongs to the terminal services
            // API, so its text is copied into a managed string and the buffer is then handed back
            // with WTSFreeMemory.
            if (WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out buffer, out bytesReturned))
            {
                userName = Marshal.PtrToStringAnsi(buffer);
                WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// Starts the program as the user of the active console session, on that user's desktop
        /// and with that user's environment.
        /// </summary>
        public static bool ProcessStartByUserContext(string path, string args)
        {
            IntPtr userToken = IntPtr.Zero;
            IntPtr environment = IntPtr.Zero;
            try
            {
                // The user token is needed both to build the environment and to start the process.
                // If either call fails the method returns false, and the finally block still
                // releases whatever was obtained.
                if (!WTSQueryUserToken(GetCurrentSessionId(), out userToken) ||
                    !CreateEnvironmentBlock(out environment, userToken, false))
                {
                    return false;
                }

                STARTUPINFO startupInfo = new STARTUPINFO();
                // cb tells the API the size of the structure it was given. The other fields stay
                // zero, so window position, size and show state are left to their defaults.
                startupInfo.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                // Naming the interactive window station's default desktop puts the program's
                // windows where the signed-in user sees them.
                startupInfo.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION processInformation;
                // The path is quoted so that a path containing spaces stays the first argument.
                // For example, path C:\A B\x.exe with args /s gives the command line "C:\A
                // B\x.exe" /s. A writable buffer is passed because CreateProcess may write into
                // the command line.
                StringBuilder commandLine = new StringBuilder("\"" + path + "\" " + args);

                // CREATE_UNICODE_ENVIRONMENT must be set because the block built by
                // CreateEnvironmentBlock holds Unicode strings.
                if (!CreateProcessAsUser(userToken, path, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    NORMAL_PRIORITY_CLASS | CREATE_UNICODE_ENVIRONMENT, environment, null, ref startupInfo, out processInformation))
                {
                    return false;
                }
                // The method does not wait for the program, so both handles are closed at once
                // while the started process keeps running.
                CloseHandle(processInformation.hThread);
                CloseHandle(processInformation.hProcess);
                return true;
            }
            finally
            {
                // Runs on every return path, including the early false returns, so neither the
                // environment block nor the token handle is left open.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }
            }
        }
    }
}
