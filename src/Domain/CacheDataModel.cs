/*
 * Holds process-wide static state shared by connection setup and the polling loop: OPC connections
 * and their tag lists keyed by server alias, a tag lookup keyed by item identity, a queue of
 * changed values and a current-value table. Initialize must run before any property is read,
 * because every collection starts null. Calling it again replaces all of them with empty ones.
 */
using OpcDataAccess;
using OpcDataAccess.Common.Collections.Threaded;
using System;

namespace OpcServerProxy.Domain
{
    public class CacheDataModel
    {

        public static TDictionary<string, OpcItemValueResult> CurrentValues { get; set; }
        /// <summary>
        /// Keyed by server alias. Each list holds the configured tags registered on that
        /// connection, excluding its watch item.
        /// </summary>
        static TDictionary<String, TList<Tag>> _ServerTagMap;
        static TDictionary<String, OpcDataAccess.OpcDataAccess> _ServerCollection;
        /// <summary>
        /// Keyed by Tag.ItemIdent, so a tag with server alias PLC1 and item path Line.Speed is
        /// stored under PLC1:Line.Speed.
        /// </summary>
        static TDictionary<String, Tag> _TagAliasXRef;
        public static void Initialize()
        {
            ChangedEvents = new TQueue<OpcItemValueResult>();
            _ServerCollection = new TDictionary<String, OpcDataAccess.OpcDataAccess>();
            _ServerTagMap = new TDictionary<string, TList<Tag>>();

            _TagAliasXRef = new TDictionary<string, Tag>();

            CurrentValues = new TDictionary<string, OpcItemValueResult>();
        }

        public static TQueue<OpcItemValueResult> ChangedEvents { get; set; }
        public static TDictionary<String, OpcDataAccess.OpcDataAccess> ServerCollection
        {
            get { return _ServerCollection; }
            set { _ServerCollection = value; }
        }

        public static TDictionary<String, Tag> TagAliasXRef
        {
            get { return _TagAliasXRef; }
            set { _TagAliasXRef = value; }
        }
        public static TDictionary<String, TList<Tag>> ServerTagMap
        {
            get { return _ServerTagMap; }
            set { _ServerTagMap = value; }
        }


    }
}
