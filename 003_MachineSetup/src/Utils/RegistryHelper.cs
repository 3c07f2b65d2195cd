using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace MachineSetup.Utils
{
    /// <summary>
    /// Looks up installed applications in the Add/Remove programs (Uninstall) keys of the 64-bit
    /// and the 32-bit registry.
    /// </summary>
    public static class RegistryHelper
    {
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Every application's entry: full key name with its hive and DisplayName.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> InstalledApplications()
        {
            foreach (var uninstallKey in UninstallKeys)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                {
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        using (var subKey = key.OpenSubKey(subKeyName))
                        {
                            var displayName = subKey?.GetValue("DisplayName") as string;
                            if (!string.IsNullOrEmpty(displayName))
                                yield return new KeyValuePair<string, string>(subKey.Name, displayName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The DisplayNames in Add/Remove programs; never null.
        /// </summary>
        public static IEnumerable<string> GetInstalledApplications()
        {
            return InstalledApplications().Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Full name (HKEY_LOCAL_MACHINE\...\Uninstall\{id}) of the entry with that DisplayName, or
        /// null.
        /// </summary>
        public static string GetInstalledAppRegistrySubKey(string displayName)
        {
            return InstalledApplications().Where(x => x.Value == displayName).Select(x => x.Key).FirstOrDefault();
        }
    }
}
