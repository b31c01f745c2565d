/*
 * Serializable summary of a dashboard without its definition or data: identity, name, description,
 * group, definition version, an integer Index and the Hidden flag.
 */
using System;

namespace Velrania.Server.Core.Dto
{
    [Serializable]
    public class DashboardInfoDto
    {
        public string Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DashboardGroupId { get; set; }
        public string DefinitionVersion { get; set; }
        public int Index { get; set; }
        public bool Hidden { get; set; }
    }
}
