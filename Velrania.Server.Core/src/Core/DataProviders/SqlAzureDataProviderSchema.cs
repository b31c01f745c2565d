/*
 * Azure SQL schema that keeps all of the SQL base handling unchanged.
 */
using System;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class SqlAzureDataProviderSchema : SqlDataProviderSchemaBase
	{
	}
}
