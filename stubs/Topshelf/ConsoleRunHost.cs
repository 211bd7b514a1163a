// Replaces Topshelf.Hosts.ConsoleRunHost and Topshelf.Logging.HostLogger (the Topshelf package is not
// served here): runs the configured service in the console until Ctrl+C, process exit or HostControl.Stop.
using System;
using System.Threading;
using Topshelf.HostConfigurators;
using Topshelf.Logging;
using Topshelf.Runtime;

namespace Topshelf.Hosts
{
    public class ConsoleRunHost : Host, HostControl
    {
        readonly HostConfigurator settings;
        readonly Func<HostSettings, ServiceHandle> serviceFactory;
        readonly ManualResetEvent stopRequested = new ManualResetEvent(false);
        TopshelfExitCode exitCode = TopshelfExitCode.Ok;
        bool shuttingDown;

        internal ConsoleRunHost(HostConfigurator settings, Func<HostSettings, ServiceHandle> serviceFactory)
        {
            this.settings = settings;
            this.serviceFactory = serviceFactory;
        }

        public TopshelfExitCode Run()
        {
            var log = HostLogger.Get<ConsoleRunHost>();
            UnhandledExceptionEventHandler onUnhandled = (s, e) =>
            {
                if (settings.UnhandledExceptionPolicy != UnhandledExceptionPolicyCode.TakeNoAction)
                    log.Error("The service threw an unhandled exception", e.ExceptionObject as Exception);
                if (settings.UnhandledExceptionPolicy == UnhandledExceptionPolicyCode.CrashOnly)
                    Environment.Exit((int)TopshelfExitCode.AbnormalExit);
            };
            ConsoleCancelEventHandler onCancel = (s, e) =>
            {
                e.Cancel = true;
                log.Info("Control+C detected, stopping the service");
                stopRequested.Set();
            };
            EventHandler onExit = (s, e) =>
            {
                shuttingDown = true;
                stopRequested.Set();
            };
            AppDomain.CurrentDomain.UnhandledException += onUnhandled;
            Console.CancelKeyPress += onCancel;
            AppDomain.CurrentDomain.ProcessExit += onExit;
            WatchUnixSignals();
            try
            {
                ServiceHandle service = serviceFactory(settings);
                log.Info($"Starting {settings.ServiceName} in the console; press Control+C to stop");
                if (!service.Start(this))
                {
                    log.Error("The service failed to start", null);
                    return TopshelfExitCode.ServiceControlRequestFailed;
                }
                stopRequested.WaitOne();
                if (shuttingDown && service.Shutdown != null)
                    service.Shutdown(this);
                else if (!service.Stop(this))
                    exitCode = TopshelfExitCode.ServiceControlRequestFailed;
                log.Info($"{settings.ServiceName} stopped");
                return exitCode;
            }
            catch (Exception ex)
            {
                log.Error("The service terminated abnormally", ex);
                return TopshelfExitCode.AbnormalExit;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
                AppDomain.CurrentDomain.ProcessExit -= onExit;
                AppDomain.CurrentDomain.UnhandledException -= onUnhandled;
            }
        }

        /// <summary>
        /// Under Mono, Ctrl+C (SIGINT) and SIGTERM reach the process as signals rather than as
        /// Console.CancelKeyPress when no terminal is attached; Mono.Posix's UnixSignal, when
        /// present, is watched on a background thread and stops the service the same way.
        /// </summary>
        void WatchUnixSignals()
        {
            Type unixSignal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            Type signum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (unixSignal == null || signum == null)
                return;
            Array signals = Array.CreateInstance(unixSignal, 2);
            signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGINT")), 0);
            signals.SetValue(Activator.CreateInstance(unixSignal, Enum.Parse(signum, "SIGTERM")), 1);
            var waitAny = unixSignal.GetMethod("WaitAny", new[] { signals.GetType(), typeof(int) });
            var thread = new Thread(() =>
            {
                while (!stopRequested.WaitOne(0))
                {
                    int index = (int)waitAny.Invoke(null, new object[] { signals, 500 });
                    if (index >= 0 && index < signals.Length)
                    {
                        HostLogger.Get<ConsoleRunHost>().Info((index == 0 ? "Control+C" : "SIGTERM") + " received, stopping the service");
                        stopRequested.Set();
                    }
                }
            }) { IsBackground = true, Name = "Topshelf signals" };
            thread.Start();
        }

        public void RequestAdditionalTime(TimeSpan timeRemaining)
        {
            // The console host waits for the service to stop however long it takes.
        }

        public void Stop()
        {
            stopRequested.Set();
        }

        public void Stop(TopshelfExitCode exitCode)
        {
            this.exitCode = exitCode;
            stopRequested.Set();
        }
    }
}

namespace Topshelf.Logging
{
    public class LogWriter
    {
        readonly string name;

        internal LogWriter(string name)
        {
            this.name = name;
        }

        public void Info(object message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO  {name} - {message}");
        }

        public void Error(object message, Exception exception)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {name} - {message}{(exception == null ? "" : Environment.NewLine + exception)}");
        }
    }

    public static class HostLogger
    {
        public static LogWriter Get<T>()
        {
            return new LogWriter(typeof(T).Name);
        }
    }
}
