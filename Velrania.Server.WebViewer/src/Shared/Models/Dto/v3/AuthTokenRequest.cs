/*
 * Carries Username and Password or a Saml string; none of them is validated here.
 */
namespace Velrania.Shared.Models.Dto.v3
{
	public class AuthTokenRequest : Request
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public string Saml { get; set; }
	}
}
