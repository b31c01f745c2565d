/*
 * ODBC schema: parsing and building use OdbcConnectionStringBuilder, and TryResolve claims a
 * provider only when its Driver property names a driver that this schema lists.
 */
using System;
using System.Data.Odbc;
using System.Linq;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class OdbcDataProviderSchema : DataProviderSchema
	{
		public override DataProvider ParseConnectionString(string connectionString)
		{
			return base.ParseConnectionString<OdbcConnectionStringBuilder>(connectionString);
		}

		public override string BuildConnectionString(DataProvider provider)
		{
			return base.BuildConnectionString<OdbcConnectionStringBuilder>(provider);
		}

		public override bool TryResolve(DataProvider provider)
		{
			// The Driver name is matched ignoring case, and only the first matching provider
			// property is used.
			DataProviderProperty driverProperty = provider.Properties.FirstOrDefault(p => string.Equals(p.Name, "Driver", StringComparison.OrdinalIgnoreCase));
			if (driverProperty == null)
			{
				return false;
			}

			// Matches when the schema's Driver default or any of its options equals the provider's
			// value ignoring case, so a provider Driver of "sql server" matches an option "SQL
			// Server"; a schema without a Driver property never matches.
			return this.Properties.Any(p => 
				string.Equals(p.Name, "Driver", StringComparison.OrdinalIgnoreCase) && 
				(string.Equals(p.Value, driverProperty.Value, StringComparison.OrdinalIgnoreCase) ||
				(p.Options != null && p.Options.Any(o => string.Equals(o, driverProperty.Value, StringComparison.OrdinalIgnoreCase)))));
		}
	}
}
