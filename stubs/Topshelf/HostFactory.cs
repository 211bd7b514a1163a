// Replaces Topshelf's HostFactory, Host, HostControl, TopshelfExitCode and UnhandledExceptionPolicyCode
// (the served Topshelf 3.1.4 lacks some, see Topshelf.csproj). Only running in the console is supported: install,
// uninstall, start and stop of a Windows service need Windows.
using System;
using Topshelf.HostConfigurators;
using Topshelf.Hosts;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        NotRunningOnWindows = 11,
        ServiceControlRequestFailed = 1064,
        AbnormalExit = 1067,
    }

    public enum UnhandledExceptionPolicyCode
    {
        LogErrorOnly = 0,
        TakeNoAction = 1,
        CrashOnly = 2,
    }

    public interface Host
    {
        TopshelfExitCode Run();
    }

    public interface HostControl
    {
        void RequestAdditionalTime(TimeSpan timeRemaining);
        void Stop();
        void Stop(TopshelfExitCode exitCode);
    }

    public class HostFactory
    {
        /// <summary>Runs the configuration, parses the command line (custom switches are set here) and returns the host to run.</summary>
        public static Host New(Action<HostConfigurator> configure)
        {
            if (configure == null)
                throw new ArgumentNullException(nameof(configure));
            var configurator = new HostConfigurator();
            configure(configurator);
            string[] args = Environment.GetCommandLineArgs();
            string[] rest = new string[Math.Max(0, args.Length - 1)];
            Array.Copy(args, 1, rest, 0, rest.Length);
            return configurator.CreateHost(rest);
        }

        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            return New(configure).Run();
        }
    }

    /// <summary>Host for the commands that need the Windows service control manager.</summary>
    internal class WindowsOnlyHost : Host
    {
        readonly string command;
        readonly string serviceName;

        public WindowsOnlyHost(string command, string serviceName)
        {
            this.command = command;
            this.serviceName = serviceName;
        }

        public TopshelfExitCode Run()
        {
            Console.Error.WriteLine($"'{command}' of the service '{serviceName}' needs the Windows service control manager; here the service runs in the console only (start without a command).");
            return TopshelfExitCode.NotRunningOnWindows;
        }
    }

    /// <summary>Host for a command line that could not be parsed.</summary>
    internal class HelpHost : Host
    {
        readonly string error;

        public HelpHost(string error)
        {
            this.error = error;
        }

        public TopshelfExitCode Run()
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("Usage: [install|uninstall|start|stop] [-<switch>[:true|false]]...");
            return TopshelfExitCode.AbnormalExit;
        }
    }
}
