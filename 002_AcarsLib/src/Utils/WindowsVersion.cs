using System.Runtime.InteropServices;

namespace AcarsLib.Utils
{
    public static class WindowsVersion
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct OsVersionInfo
        {
            private readonly uint OsVersionInfoSize;
            internal readonly uint MajorVersion;
            internal readonly uint MinorVersion;
            private readonly uint BuildNumber;
            private readonly uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            private readonly string CSDVersion;

            public override string ToString()
            {
                return $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{CSDVersion}";
            }
        }

        /// <summary>
        /// RtlGetVersion reports the real OS version, whatever the compatibility manifest says.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = true)]
        internal static extern uint RtlGetVersion(out OsVersionInfo versionInformation);

        public static string GetVersion()
        {
            // The size field is never filled in before the call, so the result depends on how the
            // API handles that field.
            OsVersionInfo ver;
            RtlGetVersion(out ver);
            return ver.ToString();
        }

        public static bool UnderWindows10()
        {
            OsVersionInfo ver;
            RtlGetVersion(out ver);
            // True for any major version below 10.
            return ver.MajorVersion < 10;
        }
    }
}
