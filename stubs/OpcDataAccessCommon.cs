// Stand-in for OpcDataAccess.Common of the OPC DA client library: XML configuration loading, named events
// and the thread-safe collections, handed on to the framework's own.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace OpcDataAccess.Common
{
    public static class Serializer<T>
    {
        public static T DeSerializeObjectAsXml(string path)
        {
            using (var reader = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    public static class SyncEventFactory
    {
        public static EventWaitHandle OpenOrCreate(string name, bool initialState, EventResetMode mode)
        {
            return new EventWaitHandle(initialState, mode, name);
        }
    }
}

namespace OpcDataAccess.Common.Collections.Threaded
{
    public class TDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
    }

    public class TList<T> : SynchronizedCollection<T>
    {
    }

    public class TQueue<T> : ConcurrentQueue<T>
    {
        public void EnqueueAll(IEnumerable<T> items)
        {
            foreach (var item in items)
                Enqueue(item);
        }

        public T Dequeue()
        {
            T item;
            TryDequeue(out item);
            return item;
        }
    }
}
