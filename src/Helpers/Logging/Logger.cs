/*
 * Configures log4net in code: a size-rolling file log plus an in-memory appender on the root
 * logger, with Info as the minimum level.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace WebInstaller.Helpers.Logging
{
	public static class Logger
	{
		/// <summary>
		/// Each call adds another pair of appenders to the root, so entries are written once per
		/// call made.
		/// </summary>
		public static void Setup()
		{
			var hierarchy = (Hierarchy)LogManager.GetRepository();

			var patternLayout = new PatternLayout
			{
				ConversionPattern = "%date [%thread] %-5level %logger - %message%newline"
			};
			patternLayout.ActivateOptions();

			// log4net resolves the relative file name against the program's own folder. The file
			// rolls at 1 GB and keeps 5 backups, so at most about 6 GB are used.
			var roller = new RollingFileAppender
			{
				AppendToFile = true,
				File = @"Installer.log",
				Layout = patternLayout,
				MaxSizeRollBackups = 5,
				MaximumFileSize = "1GB",
				RollingStyle = RollingFileAppender.RollingMode.Size,
				StaticLogFileName = true
			};
			roller.ActivateOptions();
			hierarchy.Root.AddAppender(roller);

			var memory = new MemoryAppender();
			memory.ActivateOptions();
			hierarchy.Root.AddAppender(memory);

			// Debug entries are dropped. Setting Configured marks the repository ready after the
			// appenders are in place.
			hierarchy.Root.Level = log4net.Core.Level.Info;
			hierarchy.Configured = true;
		}
	}
}
