/*
 * Entry point that hosts the proxy as a Windows service through Topshelf, named from app settings.
 * It also provides the forced process exit used when reconnects keep failing. Main returns
 * Topshelf's exit code, or AbnormalExit when setting up or running the host throws, after logging
 * the exception.
 */
using System;
using Topshelf;

namespace OpcServerProxy
{
    internal class Program
    {
        private const string LogCategory = "MainProgram";
        private static int Main(string[] args)
        {
            // This stays AbnormalExit if HostFactory.Run throws, because the assignment below then
            // never completes.
            var exitCode = TopshelfExitCode.AbnormalExit;
            try
            {
                String serviceName = GetAppSetting("ServiceName", "Northwind.OpcDataProxy");
                String serviceDescription = GetAppSetting("ServiceDescription", "Northwind OPC DataProxy for Northwind Integration");
                Console.WriteLine("Using serviceName=" + serviceName + " serviceDescription=" + serviceDescription);
                exitCode =
                  HostFactory.Run(x =>
                  {
                      // These timeouts are set to allow sufficient time for shutting down
                      // the resources used by the service.
                      x.SetStartTimeout(TimeSpan.FromSeconds(120));
                      x.SetStopTimeout(TimeSpan.FromSeconds(230));

                      x.Service<HostingConfiguration>();
                      x.RunAsLocalSystem();
                      x.StartAutomatically();

                      x.SetDescription(serviceDescription);
                      x.SetDisplayName(serviceName);
                      // The display name and the service name both come from the single
                      // ServiceName setting.
                      x.SetServiceName(serviceName);
                  });              
            }
            catch (Exception ex)
            {
                var cl = BitFactory.Logging.ConfigLogger.Instance;
                cl.LogCritical(LogCategory, ex);
            }
            return (int)exitCode;
        }

        /// <summary>
        /// A missing setting and an empty one are treated alike, and both return the default.
        /// </summary>
        private static string GetAppSetting(string appSettingName, string defaultValue)
        {
            var result = System.Configuration.ConfigurationManager.AppSettings[appSettingName];
            if (String.IsNullOrEmpty(result))
                return defaultValue;
            return result;
        }
        /// <summary>
        /// Called by OpcDataReaderWriter.Proc when ReconnectFailureCount exceeds RetriesBeforeKill.
        /// Kill ends the process at once, without the service's normal stop handling or the
        /// shutdown disconnects in Proc. A failure to kill is only logged, and control returns to
        /// the caller.
        /// </summary>
        internal static void TerminateApplication()
        {
            var cl = BitFactory.Logging.ConfigLogger.Instance;
            cl.LogFatal(LogCategory, "Kill application for complete service restart");
            try
            {
                System.Diagnostics.Process.GetCurrentProcess().Kill();

            }
            catch (Exception ex)
            {
                
                cl.LogCritical(LogCategory, ex);
            }

        }

    }
}
