/*
 * Contract for authentication tokens: generate one for a user name, look it up, resolve its user
 * id, and remove it.
 */
namespace Velrania.Server.Core.Interfaces
{
    public interface IAuthenticationTokenService
    {
        string Generate(string username);
        AuthenticationToken Get(string token);
        string ResolveUserId(string token);
        void Remove(string token);
    }
}
