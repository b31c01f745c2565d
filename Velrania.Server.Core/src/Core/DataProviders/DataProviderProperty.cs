/*
 * Serializable name and value pair for one connection-string setting.
 */
using System;

namespace Velrania.Server.Core.DataProviders
{
    [Serializable]
	public class DataProviderProperty
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
