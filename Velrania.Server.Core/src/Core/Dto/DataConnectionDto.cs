/*
 * Serializable transfer object for a data connection: its data type, a string-to-string Properties
 * map holding its settings, name, hub, container, culture and an integer Index.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DataConnectionDto
    {
        public string Id { get; set; }
        public string DataType { get; set; }
        public IDictionary<string, string> Properties { get; set; }
        public string Name { get; set; }
        public string HubId { get; set; }
        public string ContainerId { get; set; }
        public string Culture { get; set; }
        public int Index { get; set; }
    }
}
