// Stand-in for Opc.Da.Server of the OPC .NET API. The OPC DA server is plant-side software that cannot run here:
// this one keeps item values in memory per server path, shared by every connection to that path. Only a server on
// this machine (opcda://localhost/Name) can be reached, reads and writes fail while disconnected, and an item has
// no value until it is written.
using System;
using System.Collections.Concurrent;

namespace Opc.Da
{
    public class Server
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Tuple<object, DateTime>>> ItemsByPath =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, Tuple<object, DateTime>>>();

        private readonly string path;
        private ConcurrentDictionary<string, Tuple<object, DateTime>> items;

        public Server(string path)
        {
            this.path = path;
        }

        public void Connect()
        {
            string host = new Uri(path).Host;
            if (host != "localhost" && !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("No OPC server answers at " + path);
            items = ItemsByPath.GetOrAdd(path, p => new ConcurrentDictionary<string, Tuple<object, DateTime>>());
        }

        public void Disconnect()
        {
            items = null;
        }

        // The item's value and the time it was written, or null while it has none.
        public Tuple<object, DateTime> Read(string itemPath)
        {
            Tuple<object, DateTime> value;
            Items.TryGetValue(itemPath, out value);
            return value;
        }

        public void Write(string itemPath, object value)
        {
            Items[itemPath] = Tuple.Create(value, DateTime.Now);
        }

        private ConcurrentDictionary<string, Tuple<object, DateTime>> Items
        {
            get { return items ?? throw new InvalidOperationException("Not connected to " + path); }
        }
    }
}
