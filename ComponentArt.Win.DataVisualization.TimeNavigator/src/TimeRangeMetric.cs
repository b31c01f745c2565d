/*
 * Mutable start and end times paired with a width; holds data only.
 */
using System;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public class TimeRangeMetric
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public double Width { get; set; }
    }
}
