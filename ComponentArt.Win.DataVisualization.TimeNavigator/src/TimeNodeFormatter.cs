/*
 * The labels used when no schemas are given: for each time unit, formats from the longest to the
 * shortest, so the annotation compositor can fall back to a shorter one when labels collide. The
 * long formats name the enclosing period too (group annotations), the short ones do not (items).
 */
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public static class TimeNodeFormatter
    {
        public static IEnumerable<TimeFormattingSchema> GetSchemas(TimeContext context, TimeUnit timeUnit, bool useLongFormat)
        {
            string[] formats;
            switch (timeUnit)
            {
                case TimeUnit.Year:
                    formats = new[] { "{0:yyyy}", "{0:yy}" };
                    break;
                case TimeUnit.Quarter:
                    formats = useLongFormat ? new[] { "Q{2} {0:yyyy}", "Q{2} {0:yy}" } : new[] { "Q{2}" };
                    break;
                case TimeUnit.Month:
                    formats = useLongFormat ? new[] { "{0:MMMM yyyy}", "{0:MMM yyyy}", "{0:MMM yy}" } : new[] { "{0:MMMM}", "{0:MMM}", "{0:%M}" };
                    break;
                case TimeUnit.Week:
                    formats = useLongFormat ? new[] { "{0:D}", "{0:d}" } : new[] { "{0:%d}" };
                    break;
                case TimeUnit.Day:
                    formats = useLongFormat ? new[] { "{0:D}", "{0:d}" } : new[] { "{0:ddd %d}", "{0:%d}" };
                    break;
                case TimeUnit.Hour:
                    formats = useLongFormat ? new[] { "{0:g}", "{0:t}" } : new[] { "{0:t}", "{0:%H}" };
                    break;
                default:
                    formats = new[] { "{0:d} - {1:d}" };
                    break;
            }
            var schemas = new List<TimeFormattingSchema>(formats.Length);
            foreach (var format in formats)
            {
                schemas.Add(new TimeFormattingSchema(timeUnit, format));
            }
            return schemas;
        }
    }
}
