/*
 * Looks up Windows services by name and reports or changes their state. Each method finds its
 * controller through GetServiceByName and closes it again before returning. The other members are
 * the small helpers the installer shares: version, temp files, folders, registry and region.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace WebInstaller.Helpers
{
	public static class HelperFunctions
	{
		/// <summary>
		/// Names match case-insensitively under the current culture. Every non-matching controller
		/// is closed, and null is returned when no service matches or the services cannot be
		/// listed.
		/// </summary>
		public static ServiceController GetServiceByName(string serviceName)
		{
			ServiceController service = null;
			ServiceController[] services;

			try
			{
				services = ServiceController.GetServices();
			}
			catch (Exception)
			{
				return null;
			}

			foreach (var currentService in services)
				if (currentService.ServiceName.Equals(serviceName, StringComparison.CurrentCultureIgnoreCase))
					service = currentService;
				else
					currentService.Close();

			return service;
		}

		public static bool IsServiceInstalledAndRunning(string serviceName)
		{
			var service = GetServiceByName(serviceName);
			if (service != null)
			{
				// A service that is stopping still counts as running.
				if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StopPending)
				{
					service.Close();
					return true;
				}
				service.Close();
			}

			return false;
		}

		/// <summary>
		/// Returns false when the service is missing, when Stop throws, or when it has not reached
		/// Stopped within 10 seconds, since WaitForStatus then throws.
		/// </summary>
		public static bool StopService(string serviceName)
		{
			var service = GetServiceByName(serviceName);
			if (service != null)
				try
				{
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
					service.Close();
				}
				catch
				{
					service.Close();
					return false;
				}
			else
				return false;

			return true;
		}

		public static Version AppVersion => Assembly.GetExecutingAssembly().GetName().Version;

		private static readonly Random Random = new Random();

		/// <summary>
		/// Letters and digits, chosen at random.
		/// </summary>
		public static string RandomString(int length)
		{
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
			lock (Random)
				return new string(Enumerable.Range(0, length).Select(i => chars[Random.Next(chars.Length)]).ToArray());
		}

		public static string ExceptionDetails(this Exception ex)
		{
			return ExceptionHelpers.GetExceptionDetails(ex);
		}

		/// <summary>
		/// A new file name in the temp folder with the given ending; the file is created empty when
		/// asked to.
		/// </summary>
		public static string GetTempFile(string extension, bool create)
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
			if (create)
				File.Create(file).Dispose();
			return file;
		}

		/// <summary>
		/// Deletes the folder with all it holds, read-only files included.
		/// </summary>
		public static void DeleteDirectoryRecursive(string path)
		{
			foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
				File.SetAttributes(file, FileAttributes.Normal);
			Directory.Delete(path, true);
		}

		/// <summary>
		/// Runs the action once the delay has passed: on the thread pool, or else on the calling
		/// thread's synchronization context (the UI thread), again and again when repeat is set.
		/// </summary>
		public static void DelayExecution(Action action, int milliseconds, bool runOnThreadPool, bool repeat)
		{
			var scheduler = runOnThreadPool ? TaskScheduler.Default : TaskScheduler.FromCurrentSynchronizationContext();
			Task.Delay(milliseconds).ContinueWith(task =>
			{
				action();
				if (repeat)
					DelayExecution(action, milliseconds, runOnThreadPool, true);
			}, scheduler);
		}

		public static Version GetOsVersion()
		{
			return OsHelpers.GetOsVersion();
		}

		/// <summary>
		/// The two-letter code of the system's region, such as "DE".
		/// </summary>
		public static string GetSystemRegionCode()
		{
			return RegionInfo.CurrentRegion.TwoLetterISORegionName;
		}

		/// <summary>
		/// A value from the 64-bit view of the hive on 64-bit Windows, or the default when the key
		/// or the value is missing or of another type.
		/// </summary>
		public static T GetRegistryValue<T>(string keyPath, string valueName, T defaultValue, RegistryHive hive)
		{
			using (var baseKey = RegistryKey.OpenBaseKey(hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
			using (var key = baseKey.OpenSubKey(keyPath))
				return key?.GetValue(valueName) is T value ? value : defaultValue;
		}
	}
}
