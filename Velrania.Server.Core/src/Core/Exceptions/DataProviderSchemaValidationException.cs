/*
 * Raised when provider properties fail schema checks, or when the connection string they form
 * cannot be built or parsed back.
 */
using System;

namespace Velrania.Server.Core.Exceptions
{
	public class DataProviderSchemaValidationException : Exception
	{
		public DataProviderSchemaValidationException()
		{
		}

		public DataProviderSchemaValidationException(string message) : base(message)
		{
		}

		public DataProviderSchemaValidationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
