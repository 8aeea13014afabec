// Stand-in for Topshelf: runs the service in the console until Ctrl+C (SIGINT, caught through Mono.Posix so that it
// also stops a run whose output is redirected). It installs no Windows service.
using System;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        AbnormalExit = 1
    }

    public interface HostControl
    {
    }

    public interface ServiceControl
    {
        bool Start(HostControl hostControl);
        bool Stop(HostControl hostControl);
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            return host.Run();
        }
    }

    public class HostConfigurator : HostControl
    {
        private Func<ServiceControl> createService;
        private string serviceName, displayName, description;

        public void Service<T>() where T : ServiceControl, new()
        {
            createService = () => new T();
        }

        public void SetServiceName(string name) { serviceName = name; }
        public void SetDisplayName(string name) { displayName = name; }
        public void SetDescription(string text) { description = text; }

        // Settings of the Windows service control manager; a console run has no use for them.
        public void SetStartTimeout(TimeSpan timeout) { }
        public void SetStopTimeout(TimeSpan timeout) { }
        public void RunAsLocalSystem() { }
        public void StartAutomatically() { }

        internal TopshelfExitCode Run()
        {
            var service = createService();
            Console.WriteLine("{0} ({1}: {2}) starting in the console", serviceName, displayName, description);
            if (!service.Start(this))
                return TopshelfExitCode.AbnormalExit;
            Console.WriteLine("{0} is running, press Control+C to exit.", serviceName);
            using (var ctrlC = new UnixSignal(Signum.SIGINT))
                ctrlC.WaitOne();
            return service.Stop(this) ? TopshelfExitCode.Ok : TopshelfExitCode.AbnormalExit;
        }
    }
}
