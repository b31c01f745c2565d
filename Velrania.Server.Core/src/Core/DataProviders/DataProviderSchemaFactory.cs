/*
 * Maps a type code, ignoring case, to the matching schema subclass. A null or unrecognized code
 * yields the base schema, which cannot parse or build connection strings.
 */
using System;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.Core.DataProviders
{
	internal class DataProviderSchemaFactory : IDataProviderSchemaFactory
	{
		public DataProviderSchema CreateDataProviderSchema(string type)
		{
			switch ((type ?? string.Empty).ToUpper())
			{
				case "OLEDB": return new OleDbDataProviderSchema();
				case "ODBC": return new OdbcDataProviderSchema();
				case "SQL": return new SqlDataProviderSchema();
				case "SQLAZURE": return new SqlAzureDataProviderSchema();
				case "SSAS": return new SsasDataProviderSchema();
				default: return new DataProviderSchema();
			}
		}
	}
}
