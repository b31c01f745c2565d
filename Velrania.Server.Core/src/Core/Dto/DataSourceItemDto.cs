/*
 * Serializable description of one data source: its name, guid and type, its parameters, caching
 * and personalisation flags, a hash, and an optional date-time column with a time unit.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DataSourceItemDto
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public string Type { get; set; }
        public IEnumerable<DataParameter> Parameters { get; set; }
        public bool AllowClientCaching { get; set; }
        public bool IsPersonalized { get; set; }
        public string Hash { get; set; }
        public string DateTimeColumn { get; set; }
        public string TimeUnit { get; set; }
    }
}
