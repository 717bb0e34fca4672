/*
 * Process helpers for closing running programs by name, starting programs, and capturing a
 * program's console output. CloseProcess first asks the optional callback, then tries a graceful
 * close before a kill. The two list overloads just call it for each entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace WebInstaller.Helpers
{
	public static class ProcessHelpers
	{
		public static void CloseProcessList(IEnumerable<string> processNamesToClose, Func<string, bool> action = null)
		{
			foreach (string processToClose in processNamesToClose) CloseProcess(processToClose, action);
		}

		public static void CloseProcessList(IEnumerable<ProcessStartInfo> processNamesToClose, Func<string, bool> action = null)
		{
			foreach (var processToClose in processNamesToClose) CloseProcess(processToClose.FileName, action);
		}

		/// <summary>
		/// The name is reduced to a bare process name, so "C:\app\Foo.exe" searches for "Foo". The
		/// callback runs once, before any process is touched. If it returns false, nothing is
		/// closed and false is returned. If it throws, closing goes ahead. The result is true once
		/// any process got through the close and kill step without an exception, and false when
		/// none were running.
		/// </summary>
		public static bool CloseProcess(string processNameToClose, Func<string, bool> action = null)
		{
			bool successfullyKilled = false;
			string processName = Path.GetFileNameWithoutExtension(processNameToClose);
			var processes = Process.GetProcessesByName(processName);
			if (processes.Length > 0)
			{
				try
				{
					if (action != null)
						if (!action(processName))
							return false;
				}
				catch
				{
				}

				foreach (var process in processes)
				{
					process.CloseMainWindow();
					// Each process gets half a second to exit after the close request, so closing
					// n processes takes at least n × 500 ms.
					System.Threading.Thread.Sleep(500);
					try
					{
						if (!process.HasExited)
							process.Kill();

						successfullyKilled = true;
					}
					catch (Exception)
					{
					}

					process.Dispose();
					process.Close();
				}
			}

            return successfullyKilled;
		}

		/// <summary>
		/// With waitForExit the task completes when the process exits. The handler is attached
		/// before Start, so a fast exit is not missed. Otherwise the task is already complete
		/// before Start runs. If Start throws, the exception reaches the caller directly, not
		/// through the task. The "runas" verb depends on UseShellExecute, which is left at its
		/// default.
		/// </summary>
		public static Task RunProcessAsync(string fileName, string arguments = "", bool waitForExit = true, bool runAs = false)
		{
			var tcs = new TaskCompletionSource<bool>();
            var process = new Process
            {
                StartInfo =
                new ProcessStartInfo()
                {
                    FileName = fileName,
					WorkingDirectory = Path.GetDirectoryName(fileName) ?? string.Empty,
                    Arguments = arguments,
                    Verb = runAs ? "runas" : string.Empty
                },
                EnableRaisingEvents = true
            };

            if (waitForExit)
				process.Exited += delegate(object sender, EventArgs args)
				{
					tcs.SetResult(true);
					process.Dispose();
				};
			else
				tcs.SetResult(true);

			try
			{
				process.Start();
			}
			catch
			{
				process.Dispose();
				throw;
			}

			if (!waitForExit)
				process.Dispose();

			return tcs.Task;
		}

		/// <summary>
		/// The file-exists check uses FileName as given, so a bare name resolved through PATH, such
		/// as "cmd.exe", returns an empty string unless the override flag is set.
		/// </summary>
		public static string ExecuteProcessAndGetResult(string aProcessFile, string arguments = "", bool overrideFileExistsCheck = false)
		{
			return ExecuteProcessAndGetResult(new ProcessStartInfo
			{
				Arguments = arguments,
				FileName = aProcessFile
			}, overrideFileExistsCheck);
		}

		public static string ExecuteProcessAndGetResult(ProcessStartInfo aProcessInfo, bool overrideFileExistCheck = false)
		{
			// Standard output can only be redirected with UseShellExecute off.
			aProcessInfo.RedirectStandardOutput = true;
			aProcessInfo.UseShellExecute = false;
			aProcessInfo.CreateNoWindow = true;
			if (overrideFileExistCheck || File.Exists(aProcessInfo.FileName))
				try
				{
					using (var process = Process.Start(aProcessInfo))
						if (process != null)
						{
							// The wait is capped at 100 ms, but ReadToEnd then blocks until the
							// process closes its output. The returned text is therefore the full
							// output, and this call can block for as long as the process runs.
							process.WaitForExit(100);
							return process.StandardOutput.ReadToEnd();
						}
				}
				catch (Exception)
				{
					return string.Empty;
				}

			return string.Empty;
		}
	}
}
