/*
 * Serializable transfer object naming a data container, its parent id and its hub.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DataContainerDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string HubId { get; set; }
    }
}
