/*
 * Topshelf service control that starts and stops the proxy. Start finds the XML configuration and
 * deserializes it into the static config field. It hands config to OpcDataReaderWriter.Initialize,
 * starts a worker thread on OpcDataReaderWriter.Proc, and then opens the web listener. Stop
 * reverses this: it closes the listener, sets ServiceStopping, and waits for the worker thread.
 * Both methods log any exception and rethrow it, so the host sees the failure.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using BitFactory.Logging;
using OpcDataAccess.Common;
using Topshelf;

namespace OpcServerProxy
{
    public class HostingConfiguration : ServiceControl
    {
		private const string LogCategory = "Hosting";
		private static Thread opcThread;

		public static OpcServerProxy.Domain.ProxyConfiguration config;

		public bool Start(HostControl hostControl)
		{



			try
			{
				ConfigLogger.Instance.LogInfo(LogCategory, "Starting HostingConfiguration Initialization");
				string configurationPath = ConfigurationManager.AppSettings["ConfigurationFile"];
				// Used when the ConfigurationFile app setting is missing, empty or names a file
				// that does not exist; the fallback is Setup.xml in the application base
				// directory, and if that is absent too the start fails.
				if(string.IsNullOrEmpty(configurationPath) || !File.Exists(configurationPath))
				{
					configurationPath = AppDomain.CurrentDomain.BaseDirectory + "Setup.xml";
					ConfigLogger.Instance.LogDebug(LogCategory, "Looking:" + configurationPath);
					if (!File.Exists(configurationPath))
						throw new ApplicationException("Cannot find: " + configurationPath);
				}
				config = Serializer<Domain.ProxyConfiguration>.DeSerializeObjectAsXml(configurationPath);
				opcThread = new Thread(OpcDataReaderWriter.Proc);
				// Initialize receives the configuration before opcThread.Start, so Proc begins
				// running only after this call has returned.
				OpcDataReaderWriter.Initialize(config);
				opcThread.Start();
				OpcDaProxyService.StartListener();
				ConfigLogger.Instance.LogInfo(LogCategory, "HostingConfiguration Initialization Complete...Listener should be active");
				return true;
			}
			catch (Exception ex)
			{
				ConfigLogger.Instance.LogCritical(LogCategory, ex);
				// Signals stop so a worker thread that already started can end; the rethrow makes
				// the host treat the start as failed.
				OpcDataReaderWriter.ServiceStopping.Set();
				throw;
			}



		}
		public bool Stop(HostControl hostControl)
		{
			try
			{
				ConfigLogger.Instance.LogInfo(LogCategory, "Stopping HostingConfiguration");
				// The listener is closed before the stop signal and the Join, so no new web
				// requests arrive while the worker winds down; Join blocks until Proc returns.
				OpcDaProxyService.monitorHost.Close();
				OpcDataReaderWriter.ServiceStopping.Set();
				ConfigLogger.Instance.LogInfo("Shutdown signalled.");
				opcThread.Join();

				ConfigLogger.Instance.LogInfo("Program terminates.");
				return true;
			}
			catch (Exception ex)
			{
				ConfigLogger.Instance.LogCritical(LogCategory, ex);
				throw ex;
			}
		}

	}
}
