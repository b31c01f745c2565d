/*
 * Response listing data source items, plus the inherited error for failures.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class DataSourcesResponse : Response
    {
        public IEnumerable<DataSourceItem> DataSources { get; set; }
    }
}
