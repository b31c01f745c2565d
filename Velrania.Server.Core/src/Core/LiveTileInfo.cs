/*
 * Holds a live tile's display values and is marked obsolete. The constructor fills every string
 * with empty text and stamps Modified in UTC, so a new instance has no null strings.
 */
using System;
using System.Xml.Serialization;

namespace Velrania.Server.Core
{
    [Serializable]
    [Obsolete]
    public class LiveTileInfo
    {
        public DateTime Modified { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Target { get; set; }
        public string KeyMetricTableGuid { get; set; }
        public string Comparison { get; set; }
        public string NumberFormat { get; set; }


        public LiveTileInfo()
        {
            Modified = DateTime.UtcNow;
            Name = string.Empty;
            Value = string.Empty;
            Target = string.Empty;
            KeyMetricTableGuid = string.Empty;
            Comparison = string.Empty;
            NumberFormat = string.Empty;
        }
    }
}
