/*
 * Serializable KPI shape with its ids, names, indexes and culture, plus string-keyed dictionaries
 * of properties, views and current values.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Data;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class KpiDto
    {
        public string Id { get; set; }

        public string GroupId { get; set; }

        public string ParentId { get; set; }

        public string Name { get; set; }

        public int Index { get; set; }

        /// <summary>
        /// When KpiDtoMapper builds this from a Kpi, it always holds a "Visualization" entry, set
        /// to "none" if the source had none or null.
        /// </summary>
        public IDictionary<string, string> Properties { get; set; }

        public IDictionary<string, DataViewDto> Views { get; set; }

        public IDictionary<string, string> CurrentValues { get; set; }

        public string GroupName { get; set; }

        public int GroupIndex { get; set; }
        
        public string HubId { get; set; }

        public string Culture { get; set; }

        public string AuthorizationPath { get; set; }
    }
}
