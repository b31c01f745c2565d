/*
 * Tags an authentication provider with its AuthenticationProvider kind.
 */
namespace Velrania.Server.Core.Interfaces
{
    public interface IAuthenticationProviderMetadata
    {
        AuthenticationProvider Provider { get; }
    }
}
