/*
 * Response listing asset items, plus the inherited error.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class AssetResponse : Response
    {
        public IEnumerable<AssetItem> Items { get; set; }
    }
}
