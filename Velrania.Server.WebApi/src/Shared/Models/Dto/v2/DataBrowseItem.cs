/*
 * One entry of a v2 data browse listing: a connection, a view or a folder, with its location.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class DataBrowseItem
    {
        public string Object { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string Id { get; set; }
    }
}
