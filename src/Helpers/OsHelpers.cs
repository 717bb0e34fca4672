/*
 * Reports the Windows version, preferring the build details in the registry and falling back to
 * Environment.OSVersion when the key is absent or any step throws.
 */
using System;
using Microsoft.Win32;

namespace WebInstaller.Helpers
{
	public static class OsHelpers
	{
		public static Version GetOsVersion()
		{
			var osVersion = Environment.OSVersion.Version;
			try
			{
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", RegistryKeyPermissionCheck.ReadSubTree);
                if (key != null)
				{
					// Newer systems have CurrentMajorVersionNumber, giving for example 10.0.19045.
					// Older ones fall back to CurrentVersion plus build, for example "6.1" and
					// "7601" giving 6.1.7601.
					osVersion = !string.IsNullOrEmpty(key.GetValue("CurrentMajorVersionNumber", string.Empty).ToString())
					                          ? new Version(key.GetValue("CurrentMajorVersionNumber") + "." + key.GetValue("CurrentMinorVersionNumber") + "." + key.GetValue("CurrentBuildNumber"))
					                          : new Version(key.GetValue("CurrentVersion") + "." + key.GetValue("CurrentBuildNumber"));
					key.Close();
				}
			}
			catch (Exception) { }

			return osVersion;
		}
	}
}
