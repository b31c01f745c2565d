/*
 * Holds one fetched result: the payload in Data, with its type, names, owning user and flags for
 * realtime and completeness. Each new item gets a fresh string Guid and a UTC Modified stamp.
 */
using System;
using System.Xml.Serialization;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.Core.Util;
using Raven.Bundles.Authorization.Model;
using Raven.Client.UniqueConstraints;

namespace Velrania.Server.Core.Data
{
    public class DataItem : IDataItem
    {
        public DataItem()
        {
            this.Guid = StringExtensions.ToHexatridecimalString(System.Guid.NewGuid());
            // Kept in UTC; code that refills Data stamps it again, as TryAssignKpiDefault does.
            this.Modified = DateTime.UtcNow;
        }

        public string Guid { get; set; }
        public DateTime Modified { get; set; }
        public string Data { get; set; }
        public string DataType { get; set; }
        public string Name { get; set; }
        public string DocumentName { get; set; }
        public string UserId { get; set; }
        public bool IsRealtime { get; set; }
        public bool IsComplete { get; set; }
        public string Hash { get; set; }
    }
}
