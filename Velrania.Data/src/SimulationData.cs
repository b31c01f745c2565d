/*
 * Defines a row shape that holds five pairs of metric and comparison values per date, category and
 * filter key, together with the shared key lists used by the simulated tables.
 */
using System;

namespace Velrania.Data
{
	public class MainTableItem
	{
		public DateTime Date { get; set; }
		public string Category { get; set; }
		public string FilterKey { get; set; } // "Item A1", "Item A2", etc.
		public double Metric1 { get; set; }
		public double Metric2 { get; set; }
		public double Metric3 { get; set; }
		public double Metric4 { get; set; }
		public double Metric5 { get; set; }
		public double Comparison1 { get; set; }
		public double Comparison2 { get; set; }
		public double Comparison3 { get; set; }
		public double Comparison4 { get; set; }
		public double Comparison5 { get; set; }
	}

	public static class SimulationValues
	{
		/// <summary>
		/// The twelve filter keys match the item keys of the hierarchy table, and
		/// SimulatedGeographyTable emits one row per filter key for each date and map key.
		/// </summary>
		public static string[] FilterKeys = new string[] { "Item A1", "Item A2", "Item A3", "Item A4", "Item B1", "Item B2", "Item B3", "Item B4", "Item C1", "Item C2", "Item C3", "Item C4" };
		public static string[] Categories = new string[] { "Category A", "Category B", "Category C", "Category D", "Category E" };
	}
}
