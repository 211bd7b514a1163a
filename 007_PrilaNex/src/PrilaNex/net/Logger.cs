using log4net;
using log4net.Repository;
using System;
using System.IO;
using System.Reflection;
using PrilaNex.Utils;
using ApplicationException = System.ApplicationException;

namespace PrilaNex.net
{
	public static class Logger
	{
		/// <summary>
		/// Runs on first use of Logger, so log4net is configured before any message or
		/// SpecificLogger is created. ConfigureAndWatch reloads the file when it changes.
		/// </summary>
		static Logger()
		{
			log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(GetLogConfigPath()));
			Instance = log4net.LogManager.GetLogger(typeof(Logger));
			// Stored as a global property so log layouts can print the version.
			GlobalContext.Properties["PrilaNexVersion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}


		// Interesting note from https://logging.apache.org/log4net/release/manual/configuration.html
		// Another class of issues arises due to the fact that in .NET one and the same file can
		// appear in several different ways on the file system or even on the network. For
		// example when using mapped drives on windows the file address can change depending on
		// the active user. In this case it might be easier to specify the fully qualified file
		// path within the logging configuration that can be easily determined and is
		// guaranteed not to change.
		private static string GetLogConfigPath()
		{
			// BaseDirectory gives an absolute path that does not depend on the working directory.
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScheduleRunner.log4net.xml");
		}

		private static log4net.ILog Instance;

		public static void LogMessage(AppModel.LogSeverity severity, string message)
		{
			// A severity not listed here is dropped without logging.
			switch (severity)
			{
				case AppModel.LogSeverity.Debug:
					Instance.Debug(message);
					break;
				case AppModel.LogSeverity.Info:
					Instance.Info(message);
					break;
				case AppModel.LogSeverity.Warning:
					Instance.Warn(message);
					break;
				case AppModel.LogSeverity.Error:
					Instance.Error(message);
					break;
				case AppModel.LogSeverity.Fatal:
					Instance.Fatal(message);
					break;
			}
		}

		public static void LogException(AppModel.LogSeverity severity, Exception exception, string message = null)
		{
			// The message and the exception details are combined into one log entry.
			LogMessage(severity, exception.ToDetailedString(message));
		}

		public static ILogger CreateLogger(Type type)
		{
			return new SpecificLogger(type);
		}

		public static ILogger CreateLogger(string name)
		{
			return new SpecificLogger(name);
		}

		private class SpecificLogger : ILogger
		{
			public SpecificLogger(Type type)
			{
				// Sets this class's own Instance, not the static one in Logger.
				Instance = log4net.LogManager.GetLogger(type);
			}

			public SpecificLogger(string name)
			{
				Instance = log4net.LogManager.GetLogger(name);
			}

			private log4net.ILog Instance;

			public void LogMessage(AppModel.LogSeverity severity, string message)
			{
				switch (severity)
				{
					case AppModel.LogSeverity.Debug:
						Instance.Debug(message);
						break;
					case AppModel.LogSeverity.Info:
						Instance.Info(message);
						break;
					case AppModel.LogSeverity.Warning:
						Instance.Warn(message);
						break;
					case AppModel.LogSeverity.Error:
						Instance.Error(message);
						break;
					case AppModel.LogSeverity.Fatal:
						Instance.Fatal(message);
						break;
				}
			}

			public void LogException(AppModel.LogSeverity severity, Exception exception, string message)
			{
				LogMessage(severity, exception.ToDetailedString(message));
			}
		}
	}

	public interface ILogger
	{
		void LogMessage(AppModel.LogSeverity severity, string message);
		void LogException(AppModel.LogSeverity severity, Exception exception, string message = null);
	}
}
