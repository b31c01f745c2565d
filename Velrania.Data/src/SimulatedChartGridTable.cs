/*
 * Builds a sample table as soon as it is constructed, with one ChartGridItem per entry in
 * SimulationValues.FilterKeys. Every metric and comparison value is random, and the table's
 * Attributes are tagged with type "Simulated".
 */
using System;
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Data;
namespace Velrania.Data
{
    public class SimulatedChartGridTable: GenericTableFromIEnumerable, ISelfPopulatingGenericTable
    {
        public SimulatedChartGridTable() : base()
        {
            // Rows are created before the type attribute is set, and Attributes is cast to
            // Dictionary<string, object> to write it.
            Populate();
            ((Dictionary<string, object>)this.Attributes)["type"] = "Simulated";
        }

        void Populate()
        {
            // A new Random is made on each construction with the default time-based seed, so
            // tables built in quick succession can get the same values.
            Random random = new Random();
            List<ChartGridItem> generatedItems = new List<ChartGridItem>();
            foreach (var key in SimulationValues.FilterKeys)
            {
                generatedItems.Add(new ChartGridItem()
                {
                    FilterKey = key,
                    Metric1 = random.Next(1000000),
                    Metric2 = random.Next(1000000),
                    Metric3 = random.Next(1000000),
                    Metric4 = random.Next(1000000),
                    Metric5 = random.Next(1000000),
                    Comparison1 = random.Next(1000000),
                    Comparison2 = random.Next(1000000),
                    Comparison3 = random.Next(1000000),
                    Comparison4 = random.Next(1000000),
                    Comparison5 = random.Next(1000000),
                });
            }

            CreateFrom(generatedItems);
        }
    }
}
