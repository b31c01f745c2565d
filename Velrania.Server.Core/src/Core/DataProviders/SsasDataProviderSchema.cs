/*
 * Analysis Services schema that reads and writes connection strings with the OLE DB builder, and
 * that resolves every provider without looking at its properties.
 */
using System;
using System.Data.OleDb;
using Velrania.Server.Core;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class SsasDataProviderSchema : DataProviderSchema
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
			return true;
		}
	}
}
