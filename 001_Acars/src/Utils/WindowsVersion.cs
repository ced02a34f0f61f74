/*
 * Builds a display string such as "Caption - OSArchitecture" from the operating system's WMI
 * record. It returns an empty string if the query yields no rows.
 */
using System.Management;

namespace Acars.Utils
{
    public static class WindowsVersion
    {
        public static string GetVersion()
        {
            var version = "";
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection information = searcher.Get())
                if (information != null)
                {
                    // If several rows come back, each one overwrites the string, so the last row
                    // wins.
                    foreach (ManagementObject obj in information)
                    {
                        version = obj["Caption"].ToString() + " - " + obj["OSArchitecture"].ToString();
                    }
                }

            // Both replacements rewrite caption fragments into shorter names and leave any other
            // caption unchanged.
            version = version.Replace("NT 5.1.2600", "XP");
            version = version.Replace("NT 5.2.3790", "Server 2003");
            return version;
        }
    }
}
