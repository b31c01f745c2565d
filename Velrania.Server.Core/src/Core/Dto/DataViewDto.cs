/*
 * Serializable transfer object for a data view. It holds a generic Properties map, identifiers,
 * parameters, the connection it reads from, run history and schedule, status flags and the KPI
 * settings.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DataViewDto
    {
        public DataViewDto()
        {
            Crontab = "*/60 * * * *";
        }

        public IDictionary<string, string> Properties { get; set; }

        public string Id { get; set; }
        public string Guid { get; set; }
        public IDictionary<string, string> Guids { get; set; }
        public IList<DataParameter> Parameters { get; set; }
        public string DataType { get; set; }
        public string HubId { get; set; }
        public string DataConnectionId { get; set; }
        public string Name { get; set; }
        public DateTime LastUpdate { get; set; }
        public string LastStatus { get; set; }
        public string LastError { get; set; }
        public DateTime? NextRunTime { get; set; }
        public string Crontab { get; set; }
        public bool AllowClientCaching { get; set; }
        public bool IsActive { get; set; }
        public bool IsPersonalized { get; set; }
        public bool IsRealtime { get; set; }
        public bool IsComplete { get; set; }
        
        public string KpiId { get; set; }
        public string KpiType { get; set; }
        public string KpiStaticValue { get; set; }
        public bool UseKpiStaticValue { get; set; }
    }
}
