/*
 * One stored file of a v2 asset, with the location that serves its bytes.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class AssetItem
    {
        public string AssetType { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string Location { get; set; }
    }
}
