/*
 * Defines the XML-mapped proxy configuration: a list of OPC server connections and a list of tags,
 * where each tag names its server by alias. Properties with attributes are read from the
 * configuration file, and the ignored ones are filled at runtime.
 */
using Opc.Da;
using OpcDataAccess;
using OpcDataAccess.Common.Collections.Threaded;
using System.Collections.Generic;
using System.Timers;
using System.Xml.Serialization;

namespace OpcServerProxy.Domain
{
    public class ProxyConfiguration
    {
        public ProxyConfiguration()
        {
            Tags = new List<Tag>();
            Servers = new List<Server>();
        }
        public List<Server> Servers { get; set; }
        public List<Tag> Tags { get; set; }

    }

    public class Server
    {
        public Server()
        {
            // This default holds when the attribute is absent. It is only consulted for servers
            // that have a watch item path.
            RefreshRateMs = 1000;
        }

        [XmlAttribute]
        public string OpcServerPath { get; set; }
        [XmlAttribute]
        public string Alias { get; set; }
        [XmlAttribute]
        public string WatchItemPath { get; set; }

        [XmlAttribute]
        public long RestartAfter { get; set; }

        [XmlAttribute]
        public int RefreshRateMs { get; set; }
    }
    public class Tag
    {
        [XmlAttribute]
        public string Alias { get; set; }
        [XmlAttribute]
        public string ServerAlias { get; set; }
        [XmlAttribute]
        public string ItemPath { get; set; }

        [XmlAttribute]
        public string Set { get; set; }

        /// <summary>
        /// Joins server alias and item path with a colon, so PLC1 and Line.Speed give
        /// PLC1:Line.Speed. This is the key used in the tag cross-reference and matched against
        /// changed-value identities.
        /// </summary>
        [XmlIgnore]
        public string ItemIdent { get { return this.ServerAlias + ":" + this.ItemPath; } }

        /// <summary>
        /// The polling loop assigns the whole changed-value result object here, not a bare value.
        /// </summary>
        [XmlIgnore]
        public object Value { get; set; }
    }
}
