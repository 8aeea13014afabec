using System.IO;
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
                Assert.Equal(0, service.Stop());
                Assert.Contains("Program terminates.", service.Output);
            }
        }
    }
}
