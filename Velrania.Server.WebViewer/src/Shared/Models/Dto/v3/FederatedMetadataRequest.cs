/*
 * Empty request type that does not derive from Request and carries no fields.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    public class FederatedMetadataRequest
    {
    }
}
