/*
 * One entry of a v2 asset browse listing: a container or an asset, with the location to browse or load it.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class AssetBrowseItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Object { get; set; }
        public string Location { get; set; }
    }
}
