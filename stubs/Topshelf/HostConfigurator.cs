// Replaces Topshelf's HostConfigurator, ServiceConfigurator<T>, ServiceRecoveryConfigurator and
// HostSettings (the served Topshelf 3.1.4 lacks some, see Topshelf.csproj): the members ActivityRunner calls.
using System;
using System.Collections.Generic;
using Topshelf.Hosts;
using Topshelf.Runtime;

namespace Topshelf.HostConfigurators
{
    public class HostConfigurator : HostSettings
    {
        readonly Dictionary<string, Action<bool>> switches = new Dictionary<string, Action<bool>>(StringComparer.OrdinalIgnoreCase);
        internal Func<HostSettings, ServiceHandle> serviceFactory;

        public string ServiceName { get; private set; } = "TopshelfService";
        public string Description { get; private set; }
        public string Account { get; private set; }
        public ServiceRecoveryConfigurator Recovery { get; private set; }
        public UnhandledExceptionPolicyCode UnhandledExceptionPolicy { get; set; }

        public void AddCommandLineSwitch(string name, Action<bool> callback)
        {
            switches[name] = callback;
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            service.Validate();
            serviceFactory = settings => service.CreateHandle(settings);
        }

        public void RunAsNetworkService()
        {
            Account = "NT AUTHORITY\\NetworkService";
        }

        public void EnableShutdown()
        {
        }

        public void SetServiceName(string name)
        {
            ServiceName = name;
        }

        public void SetDescription(string description)
        {
            Description = description;
        }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            Recovery = new ServiceRecoveryConfigurator();
            configure(Recovery);
        }

        /// <summary>
        /// Parses the command line: an optional command (install, uninstall, start, stop) and
        /// switches written -name, --name or -name:true|false. Custom switch callbacks run here.
        /// </summary>
        internal Host CreateHost(string[] args)
        {
            string command = null;
            foreach (string arg in args)
            {
                if (arg.StartsWith("-"))
                {
                    string text = arg.TrimStart('-');
                    string name = text, value = "true";
                    int colon = text.IndexOf(':');
                    if (colon >= 0)
                    {
                        name = text.Substring(0, colon);
                        value = text.Substring(colon + 1);
                    }
                    if (!switches.TryGetValue(name, out var callback))
                        return new HelpHost($"Unknown switch '{arg}'.");
                    if (!bool.TryParse(value, out bool on))
                        return new HelpHost($"The switch '{arg}' takes true or false.");
                    callback(on);
                }
                else if (command == null)
                {
                    command = arg.ToLowerInvariant();
                }
                else
                {
                    return new HelpHost($"Unexpected argument '{arg}'.");
                }
            }
            switch (command)
            {
                case null:
                case "run":
                    if (serviceFactory == null)
                        return new HelpHost("No service was configured.");
                    return new ConsoleRunHost(this, serviceFactory);
                case "install":
                case "uninstall":
                case "start":
                case "stop":
                    return new WindowsOnlyHost(command, ServiceName);
                default:
                    return new HelpHost($"Unknown command '{command}'.");
            }
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public ServiceRecoveryConfigurator RestartService(int delayInMinutes)
        {
            return this;
        }

        public ServiceRecoveryConfigurator SetResetPeriod(int days)
        {
            return this;
        }
    }
}

namespace Topshelf.Runtime
{
    public interface HostSettings
    {
        string ServiceName { get; }
        string Description { get; }
    }
}

namespace Topshelf
{
    using Topshelf.Runtime;

    public class ServiceConfigurator<T> where T : class
    {
        internal Func<HostSettings, T> factory;
        internal Func<T, HostControl, bool> start;
        internal Func<T, HostControl, bool> stop;
        internal Action<T, HostControl> shutdown;

        public void ConstructUsing(Func<HostSettings, T> factory)
        {
            this.factory = factory;
        }

        public void WhenStarted(Func<T, HostControl, bool> start)
        {
            this.start = start;
        }

        public void WhenStopped(Func<T, HostControl, bool> stop)
        {
            this.stop = stop;
        }

        public void WhenShutdown(Action<T, HostControl> shutdown)
        {
            this.shutdown = shutdown;
        }

        internal void Validate()
        {
            if (factory == null || start == null || stop == null)
                throw new InvalidOperationException("The service needs ConstructUsing, WhenStarted and WhenStopped.");
        }

        internal ServiceHandle CreateHandle(HostSettings settings)
        {
            T service = factory(settings);
            return new ServiceHandle(
                hc => start(service, hc),
                hc => stop(service, hc),
                shutdown == null ? null : new Action<HostControl>(hc => shutdown(service, hc)));
        }
    }

    /// <summary>The constructed service with its start, stop and shutdown calls.</summary>
    internal class ServiceHandle
    {
        public readonly Func<HostControl, bool> Start;
        public readonly Func<HostControl, bool> Stop;
        public readonly Action<HostControl> Shutdown;

        public ServiceHandle(Func<HostControl, bool> start, Func<HostControl, bool> stop, Action<HostControl> shutdown)
        {
            Start = start;
            Stop = stop;
            Shutdown = shutdown;
        }
    }
}
