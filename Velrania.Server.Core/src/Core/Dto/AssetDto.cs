/*
 * Serializable transfer object for a single asset: its name, description, type, container and hub,
 * a size in a long, and creation and modification times. It holds two list members: the Items
 * string list marked Obsolete, and Infos, a list of AssetInfo entries.
 */
using System;
using System.Collections.Generic;
using Velrania.Server.Core.Assets;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class AssetDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string AssetType { get; set; }
        public string ContainerId { get; set; }
        public string HubId { get; set; }
        [Obsolete] public List<string> Items { get; set; }
        public List<AssetInfo> Infos { get; set; }
        public long Size { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}
