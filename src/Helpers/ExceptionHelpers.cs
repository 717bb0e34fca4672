/*
 * Builds a CRLF-separated text report of an exception. It holds the assembly version, OS version
 * and service pack, the local date and time, the exception's type, message and stack trace, an
 * optional extra message, and one level of inner exception.
 */
using System;
using System.Reflection;

namespace WebInstaller.Helpers
{
	public static class ExceptionHelpers
	{
		public static string GetExceptionDetails(Exception ex, string additionalMessage = "")
		{
			string exceptionMessage = $"AppVersion: {Assembly.GetExecutingAssembly().GetName().Version}\r\n";
			// The service pack text is appended to the version with no separator. With no service
			// pack it adds nothing, so the line reads like "6.2.9200.0". The date and time use
			// current-culture short formats.
			exceptionMessage += "WinVersion: " + Environment.OSVersion.Version + Environment.OSVersion.ServicePack +
                        "\r\n" +
			                    "ExceptionData: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + "\r\n" +
			                    "ExceptionType: " + ex.GetType().FullName + "\r\n" +
			                    "ExceptionMessage: " + ex.Message + "\r\n" +
			                    "ExceptionType: " + ex.GetType().FullName + "\r\n" +
			                    "AdditionalMessage: " + additionalMessage + "\r\n" +
			                    "StackTrace:\r\n" + ex.StackTrace + "\r\n";
			// Only the direct inner exception is written. Exceptions nested deeper are not
			// included.
			if (ex.InnerException != null)
			{
				exceptionMessage += "\r\n======================INNER EXCEPTION===================\r\n" +
				                    "ExceptionType: " + ex.InnerException.GetType().FullName + "\r\n" +
				                    "ExceptionMessage: " + ex.InnerException.Message + "\r\n" +
				                    "ExceptionType: " + ex.InnerException.GetType().FullName + "\r\n" +
				                    "StackTrace:\r\n" + ex.InnerException.StackTrace + "\r\n";
			}

			return exceptionMessage;
		}
	}
}
