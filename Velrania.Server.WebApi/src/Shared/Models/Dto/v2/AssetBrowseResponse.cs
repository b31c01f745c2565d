/*
 * Response holding the child entries found while browsing a hub's assets.
 */
using System;
using System.Collections.Generic;

namespace Velrania.Shared.Models.Dto.v2
{
    [Serializable]
    public class AssetBrowseResponse : Response
    {
        public IEnumerable<AssetBrowseItem> Items { get; set; }
    }
}
