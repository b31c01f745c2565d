/*
 * Numeric codes placed in Error.Code, grouped by thousands: 1xxx for server availability and
 * arguments, 2xxx for authentication, 3xxx for dashboards and thumbnails, 4xxx for activity and
 * 5xxx for dashboard groups. Zero is kept for the case where no response arrived at all.
 */
using System.Linq;

namespace Velrania.Shared.Models
{
	public class ErrorCodes
	{
		/// <summary>
		/// No response was received from the server
		/// </summary>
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
