/*
 * OLE DB schema: parsing and building use OleDbConnectionStringBuilder, and TryResolve claims a
 * provider only when its Provider property names a provider that this schema lists.
 */
using System;
using System.Data.OleDb;
using System.Linq;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class OleDbDataProviderSchema : DataProviderSchema
	{
		public override DataProvider ParseConnectionString(string connectionString)
		{
			return base.ParseConnectionString<OleDbConnectionStringBuilder>(connectionString);
		}

		public override string BuildConnectionString(DataProvider provider)
		{
			return base.BuildConnectionString<OleDbConnectionStringBuilder>(provider);
		}

		public override bool TryResolve(DataProvider provider)
		{
			// The Provider name is matched ignoring case, and only the first matching provider
			// property is used; without one the schema cannot resolve the provider.
			DataProviderProperty providerProperty = provider.Properties.FirstOrDefault(p => string.Equals(p.Name, "Provider", StringComparison.OrdinalIgnoreCase));
			if (providerProperty == null)
			{
				return false;
			}

			// Matches when the schema's Provider default or any of its options equals the
			// provider's value ignoring case; a schema without a Provider property never matches.
			return this.Properties.Any(p => 
				string.Equals(p.Name, "Provider", StringComparison.OrdinalIgnoreCase) && 
				(string.Equals(p.Value, providerProperty.Value, StringComparison.OrdinalIgnoreCase) ||
				(p.Options != null && p.Options.Any(o => string.Equals(o, providerProperty.Value, StringComparison.OrdinalIgnoreCase)))));
		}
	}
}
