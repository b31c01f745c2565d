/*
 * Request for a definition, identified by a GUID-formatted string.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    using System.ComponentModel.DataAnnotations;

    public class DefinitionRequest : Request
    {
        [GuidFormat]
        public string Guid { get; set; }
    }
}
