// The activity runner's own logger (ActivityRunner.log4net.xml beside the executable), like the
// server's (012 src/net/Logger.cs) and ScheduleRunner's (007 src/PrilaNex/net/Logger.cs) loggers;
// the runner's files call it as Logger.LogMessage, Logger.LogException and net.Logger.CreateLogger.
using System;
using System.IO;
using System.Reflection;
using log4net;
using PrilaNex.AppModel;
using PrilaNex.Utils;

namespace PrilaNex.net
{
    public static class Logger
    {
        private static readonly ILog Instance;

        /// <summary>
        /// Runs on first use, so log4net is configured before any message is written; the file is
        /// watched, so edits take effect without a restart.
        /// </summary>
        static Logger()
        {
            // PrilaNex.net's Logger (the add-in's, which Integration logs through) configures log4net
            // from the add-in's settings on first use; it is set up first, so the runner's settings stand.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(Type.GetType("PrilaNex.net.Logger, PrilaNex.net", true).TypeHandle);
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(GetLogConfigPath()));
            Instance = LogManager.GetLogger(typeof(Logger));
            GlobalContext.Properties["PrilaNexVersion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private static string GetLogConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivityRunner.log4net.xml");
        }

        private static void Write(ILog log, LogSeverity severity, string message)
        {
            switch (severity)
            {
                case LogSeverity.Trace:
                case LogSeverity.Debug:
                    log.Debug(message);
                    break;
                case LogSeverity.Info:
                    log.Info(message);
                    break;
                case LogSeverity.Warn:
                    log.Warn(message);
                    break;
                case LogSeverity.Error:
                    log.Error(message);
                    break;
                case LogSeverity.Critical:
                    log.Fatal(message);
                    break;
            }
        }

        public static void LogMessage(LogSeverity severity, string message)
        {
            Write(Instance, severity, message);
        }

        public static void LogException(LogSeverity severity, Exception exception, string message = null)
        {
            Write(Instance, severity, exception.ToDetailedString(message));
        }

        public static ILogger CreateLogger(Type type)
        {
            return new SpecificLogger(LogManager.GetLogger(type));
        }

        public static ILogger CreateLogger(string name)
        {
            return new SpecificLogger(LogManager.GetLogger(name));
        }

        /// <summary>Writes under the logger name given, with the configuration set up above.</summary>
        private class SpecificLogger : ILogger
        {
            private readonly ILog log;

            public SpecificLogger(ILog log)
            {
                this.log = log;
            }

            public void LogMessage(LogSeverity severity, string message)
            {
                Write(log, severity, message);
            }

            public void LogException(LogSeverity severity, Exception exception, string message = null)
            {
                Write(log, severity, exception.ToDetailedString(message));
            }
        }
    }
}
