/*
 * Shared text constants for the control panel.
 */
namespace Velrania.Server.ControlPanel
{
	public class Strings
	{
		// Displays via [title] tag in layout for control panel
		public const string ProductName = "Velrania";
	}
}
