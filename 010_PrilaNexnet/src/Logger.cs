/*
 * Routes application log messages through log4net, configured from an XML settings file kept under
 * the user's local application data folder. The static constructor runs once, before first use. It
 * makes sure the folder and its Logs subfolder exist and writes a default settings file from an
 * embedded resource if none is present. It then has log4net watch that file, so edits are picked
 * up while the program runs. The static methods log through one shared logger, while CreateLogger
 * hands out ILogger instances bound to a type or name; both map the five LogSeverity values onto
 * log4net levels the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using ExcelDna.Integration;

using PrilaNex.AppModel;
using PrilaNex.Utils;

namespace PrilaNex.net
{
    public static class Logger
    {
        static log4net.ILog Instance;

        /// <summary>
        /// Returns the full path of the settings file, creating directories and the file as needed;
        /// an existing file is never overwritten, so user edits survive.
        /// </summary>
        static string GetLogConfigPath()
        {
            string localAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string skFolderPath = Path.Combine(localAppPath, "PrilaNex");

            // Ensure folders exist
            Directory.CreateDirectory(skFolderPath);
            Directory.CreateDirectory(Path.Combine(skFolderPath, "Logs"));

            // Confirm at least 1 settings file is present on disk
            string logFileName = "PrilaNex.log4net.xml";
            string logSettingsPath = Path.Combine(skFolderPath, logFileName);

            // Create a file with default settings if none exist
            if (!File.Exists(logSettingsPath))
            {
                // Default contents come from an embedded resource of type SOURCE whose name
                // matches the settings file name.
                byte[] data = ResourceHelper.LoadResourceBytes(AssemblyManager.hModule, "SOURCE", logFileName);
                File.WriteAllBytes(logSettingsPath, data);
            }

            return logSettingsPath;
        }

        static Logger()
        {
            // Initialize the XmlConfigurator to process the log4net:Appender sections to route logging output
            // Keep watching the file for changes
            XmlConfigurator.ConfigureAndWatch(new FileInfo(GetLogConfigPath()));

            // Create our singleton instance
            Instance = LogManager.GetLogger(typeof(Logger));

            // Stored as a global property so layouts in the settings file can include the assembly
            // version in log output.
            log4net.GlobalContext.Properties["PrilaNexVersion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static void LogMessage(LogSeverity severity, string message)
        {
            // A severity outside these five cases matches nothing, so the message is not logged.
            switch (severity)
            {
                case LogSeverity.Debug:
                    Instance.Debug(message);
                    break;

                case LogSeverity.Normal:
                    Instance.Info(message);
                    break;

                case LogSeverity.Warning:
                    Instance.Warn(message);
                    break;

                case LogSeverity.Error:
                    Instance.Error(message);
                    break;

                case LogSeverity.Critical:
                    Instance.Fatal(message);
                    break;
            }
        }

        public static void LogException(LogSeverity severity, Exception exception, string message = null)
        {
            // The exception and the optional message are combined into one string by
            // ToDetailedString, then logged at the given severity.
            string theFullString = exception.ToDetailedString(message);
            LogMessage(severity, theFullString);
        }

        /// <summary>
        /// Each call returns a new wrapper, but log4net returns the same underlying logger for the
        /// same type or name.
        /// </summary>
        public static ILogger CreateLogger(Type type)
        {
            return new SpecificLogger(type);
        }

        public static ILogger CreateLogger(string name)
        {
            return new SpecificLogger(name);
        }

        /// <summary>
        /// ILogger bound to its own named log4net logger, so the settings file can filter or route
        /// its output separately; it repeats the static class's severity mapping.
        /// </summary>
        private class SpecificLogger : ILogger
        {
            private log4net.ILog Instance;

            public SpecificLogger(Type type)
            {
                Instance = LogManager.GetLogger(type);
            }

            public SpecificLogger(string name)
            {
                Instance = LogManager.GetLogger(name);
            }

            #region PrilaNex.AppModel.ILogger implementation

            public void LogMessage(LogSeverity severity, string message)
            {
                switch (severity)
                {
                    case LogSeverity.Debug:
                        Instance.Debug(message);
                        break;

                    case LogSeverity.Normal:
                        Instance.Info(message);
                        break;

                    case LogSeverity.Warning:
                        Instance.Warn(message);
                        break;

                    case LogSeverity.Error:
                        Instance.Error(message);
                        break;

                    case LogSeverity.Critical:
                        Instance.Fatal(message);
                        break;
                }
            }

            public void LogException(LogSeverity severity, Exception exception, string message)
            {
                string theFullString = exception.ToDetailedString(message);
                LogMessage(severity, theFullString);
            }

            #endregion
        }
    }
}
