/*
 * Keep-alive call for a signed-in client: it carries only the token (query or header), which the
 * token filter checks.
 */
namespace Velrania.Shared.Models.Dto.v3
{
    public class AuthKeepAliveRequest : Request
    {
    }
}
