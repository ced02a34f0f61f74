/*
 * Reads the Windows version by calling RtlGetVersion in ntdll through P/Invoke, filling a struct
 * laid out like the native version record. GetVersion formats the result as text, and
 * UnderWindows10 compares the major number.
 */
using System.Runtime.InteropServices;

namespace AcarsLib.Utils
{
    public static class WindowsVersion
    {
        /// <summary>
        /// Sequential Unicode layout makes the fields line up with the native structure, with the
        /// service-pack text as a fixed 128-character buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct OsVersionInfo
        {
            internal uint OsVersionInfoSize;
            internal readonly uint MajorVersion;
            internal readonly uint MinorVersion;
            private readonly uint BuildNumber;
            private readonly uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            private readonly string CSDVersion;

            public override string ToString()
            {
                // Formats the version as major.minor.build followed by the service-pack text.
                return $"{MajorVersion}.{MinorVersion}.{BuildNumber}.{CSDVersion}";
            }
        }

        [DllImport("ntdll.dll", SetLastError = true)]
        internal static extern uint RtlGetVersion(ref OsVersionInfo versionInformation);

        public static string GetVersion()
        {
            // The size field is filled in before the call, as the API requires.
            var ver = new OsVersionInfo { OsVersionInfoSize = (uint)Marshal.SizeOf<OsVersionInfo>() };
            RtlGetVersion(ref ver);
            return ver.ToString();
        }

        public static bool UnderWindows10()
        {
            // Sets the size field before the call, in the same way as GetVersion.
            var ver = new OsVersionInfo { OsVersionInfoSize = (uint)Marshal.SizeOf<OsVersionInfo>() };
            RtlGetVersion(ref ver);
            // A major version of 6 gives true, and 10 or above gives false.
            return ver.MajorVersion < 10;
        }
    }
}
