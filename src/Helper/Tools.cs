/*
 * Decides whether the system is Windows 11 or later using only the CurrentBuildNumber value under
 * HKLM's Windows NT CurrentVersion key.
 */
using Microsoft.Win32;
using System;

namespace Helper
{
    class Tools
    {
        /// <summary>
        /// Check if current OS is Windows 11 or above.
        /// </summary>
        /// <returns>True if current OS is Windows11 or above</returns>
        public static bool IsWin11OrAbove()
        {
            var regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            var productNameStr = Registry.GetValue(regPath, "productName", "").ToString();
            var osVersion = Registry.GetValue(regPath, "ReleaseId", "").ToString();
            var osBuild = System.Environment.OSVersion.Version.ToString();
            var osArch = System.Environment.Is64BitOperatingSystem;

            // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\CurrentBuildNumber
            // 22000 -> Win11
            var CurrentBuildNumberStr = Registry.GetValue(regPath, "CurrentBuildNumber", "").ToString();
            var UBRStr = Registry.GetValue(regPath, "UBR", "").ToString();
            try
            {
                // Example: '22631' parses to 22631, which is at least 22000, giving true; '19045'
                // gives false; empty or non-numeric text makes Convert throw and the catch returns
                // false.
                var CurrentBuildNumber = Convert.ToInt32(CurrentBuildNumberStr);
                if (CurrentBuildNumber >= 22000)
                    return true;
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
