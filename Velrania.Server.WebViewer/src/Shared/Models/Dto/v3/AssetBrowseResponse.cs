/*
 * Response listing asset browse items, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class AssetBrowseResponse : Response
    {
        public IEnumerable<AssetBrowseItem> Items { get; set; }
    }
}
