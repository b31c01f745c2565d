/*
 * Request carrying a set of data items, optionally scoped to one dashboard by a GUID-formatted
 * string.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System.Collections.Generic;

    public class DataItemsRequest : Request
    {
        public IEnumerable<DataItem> Items { get; set; }

        [GuidFormat]
        public string DashboardGuid { get; set; }
    }
}
