/*
 * Defines the row shape for a chart-grid table: a filter key plus five metric and five comparison
 * numbers. SimulatedChartGridTable fills one of these per filter key with random whole numbers.
 */
namespace Velrania.Data
{
    public class ChartGridItem
    {
        public string FilterKey
        {
            get;
            set;
        }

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
}
