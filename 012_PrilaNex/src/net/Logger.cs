/*
 * Sends application log output to log4net, configured from an XML file in the application's base
 * directory that is watched for changes. The static constructor loads that file, takes the logger
 * for this class, and registers global properties: the executing assembly's version and three
 * objects that read the current request's OWIN context each time their value is taken. The static
 * methods write through that shared logger. CreateLogger returns ILogger objects bound to a type
 * or name that map severities the same way.
 */
using log4net;
using Microsoft.Owin;
using PrilaNex.AppModel;
using PrilaNex.Utils;
using PrilaNex.Web;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Web;
using System.Web.Http;

namespace PrilaNex.net
{
    public static class Logger
    {
        private static ILog Instance;

        /// <summary>
        /// Runs before any member is used, so the configuration is loaded and Instance is set
        /// before any logging call. Calling CreateLogger also triggers this constructor.
        /// </summary>
        static Logger()
        {
            log4net.Config.XmlConfigurator.ConfigureAndWatch(
                new FileInfo(GetLogConfigPath()));
            Instance = LogManager.GetLogger(typeof(Logger));
            log4net.GlobalContext.Properties["PrilaNexVersion"] =
                Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AddCustomProperties();
        }

        /// <summary>
        /// Supplies the user id of the current request's principal, or null when there is no
        /// context, no user, or an id of zero or less. GetFixedObject returns the string so the
        /// value is fixed while the request's call context is still available.
        /// </summary>
        private class RequestUser : log4net.Core.IFixingRequired
        {
            public override string ToString()
            {
                // A context is found only if something earlier in the same logical call flow
                // stored it under this key. Otherwise the result is null.
                IOwinContext Context = CallContext.LogicalGetData("IOwinContext") as Microsoft.Owin.IOwinContext;
                IPrincipal User = Context?.Request.User;
                if (User != null)
                {
                    long UserId = ControllerBase.GetUserId(User);
                    if (UserId > 0)
                        return UserId.ToString();
                }
                return null;
            }

            public object GetFixedObject() { return ToString(); }
        }

        private class SourceAddress : log4net.Core.IFixingRequired
        {
            public override string ToString()
            {
                // Any failure while reading the address becomes null, so rendering a log event
                // never throws from here.
                try
                {
                    IOwinContext Context = CallContext.LogicalGetData("IOwinContext") as Microsoft.Owin.IOwinContext;
                    return Context?.Request.RemoteIpAddress;
                }
                catch
                {
                    return null;
                }
            }
            public object GetFixedObject() { return ToString(); }
        }


        private class LocalAddress : log4net.Core.IFixingRequired
        {
            public object GetFixedObject() { return ToString(); }

            public override string ToString()
            {
                try
                {
                    IOwinContext Context = CallContext.LogicalGetData("IOwinContext") as Microsoft.Owin.IOwinContext;
                    return Context?.Request.LocalIpAddress;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// One instance of each type serves every request, because the value is computed per event
        /// from the call context and not stored.
        /// </summary>
        private static void AddCustomProperties()
        {
            log4net.GlobalContext.Properties["UserId"] = new RequestUser();
            log4net.GlobalContext.Properties["SourceAddress"] = new SourceAddress();
            log4net.GlobalContext.Properties["LocalAddress"] = new LocalAddress();
        }

        public static void LogMessage(LogSeverity severity, String message)
        {
            // A severity not matched here is dropped without any output.
            switch(severity)
            {
                case LogSeverity.Debug:
                    Instance.Debug(message);
                    break;
                case LogSeverity.Information:
                    Instance.Info(message);
                    break;
                case LogSeverity.Warning:
                    Instance.Warn(message);
                    break;
                case LogSeverity.Error:
                    Instance.Error(message);
                    break;
                case LogSeverity.Fatal:
                    Instance.Fatal(message);
                    break;
            }
        }

        public static void LogException(LogSeverity severity, Exception exception, string message = null)
        {
            // The exception and the optional message are combined into one text, which is then
            // logged at the given severity.
            LogMessage(severity, Utilities.ToDetailedString(exception, message));
        }

        public static ILogger CreateLogger(Type type)
        {
            return new SpecificLogger(type);
        }

        public static ILogger CreateLogger(string name)
        {
            return new SpecificLogger(name);
        }


        /// <summary>
        /// Writes through its own named ILog, but the global properties above still apply to its
        /// events.
        /// </summary>
        private class SpecificLogger: ILogger
        {
            private ILog Instance;
            public SpecificLogger(Type type) { Instance = LogManager.GetLogger(type); }
            public SpecificLogger(String name) { Instance = LogManager.GetLogger(name); }

            public void LogMessage(LogSeverity severity, String message)
            {
                switch (severity)
                {
                    case LogSeverity.Debug:
                        Instance.Debug(message);
                        break;
                    case LogSeverity.Information:
                        Instance.Info(message);
                        break;
                    case LogSeverity.Warning:
                        Instance.Warn(message);
                        break;
                    case LogSeverity.Error:
                        Instance.Error(message);
                        break;
                    case LogSeverity.Fatal:
                        Instance.Fatal(message);
                        break;
                }
            }

            public void LogException(LogSeverity severity, Exception exception, string message)
            {
                LogMessage(severity, Utilities.ToDetailedString(exception, message));
            }
        }

        private static string GetLogConfigPath()
        {
            // The configuration is always read from this fixed file name under the base directory,
            // whatever the current working directory is.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrilaNexWeb.log4net.xml");
        }
    }
}
