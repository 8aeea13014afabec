/*
 * Builds a configuration with a reachable local server and an unreachable remote one, initializes
 * the reader-writer, then disconnects the local server and ages both watchdog times past their
 * limits. It runs Proc on its own thread until ServiceStopping is set, and expects the local
 * server writable again and the remote one counted as one failed reconnect.
 */
using System;
using System.Threading;
using OpcServerProxy.Domain;
using Xunit;

namespace OpcServerProxy.Tests
{
    public class WatchdogTests
    {
        [Fact]
        public void ProcReconnectsAServerWhoseWatchItemStopsUpdating()
        {
            var config = new ProxyConfiguration();
            config.Servers.Add(new Server { Alias = "Here", OpcServerPath = "opcda://localhost/Watchdog.Here", WatchItemPath = "Here.Beat", RestartAfter = 5 });
            config.Servers.Add(new Server { Alias = "Away", OpcServerPath = "opcda://plant.invalid/Watchdog.Away", WatchItemPath = "Away.Beat", RestartAfter = 30 });
            config.Tags.Add(new Tag { Alias = "Level", ServerAlias = "Here", ItemPath = "Here.Level", Set = "Tank" });
            OpcDataReaderWriter.Initialize(config);
            var here = CacheDataModel.ServerCollection["Here"];
            var away = CacheDataModel.ServerCollection["Away"];
            // 30 for a configured RestartAfter of 5, so the limit is not that value as given.
            Assert.Equal(30, here.RestartAfterInSeconds);

            here.OpcServer.Disconnect();
            Assert.Throws<ApplicationException>(() => OpcDataReaderWriter.WriteTag("Level", "1"));
            // 31 s in the past is beyond the 30 s limit of both servers, so WatchDogIsActive is
            // false for each.
            here.LastWatchDogUpdateTime = away.LastWatchDogUpdateTime = DateTime.Now.AddSeconds(-31);
            var proc = new Thread(OpcDataReaderWriter.Proc);
            // Reset comes before Start so Proc doesn't see a stop left set by an earlier run. The
            // finally's Set and Join end Proc even when an assert fails.
            OpcDataReaderWriter.ServiceStopping.Reset();
            proc.Start();
            try
            {
                ServiceProcess.Within(5, () => away.ReconnectFailureCount == 1 && here.WriteTag("Here.Level", "1"));
                Assert.Equal(1, away.ReconnectFailureCount);
                OpcDataReaderWriter.WriteTag("Level", "2");
            }
            finally
            {
                OpcDataReaderWriter.ServiceStopping.Set();
                proc.Join();
            }
        }
    }
}
