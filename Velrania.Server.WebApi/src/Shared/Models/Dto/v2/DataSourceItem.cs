/*
 * A v2 data source of a dashboard: its guid, type, parameters and the location of its data item.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DataSourceItem
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public string Type { get; set; }
        public IEnumerable<DataItemParameter> Parameters { get; set; }
        public string DataItemLocation { get; set; }
    }
}
