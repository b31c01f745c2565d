/*
 * Lists the two kinds of external sign-in: cookie and header.
 */
namespace Velrania.Server.Core.Providers {
	public enum ExternalAuthType {
		Cookie,
		Header
	}
}
