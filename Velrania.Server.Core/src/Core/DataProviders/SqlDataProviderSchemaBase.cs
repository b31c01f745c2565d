/*
 * Shared SQL Server handling: parsing and building use SqlConnectionStringBuilder, and every
 * provider resolves to this schema.
 */
using System;
using System.Data.SqlClient;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class SqlDataProviderSchemaBase : DataProviderSchema
	{
		public override DataProvider ParseConnectionString(string connectionString)
		{
			return base.ParseConnectionString<SqlConnectionStringBuilder>(connectionString);
		}

		public override string BuildConnectionString(DataProvider provider)
		{
			return base.BuildConnectionString<SqlConnectionStringBuilder>(provider);
		}

		public override bool TryResolve(DataProvider provider)
		{
			// Resolves every provider without inspecting its properties.
			return true;
		}
	}
}
