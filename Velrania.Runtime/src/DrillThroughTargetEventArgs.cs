/*
 * Carries a drill-through destination, either a dashboard location or a URI, together with the
 * parameter values to pass.
 */
using System;

namespace Velrania.Runtime
{
	public class DrillThroughTargetEventArgs : EventArgs
	{
		public string Dashboard { get; set; }
		public string Server { get; set; }
		public string Hub { get; set; }
		public string Group { get; set; }
		public string Uri { get; set; }
		public DashboardParametersState Parameters { get; set; }
	}
}
