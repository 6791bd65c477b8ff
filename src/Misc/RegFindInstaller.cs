using Microsoft.Win32;

namespace OutlookAddIn1.Misc
{
    public class RegFindInstaller
    {
        // This is the uninstall key which tells us what installs are on the machine
        const string regKeyUninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        // What is the name of the product that we are looking for
        const string regValueDisplayName = @"DisplayName";
        const string valueIdentifier = @"GalteRexNewOutlookAddin";

        // How we get the version number
        const string regValueDisplayVersion = @"DisplayVersion";

        // How do we discover where the application is actually installed
        const string regValueInstallLocation = @"InstallLocation";

        /// <summary>
        /// Scans the 32-bit view of the uninstall key for a DisplayName equal to the product id.
        /// Returns its DisplayVersion, with InstallLocation in path or empty, or the sentinel text
        /// when not found. A missing uninstall key makes hklmKey null and throws.
        /// </summary>
        public static string GetInstallVersion(out string path)
        {
            path = "";
            using (var hklmKey = Registry.LocalMachine.OpenSubKey(regKeyUninstall))
            {
                string[] subKeyNames = hklmKey.GetSubKeyNames();

                foreach (string name in subKeyNames)
                {
                    using (var subkey = hklmKey.OpenSubKey(name))
                    {
                        object displayName = subkey.GetValue(regValueDisplayName);
                        if (displayName != null)
                        {
                            // The comparison is exact and case-sensitive.
                            if (displayName.ToString() == valueIdentifier)
                            {
                                object version = subkey.GetValue(regValueDisplayVersion);
                                if (version != null)
                                {
                                    path = subkey.GetValue(regValueInstallLocation)?.ToString() ?? "";
                                    return version.ToString();
                                }
                            }
                        }
                    }
                }
            }
            return "VersionNotFoundInRegistry";
        }
    }
}
