/*
 * Holds settings for one chart series: its schema item id, style, composition kind, annotation and
 * color-reuse flags, and a bar's relative begin and end, both zero until set.
 */
using ComponentArt.Win.DataVisualization.Charting;

namespace Velrania.Gallery
{
    public class SeriesDescriptor
    {
        public SeriesDescriptor()
        {
            BarRelativeBegin = 0.0;
            BarRelativeEnd = 0.0;
        }
        public string SeriesSchemaItemId { get; set; }

        public string SeriesStyle { get; set; }

        public CompositionKind CompositionKind { get; set; }

        public bool ShowPointsAnnotation { get; set; }

        public bool ReuseMainSeriesColors { get; set; }

        public double BarRelativeBegin { get; set; }

        public double BarRelativeEnd { get; set; }

    }
}
