/*
 * Gives a stored item an id plus authorization path and tag strings.
 */
namespace Velrania.Server.Core.Interfaces {
	public interface ISecurableEntity {
		string Id { get; set; }

		void UpdateAuthorizationPath();
		string AuthorizationPath { get; set; }
		string AuthorizationTag { get; set; }
	}
}
