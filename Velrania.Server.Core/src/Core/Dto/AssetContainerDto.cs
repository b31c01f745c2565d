/*
 * Serializable transfer object describing an asset container: its name, asset type, container id,
 * hub, owner, and creation and modification times.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class AssetContainerDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AssetType { get; set; }
        public string ContainerId { get; set; }
        public string HubId { get; set; }
        public string OwnerId { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}
