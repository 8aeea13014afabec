// Stand-in for the OPC DA client library's connection (OpcDataAccess.OpcDataAccess) and its result and event types,
// working against the Opc.Da.Server stand-in: an active group's items are polled at its rate and those whose value
// changed are raised in OnOpcItemChangeList; a read of the watch item keeps the watchdog alive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OpcDataAccess
{
    public class OpcItemValueResult
    {
        public string TagName { get; set; }
        public object Value { get; set; }
        public DateTime Timestamp { get; set; }
        public string ItemIdent { get; set; }
    }

    public class OpcItemChangeListEventArgs : EventArgs
    {
        public List<OpcItemValueResult> ChangeList { get; set; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
    }

    public class OpcDataAccess
    {
        private readonly string alias;
        private readonly Dictionary<string, Dictionary<string, OpcItemValueResult>> groups = new Dictionary<string, Dictionary<string, OpcItemValueResult>>();
        private readonly Dictionary<string, Timer> timers = new Dictionary<string, Timer>();
        private DateTime lastConnectTry;

        public OpcDataAccess(string alias, int updateRateMs)
        {
            this.alias = alias;
            LastWatchDogUpdateTime = DateTime.Now;
        }

        public event EventHandler<OpcItemChangeListEventArgs> OnOpcItemChangeList;
        public event EventHandler<ConnectionStatusEventArgs> OnConnectionStatus;

        public Opc.Da.Server OpcServer { get; private set; }
        public string WatchItemPath { get; set; }
        public long RestartAfterInSeconds { get; set; }
        public DateTime LastWatchDogUpdateTime { get; set; }
        public long ReconnectFailureCount { get; private set; }
        public bool AutoReconnect { get; set; }
        public int WatchServerInterval { get; set; }

        public bool Connect(string serverPath)
        {
            OpcServer = new Opc.Da.Server(serverPath);
            return TryConnect();
        }

        public void ReconnectServer()
        {
            ReconnectFailureCount = TryConnect() ? 0 : ReconnectFailureCount + 1;
        }

        public bool WatchDogIsActive()
        {
            return LastWatchDogUpdateTime.AddSeconds(RestartAfterInSeconds) > DateTime.Now;
        }

        public OpcItemValueResult AddTag(string group, string itemPath)
        {
            lock (groups)
            {
                if (!groups.ContainsKey(group))
                    groups[group] = new Dictionary<string, OpcItemValueResult>();
                return groups[group][itemPath] = Result(itemPath, null, DateTime.MinValue);
            }
        }

        public void SetGroupActive(string group, bool active, int rateMs)
        {
            lock (timers)
            {
                Timer running;
                if (timers.TryGetValue(group, out running))
                    running?.Dispose();
                timers[group] = active ? new Timer(state => Poll(group), null, rateMs, rateMs) : null;
            }
        }

        public bool WriteTag(string itemPath, object value)
        {
            try
            {
                OpcServer.Write(itemPath, value);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private bool TryConnect()
        {
            lastConnectTry = DateTime.Now;
            try
            {
                OpcServer.Connect();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                OnConnectionStatus?.Invoke(this, new ConnectionStatusEventArgs());
            }
        }

        private void Poll(string group)
        {
            var changes = new List<OpcItemValueResult>();
            lock (groups)
            {
                Dictionary<string, OpcItemValueResult> items;
                if (!groups.TryGetValue(group, out items))
                    return;
                try
                {
                    foreach (var itemPath in items.Keys.ToList())
                    {
                        var read = OpcServer.Read(itemPath);
                        if (itemPath == WatchItemPath)
                            LastWatchDogUpdateTime = DateTime.Now;
                        if (read != null && !Equals(read.Item1, items[itemPath].Value))
                            changes.Add(items[itemPath] = Result(itemPath, read.Item1, read.Item2));
                    }
                }
                catch (InvalidOperationException)
                {
                    if (AutoReconnect && DateTime.Now >= lastConnectTry.AddSeconds(WatchServerInterval))
                        ReconnectServer();
                }
            }
            if (changes.Count > 0)
                OnOpcItemChangeList?.Invoke(this, new OpcItemChangeListEventArgs { ChangeList = changes });
        }

        private OpcItemValueResult Result(string itemPath, object value, DateTime timestamp)
        {
            return new OpcItemValueResult { TagName = itemPath, ItemIdent = alias + ":" + itemPath, Value = value, Timestamp = timestamp };
        }
    }
}
