/*
 * Fills a table with random monthly metric and comparison values for each filter key and each map
 * key over six calendar years. The parameterless constructor populates it for three region keys,
 * and calling Populate again with other keys replaces the rows.
 */
using ComponentArt.Win.DataVisualization.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Velrania.Data
{
	public class SimulatedGeographyTable : GenericTableFromIEnumerable, ISelfPopulatingGenericTable
	{
		public SimulatedGeographyTable()
		{
			Attributes["type"] = "Simulated";
			Populate(new string[] { "Region 1", "Region 2", "Region 3"});
		}

		public void Populate(string[] keys)
		{
			Collection<GeographyDataItem> items = new Collection<GeographyDataItem>();
			var dates = GenerateDates();
			Random rand = new Random();

			// note that the Metric and Comparison values need to be globally correlated.

			Dictionary<string, double> lastMetric = new Dictionary<string, double>();

			foreach (var now in dates)
			{
				foreach (var filterKey in SimulationValues.FilterKeys)
				{
					foreach (var mapKey in keys)
					{
						// Each map key keeps one random walk, shared across filter keys and
						// months. Its first value is drawn from 0 to 1000, each step adds up to
						// ±50 and the result is clamped at 0. The comparison is the metric times a
						// factor from 0.5 to 1.5.
						var last = lastMetric.Keys.Contains(mapKey) ? lastMetric[mapKey] : rand.NextDouble() * 1000;
						var metric = Math.Max(0, last + (rand.NextDouble() - 0.5) * 100);
						var comp = metric * (rand.NextDouble() + 0.5);
						lastMetric[mapKey] = metric;
						items.Add(new GeographyDataItem { Date  = now, FilterKey = filterKey, MapKey = mapKey, Metric = metric, Comparison = comp });
					}
				}
			}
			base.CreateFrom(items);
		}

		/// <summary>
		/// Gives the first day of each month from January five years before the current year
		/// through December of the current year: 72 dates, so three keys yield 72 × 12 × 3 = 2592
		/// rows.
		/// </summary>
		private Collection<DateTime> GenerateDates()
		{
			var today = new DateTime(DateTime.Today.Year, 12, 31);
			var pastyears = today.AddYears(-5);
			pastyears = new DateTime(pastyears.Year, 1, 1);
			Collection<DateTime> dates = new Collection<DateTime>();
			for (DateTime d = pastyears; d <= today; d = d.AddMonths(1))
				dates.Add(d);
			return dates;
		}

	}

	internal class GeographyDataItem
	{
		public DateTime Date { get; set; }
		public string FilterKey { get; set; }
		public string MapKey { get; set; }
		public double Metric { get; set; }
		public double Comparison { get; set; }
	}
}
