/*
 * Ping request holding a single Info flag tagged BoolFormat.
 */
namespace Velrania.Shared.Models.Dto.v2
{
    public class PingRequest : Request
    {
        [BoolFormat]
        public bool Info { get; set; }
    }
}
