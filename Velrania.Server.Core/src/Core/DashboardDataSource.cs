/*
 * Serializable description of a dashboard data source: its type, name, identifier, date-time
 * column and time unit.
 */
using System;

namespace Velrania.Server.Core
{
    [Serializable]
	public class DashboardDataSource
	{
		public string Type { get; set; }
		public string Name { get; set; }
		public string Guid { get; set; }
		public string DateTimeColumn { get; set; }
		public string TimeUnit { get; set; }
	}
}
