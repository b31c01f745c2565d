/*
 * A v2 data item of a dashboard: its guid, parameters and data text.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DataItem
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public IEnumerable<DataItemParameter> Parameters { get; set; }
        public string Data { get; set; }
        public bool IsComplete { get; set; }
    }
}
