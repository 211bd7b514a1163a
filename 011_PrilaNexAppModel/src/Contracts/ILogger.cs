// A logger with a name of its own, as PrilaNex.net.Logger.CreateLogger gives it (010 src/Logger.cs,
// 012 src/net/Logger.cs, the runner's Logger) and 012 Plugins/DotNetModuleInfo.cs and 001 Plugins/*
// hold it. Written as 007 src/PrilaNex/net/Logger.cs declares it for ScheduleRunner alone; here in
// the lowest library so that every logger and the plug-in classes share one type.
using System;

namespace PrilaNex.net
{
    public interface ILogger
    {
        void LogMessage(AppModel.LogSeverity severity, string message);
        void LogException(AppModel.LogSeverity severity, Exception exception, string message = null);
    }
}
