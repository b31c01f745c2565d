/*
 * Response holding the entries returned when browsing data, plus any error.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DataBrowseResponse : Response
    {
        public IEnumerable<DataBrowseItem> Items { get; set; }
    }
}
