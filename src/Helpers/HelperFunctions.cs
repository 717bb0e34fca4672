/*
 * Looks up Windows services by name and reports or changes their state. Each method finds its
 * controller through GetServiceByName and closes it again before returning.
 */
using System;
using System.ServiceProcess;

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
					return false;
				}
			else
				return false;

			return true;
		}
	}
}
