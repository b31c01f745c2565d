/*
 * Serializable dashboard data item that holds an identifier, a name, a data payload and a hash
 * string.
 */
using System;

namespace Velrania.Server.Core
{
	[Serializable]
	public class DashboardDataItem : Velrania.Server.Core.Interfaces.IDataItem
	{
		public string Guid { get; set; }
		public string Name { get; set; }
		public string Data { get; set; }
		public string Hash { get; set; }
	}
}
