/*
 * Reads installer settings from the registry. It opens the base hives in the 64-bit view on 64-bit
 * Windows, so a 32-bit process reads the same keys as a 64-bit one and not the redirected
 * WOW6432Node copies.
 */
using System;
using Microsoft.Win32;
using WebInstaller.Theming;

namespace WebInstaller.Helpers.Registry
{
    public static class RegistryHelper
    {
        public static RegistryKey GetLocalMaschineRegistry()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        public static RegistryKey GetCurrentUserRegistryKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        public static string GetInstallationLanguage()
        {
            // Reads "Language" from the per-user key named after the current theme's short product
            // name. Returns an empty string when the key is absent.
            using (var key = GetCurrentUserRegistryKey().OpenSubKey($@"Software\{ApplicationThemeManager.Current.ProductNameShort}"))
            {
                if (key != null)
                {
                    return key.GetValue("Language", string.Empty).ToString();
                }
            }

            return string.Empty;
        }

        public static string GetInstallationDirectory()
        {
            // CreateSubKey creates the uninstall key when it is absent, so this needs write access
            // to HKLM. A key that has no InstallDir value gives an empty string.
            using (var key = GetLocalMaschineRegistry().CreateSubKey($@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{ApplicationThemeManager.Current.ProductName}"))
            {
                if (key != null)
                {
                    return key.GetValue("InstallDir", string.Empty).ToString();
                }
            }

            return string.Empty;
        }
    }
}
