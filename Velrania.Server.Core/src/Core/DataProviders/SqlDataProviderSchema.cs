/*
 * SQL Server schema that keeps all of the SQL base handling unchanged.
 */
using System;
using System.Data.SqlClient;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class SqlDataProviderSchema : SqlDataProviderSchemaBase
	{
	}
}
