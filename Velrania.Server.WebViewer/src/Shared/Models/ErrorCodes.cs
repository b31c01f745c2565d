/*
 * Integer error codes grouped by thousands: 0 and 1000 for no response or server unavailable, 1100
 * for a missing argument, 2000s for authentication, 3000s for dashboards, 4000 for activity, and
 * 5000 for dashboard groups.
 */
namespace Velrania.Shared.Models
{
	public class ErrorCodes
	{
		public const int NoResponse = 0;
		public const int ServerNotAvailable = 1000;

		public const int RequiredArgumentMissing = 1100;

		public const int AuthenticationFailedCredentialsNotSupplied = 2000;
		public const int AuthenticationFailedCredentialsInvalid = 2001;
		public const int AuthenticationFailedCannotParseSaml = 2002;
		public const int AuthenticationProviderNotSupported = 2003;

		public const int DashboardDefinitionNotFound = 3000;
		public const int ThumbnailNotFound = 3001;
		public const int DashboardErrorDeleting = 3002;

		public const int ActivityUpdateNotAllowed = 4000;

		public const int DashboardGroupErrorCreating = 5000;
	}
}
