/*
 * Response listing available data sources under DataSources, with the inherited error field.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DataSourcesResponse : Response
    {
        public IEnumerable<DataSourceItem> DataSources { get; set; }
    }
}
