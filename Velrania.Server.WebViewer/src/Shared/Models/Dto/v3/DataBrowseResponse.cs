/*
 * Response listing the items found while browsing data, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class DataBrowseResponse : Response
    {
        public IEnumerable<DataBrowseItem> Items { get; set; }
    }
}
