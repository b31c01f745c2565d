/*
 * Stands in for ComponentArt's TimeRangePreset: a named time range a navigator can be set to.
 * Either bound may be left open, and a preset with a time unit also sets the navigator's unit.
 */
using System;

namespace ComponentArt.Win.DataVisualization.Common
{
    public class TimeRangePreset
    {
        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public TimeUnit? TimeUnit { get; set; }

        public string DisplayName { get; set; }
    }
}
