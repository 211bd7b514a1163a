using System;

namespace PrilaNex.AppModel
{
    /// <summary>Logs an exception (may be null) with a severity and a message.</summary>
    public delegate void LogExceptionDelegate(LogSeverity severity, Exception exception, string message);
}
