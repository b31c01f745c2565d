/*
 * Applies licence limits for one kind of action, with an optional context object.
 */
namespace Velrania.Server.Core.Interfaces {
	public interface ILicenseService {
		void EnforceRestrictions(LicenseRestrictedActions actiontype, object context=null);
	}
}
