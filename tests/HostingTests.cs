/*
 * Runs the service as a separate Mono process. The tests check that it starts from Setup.xml and
 * exits with 0 after SIGINT, and that it exits non-zero when Setup.xml is absent or port 8080 is
 * already bound. The assembly attribute turns off xUnit's parallel runs, because these tests and
 * the endpoint fixture would otherwise bind the same port at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpcServerProxy.Tests
{
    public class HostingTests
    {
        [Fact]
        public void StartsFromSetupXmlAndStopsCleanlyOnCtrlC()
        {
            using (var service = new ServiceProcess(ServiceProcess.OutputDirectory))
            {
                Assert.True(service.WaitFor("HostingConfiguration Initialization Complete"), service.Output);
                Assert.Contains("Using serviceName=Northwind.OpcDataProxy", service.Output);
                // Stop sends SIGINT; exit code 0 together with the closing line shows the stop
                // path ran.
                Assert.Equal(0, service.Stop());
                Assert.Contains("Program terminates.", service.Output);
            }
        }

        [Fact]
        public void StartEndsWhenTheProxyConfigurationIsMissing()
        {
            // A fresh temp directory gets copies of every output file except Setup.xml, and it is
            // deleted afterwards even when an assert fails.
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                foreach (var file in Directory.GetFiles(ServiceProcess.OutputDirectory).Where(f => Path.GetFileName(f) != "Setup.xml"))
                    File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
                using (var service = new ServiceProcess(directory))
                {
                    Assert.NotEqual(0, service.WaitForExit());
                    Assert.Contains("Cannot find: " + Path.Combine(directory, "Setup.xml"), service.Output);
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void StartEndsWhenTheListenerCannotOpen()
        {
            var port = new TcpListener(IPAddress.Loopback, 8080);
            port.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            port.Start();
            try
            {
                using (var service = new ServiceProcess(ServiceProcess.OutputDirectory))
                {
                    Assert.NotEqual(0, service.WaitForExit());
                    // The service has to fail when it opens the listener and print the socket
                    // error, never reaching the ready line.
                    Assert.Contains("Address already in use", service.Output);
                    Assert.DoesNotContain("Initialization Complete", service.Output);
                }
            }
            finally
            {
                port.Stop();
            }
        }
    }
}
