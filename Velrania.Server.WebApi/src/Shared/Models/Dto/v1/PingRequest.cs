/*
 * The v1 ping request: it carries nothing but the NoCache flag of every request.
 */
namespace Velrania.Shared.Models.Dto.v1
{
    public class PingRequest : IRequest
    {
        [BoolFormat]
        public bool NoCache { get; set; }
    }
}
