/*
 * Builds OPC connections from the configuration and runs one loop that applies queued writes,
 * copies changed values onto configured tags and reconnects servers whose watch item has gone
 * quiet. Initialize must run first: it resets the shared cache, connects each server, registers
 * tags and activates groups. Connection change callbacks only enqueue into
 * CacheDataModel.ChangedEvents, and write requests arrive through WriteQueue. Proc drains both
 * queues, so OPC writes and tag value updates happen in that loop.
 */
using BitFactory.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Opc.Da;
using OpcDataAccess;
using OpcDataAccess.Common.Collections.Threaded;
using OpcServerProxy.Domain;
using System;
using System.Linq;
using System.Threading;

namespace OpcServerProxy
{
    public static class OpcDataReaderWriter
    {
        private const string LogCategory = "OpcDataReaderWriter";

        /// <summary>
        /// Holds pending write requests. Proc dequeues them one at a time and signals each
        /// request's WaitHandle after ProcessWrite fills its Result.
        /// </summary>
        public static TQueue<TagWriteRequestEventArgs> WriteQueue { get; set; }

        public static bool Initialize(ProxyConfiguration cs)
        {
            WriteQueue = new TQueue<TagWriteRequestEventArgs>();

            CacheDataModel.Initialize();
            CacheDataModel.ChangedEvents = new TQueue<OpcItemValueResult>();
            CacheDataModel.ServerCollection = new TDictionary<string, OpcDataAccess.OpcDataAccess>();

            CacheDataModel.ServerTagMap = new TDictionary<string, TList<Tag>>();

            CacheDataModel.TagAliasXRef = new TDictionary<string, Tag>();

            CacheDataModel.CurrentValues = new TDictionary<string, OpcItemValueResult>();

            // instantiate the connections requested based on the configuration
            foreach (var s in cs.Servers)
            {
                // Assigning by alias means a later server with the same alias replaces the earlier
                // entry in the collection.
                CacheDataModel.ServerCollection[s.Alias] = new OpcDataAccess.OpcDataAccess(s.Alias, 1000);

                CacheDataModel.ServerCollection[s.Alias].Connect(s.OpcServerPath);
                CacheDataModel.ServerCollection[s.Alias].OnConnectionStatus += OpcDataService_OnConnectionStatus;
                CacheDataModel.ServerCollection[s.Alias].OnOpcItemChangeList += OpcDataService_OnOpcItemChangeList;
                // The list is created here so the tag loop below can Add to it without checking
                // for a missing key.
                CacheDataModel.ServerTagMap[s.Alias] = new TList<Tag>();

                // check to see if there is a watch item path ... we will use it to track the connection to the server
                if (!string.IsNullOrEmpty(s.WatchItemPath))
                {
                    var cl = BitFactory.Logging.ConfigLogger.Instance;
                    cl.LogInfo("Watch item path is set to: " + s.WatchItemPath);
                    // there is a watch path so create a group for it
                    CacheDataModel.ServerCollection[s.Alias].WatchItemPath = s.WatchItemPath;
                    // The watch item sits in its own WatchGroup, apart from Group, so it can be
                    // activated with its own refresh rate.
                    var wt = CacheDataModel.ServerCollection[s.Alias].AddTag("WatchGroup", s.WatchItemPath);
                    if (wt == null)
                        throw new ApplicationException(string.Format("Could not register watchitempath: {0}", s.WatchItemPath));

                    // Values below 30 are raised to 30, so 10 becomes 30. The adjusted value is
                    // also written back onto the configuration object.
                    if (s.RestartAfter < 30)
                    {
                        cl.LogWarning(string.Format("RestartAfter parameter too low, adjusting to 30 seconds: {0}", s.RestartAfter));
                        s.RestartAfter = 30;
                    }
                    CacheDataModel.ServerCollection[s.Alias].RestartAfterInSeconds = s.RestartAfter;


                    // Only rates above 30 ms are used. A setting of 500 stays 500, while 0 or 25
                    // fall back to 1000.
                    int refreshRateMs = 1000;
                    if (s.RefreshRateMs >30) { refreshRateMs = s.RefreshRateMs; }
                    cl.LogInfo(LogCategory, string.Format("{0} refresh rate set to {1}", s.Alias, s.RefreshRateMs));
                    CacheDataModel.ServerCollection[s.Alias].SetGroupActive("WatchGroup", true, refreshRateMs);
                }
                else
                {
                    // Without a watch item the connection's own auto-reconnect is enabled. Proc
                    // then skips this server in its watchdog check and disconnects it at shutdown
                    // because AutoReconnect is true.
                    CacheDataModel.ServerCollection[s.Alias].WatchItemPath = "";
                    CacheDataModel.ServerCollection[s.Alias].RestartAfterInSeconds = 0;
                    CacheDataModel.ServerCollection[s.Alias].AutoReconnect = true;
                    CacheDataModel.ServerCollection[s.Alias].WatchServerInterval = 30;
                }
            }
            // connect tags to servers
            foreach (var t in cs.Tags)
            {
                // A tag that names an unknown server aborts the whole initialization instead of
                // being skipped.
                if (!CacheDataModel.ServerCollection.ContainsKey(t.ServerAlias))
                {
                     throw new ApplicationException("Server alias is undefined");
                }
                // The watch item is already in WatchGroup, so it is not added to Group again. For
                // servers without a watch path, WatchItemPath is empty, so only a tag with an
                // empty ItemPath would match here.
                if (t.ItemPath == CacheDataModel.ServerCollection[t.ServerAlias].WatchItemPath)
                {
                    var cl = BitFactory.Logging.ConfigLogger.Instance;
                    cl.LogWarning(t.ItemPath + " is a watch tag and is already registered.");
                    continue;
                }
                CacheDataModel.ServerTagMap[t.ServerAlias].Add(t);
                var opcTag = CacheDataModel.ServerCollection[t.ServerAlias].AddTag("Group", t.ItemPath);
                // A failed registration is only logged. The tag is still placed in the map and the
                // cross-reference, so writes by its alias still reach the server.
                if (opcTag == null)
                {
                    var cl = BitFactory.Logging.ConfigLogger.Instance;
                    cl.LogCritical(LogCategory, string.Format("Could not register tag: {0}", t.ItemPath));
                }

                // A second tag with the same server alias and item path overwrites the first here,
                // although both stay in ServerTagMap.
                CacheDataModel.TagAliasXRef[t.ItemIdent] = t;
            }
            // Activate data queue on OPC Server
            foreach (var cds in CacheDataModel.ServerCollection)
            {
                // Group is activated only after all tags are added, at a fixed 1000 ms regardless
                // of each server's RefreshRateMs.
                cds.Value.SetGroupActive("Group", true, 1000);
            }


            return true;
        }

        /// <summary>
        /// This only queues the changes, leaving Proc to apply them to tags.
        /// </summary>
        private static void OpcDataService_OnOpcItemChangeList(object sender, OpcItemChangeListEventArgs e)
        {
            CacheDataModel.ChangedEvents.EnqueueAll(e.ChangeList.ToArray());
        }

        private static void OpcDataService_OnConnectionStatus(object sender, ConnectionStatusEventArgs args)
        {
        }

        /// <summary>
        /// Finds the tag by its configured Alias, not by item identity, by scanning every
        /// cross-reference entry. SingleOrDefault throws if two tags share an alias. Every failure
        /// surfaces as an exception, which ProcessWrite records as a per-tag error.
        /// </summary>
        public static void WriteTag(string alias, object tagvalue)
        {
            var t = CacheDataModel.TagAliasXRef.Values.SingleOrDefault(tag => tag.Alias == alias);

            if (t != null)
            {
                if (CacheDataModel.ServerCollection.ContainsKey(t.ServerAlias))
                {
                    var srv = CacheDataModel.ServerCollection[t.ServerAlias];
                    var result = srv.WriteTag(t.ItemPath, tagvalue);
                    if (!result)
                    {
                        throw new ApplicationException("Write tag failed for: " + t.ItemPath);
                    }
                }
                else
                    throw new ApplicationException(string.Format("Could not find alias {0} registered on any OPC server connection", alias));
            }
            else
            {
                throw new ApplicationException(string.Format("Tag alias {0} not found in list of available tags", alias));
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the alias has no cached value.
        /// </summary>
        public static OpcItemValueResult ReadTag(string alias)
        {
            if (CacheDataModel.CurrentValues.ContainsKey(alias))
                return CacheDataModel.CurrentValues[alias];
            return null;

        }
        /// <summary>
        /// Named with a fresh GUID and created unsignalled in manual-reset mode. Once set, it stays
        /// set, so Proc leaves its loop and runs the shutdown block.
        /// </summary>
        public static EventWaitHandle ServiceStopping = OpcDataAccess.Common.SyncEventFactory.OpenOrCreate(Guid.NewGuid().ToString(), false, EventResetMode.ManualReset );

        public static void Proc()
        {
            // Each pass waits up to 10 ms on the stop event, so an idle loop cycles roughly a
            // hundred times a second.
            while (!ServiceStopping.WaitOne(10))
            {
                //check the write queue
                
                while (WriteQueue.Count > 0)
                {
                    // Writes are handled before change events in each pass. The handle is set only
                    // after ProcessWrite returns, and ProcessWrite catches its own exceptions, so
                    // a waiter is released even when the write fails.
                    var r = WriteQueue.Dequeue();
                    ProcessWrite(r);
                    if (r.WaitHandle != null)
                        r.WaitHandle.Set();
                }

                while (CacheDataModel.ChangedEvents.Count > 0)
                {
                    var changedEvent = CacheDataModel.ChangedEvents.Dequeue();
                    ConfigLogger cl = ConfigLogger.Instance;
                    cl.LogDebug(LogCategory,
                                string.Format("Update for tag: {0}:{1}", changedEvent.TagName, changedEvent.Value));

                    // Changes whose identity matches no configured tag are logged but not stored.
                    // This includes the watch item, which Initialize never adds here.
                    if (CacheDataModel.TagAliasXRef.ContainsKey(changedEvent.ItemIdent))
                    {
                        var t = CacheDataModel.TagAliasXRef[changedEvent.ItemIdent];
                        t.Value = changedEvent;
                    }
                }
                //check for watch items so we can reconnect if we see an error.
                foreach (var ods in CacheDataModel.ServerCollection.Values)
                {
                    // Servers without a watch item are left to their connection's own reconnect
                    // handling.
                    if (string.IsNullOrEmpty(ods.WatchItemPath))
                    {
                    }
                    else if (!ods.WatchDogIsActive())
                    {
                        ConfigLogger cl = ConfigLogger.Instance;
                        cl.LogCritical(LogCategory, "Watchdog tag has failed...ReconnectServer now.");
                        try
                        {
                            cl.LogInfo(LogCategory, string.Format("WatchDogIsActive = True: Current number of failures: {0}", ods.ReconnectFailureCount));
                            // When ReconnectFailureCount is nonzero, the explicit disconnect is
                            // skipped and ReconnectServer is called directly.
                            if (ods.ReconnectFailureCount == 0)
                                ods.OpcServer.Disconnect();
                        }
                        catch (Exception ex)
                        {
                            
                            BitFactory.Logging.ConfigLogger.Instance.LogCritical(LogCategory, ex);
                        }

                        ods.ReconnectServer();

                        // Moves the last watchdog time RestartAfterInSeconds ahead of now before
                        // the next WatchDogIsActive check. With the minimum setting, that is 30 s
                        // ahead.
                        ods.LastWatchDogUpdateTime = DateTime.Now.AddSeconds(ods.RestartAfterInSeconds);
                        //check how many times this has been attempted ... it may be necessary to kill to allow for a new handle
                        var retries = System.Configuration.ConfigurationManager.AppSettings["RetriesBeforeKill"];
                        if (!string.IsNullOrEmpty(retries))
                        {
                            // long.Parse throws on a non-numeric setting, and the exception leaves
                            // Proc.
                            long retryCount = long.Parse(retries);
                            if (retryCount > 0)
                            {
                                // With RetriesBeforeKill set to 3, a ReconnectFailureCount of 4
                                // ends the process. A setting of 0 or a missing setting never
                                // does.
                                if (ods.ReconnectFailureCount > retryCount)
                                {
                                    Program.TerminateApplication();
                                }
                            }
                        }
                    }
                }
            }
            // Runs once after the stop event. Auto-reconnect connections have reconnect and the
            // watch interval turned off before disconnecting, so they do not come back. Servers
            // with a watch item are not disconnected here.
            foreach(var ods in CacheDataModel.ServerCollection.Values)
            {
                if (ods.AutoReconnect)
                {
                    ods.AutoReconnect = false;
                    ods.WatchServerInterval = 0;
                    ods.OpcServer.Disconnect();
                }
            }

        }

        private static void ProcessWrite(TagWriteRequestEventArgs r)
        {
            try
            {
                r.Result.Success = true;
                // A length mismatch fails the whole request before any write is attempted.
                if (r.Request.Tag.Length != r.Request.Value.Length)
                {
                    r.Result.Success = false;
                    r.Result.ErrorMessage = "Mismatch in the number of tags and values to set. Check array sizes";
                    ConfigLogger cl = ConfigLogger.Instance;
                    cl.LogError(LogCategory, r.Result.ErrorMessage); 
                    return;
                }
                for (int i = 0; i < r.Request.Tag.Length; i++)
                {
                    string t = r.Request.Tag[i];
                    string value = r.Request.Value[i];
                    ConfigLogger cl = ConfigLogger.Instance;
                    cl.LogDebug(LogCategory, "Attempt write of " + t + " = " + value);
                    // The per-tag try lets later tags still be written after one fails. Overall
                    // Success turns false if any tag fails, and Results gets one entry per
                    // attempted tag.
                    try
                    {
                        OpcDataReaderWriter.WriteTag(t, value);
                        r.Result.Results.Add(new TagWriteResult() { Success = true, Tagname = t, ErrorMessage = "" });

                    }
                    catch (Exception ex)
                    {                                                
                        cl.LogFatal(LogCategory, ex);
                        r.Result.Success = false;
                        r.Result.Results.Add(new TagWriteResult() { Success = false, Tagname = t, ErrorMessage = ex.Message });                        
                    }

                }
            }
            catch (Exception ex)
            {                
                // Catches errors outside the per-tag handling, such as a null Tag or Value array
                // throwing on Length, and reports them in ErrorMessage.
                ConfigLogger cl = ConfigLogger.Instance;
                cl.LogFatal(LogCategory, ex);
                r.Result.Success = false;
                r.Result.ErrorMessage = ex.Message;                                
            }

        }

    }

}
