using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dorletia
{
    /// <summary>
    /// Windows logon of another user (LogonUser) for the network resources that follow; nothing to do on other systems.
    /// </summary>
    public class Impersonation : IDisposable
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private IntPtr token = IntPtr.Zero;

        public Impersonation(string domain, string user, string password)
        {
            if (OperatingSystem.IsWindows()
                && !LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            if (token != IntPtr.Zero && !ImpersonateLoggedOnUser(token))
            {
                int error = Marshal.GetLastWin32Error();
                CloseHandle(token);
                token = IntPtr.Zero;
                throw new Win32Exception(error);
            }
        }

        public void Dispose()
        {
            if (token != IntPtr.Zero)
            {
                RevertToSelf();
                CloseHandle(token);
            }
            token = IntPtr.Zero;
        }
    }
}
