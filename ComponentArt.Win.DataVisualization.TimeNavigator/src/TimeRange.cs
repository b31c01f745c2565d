/*
 * Mutable pair of start and end times; nothing here checks that the end follows the start.
 */
using System;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public class TimeRange
    {
        public TimeRange()
        {
        }

        public TimeRange(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }
}
