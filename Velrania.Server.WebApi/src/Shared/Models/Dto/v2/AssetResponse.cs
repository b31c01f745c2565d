/*
 * Response listing the stored files of one asset, with download locations.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class AssetResponse : Response
    {
        public IEnumerable<AssetItem> Items { get; set; }
    }
}
