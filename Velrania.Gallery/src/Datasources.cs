/*
 * Stores funnel chart points in a dictionary keyed by the X label, each point carrying two values,
 * and enumerates the points for binding. Values are read and written through a two-part indexer
 * whose index picks the value. This lets a chart enumerate the items while other code fills them
 * by key.
 */
using ComponentArt.Win.DataVisualization.Charting;
using System.Collections.Generic;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Common;
using System.Collections;
using Velrania.Runtime;
using System.Windows;

#region FunnelChart Datasource
namespace Velrania.Gallery
{
    public class FunnelChartDataSource : IEnumerable
    {
        Dictionary<string, FunnelChartDataItem> values = new Dictionary<string, FunnelChartDataItem>();

        public int Count
        {
            get { return values.Count; }
        }

        public FunnelChartDataSource NewInstance
        {
            // The new source wraps the same dictionary, so items added or changed through either
            // source are seen by both.
            get { return new FunnelChartDataSource() { values = this.values }; }
        }

        public FunnelChartDataItem this[string key]
        {
            get
            {
                FunnelChartDataItem item = null;
                values.TryGetValue(key, out item);
                return item;
            }
        }

        /// <summary>
        /// Index 0 selects Value and any other index selects Value2. Reading a missing key adds a
        /// zero item under that key and returns 0.0, so even a read grows Count.
        /// </summary>
        public double this[string key, int index]
        {
            get
            {
                FunnelChartDataItem item;
                if (values.TryGetValue(key, out item))
                {
                    switch (index)
                    {
                        case (0): return item.Value;
                        default: return item.Value2;
                    }
                }
                item = new FunnelChartDataItem { X = key };
                values.Add(key, item);
                return 0.0;
            }
            set
            {
                FunnelChartDataItem item;
                if (!values.TryGetValue(key, out item))
                {
                    item = new FunnelChartDataItem { X = key };
                    values.Add(key, item);
                }
                switch (index)
                {
                    case (0): item.Value = value; break;
                    default: item.Value2 = value; break;
                }

            }
        }
        #region IEnumerable members

        /// <summary>
        /// Yields the items, not the keys, in the dictionary's enumeration order.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return values.Values.GetEnumerator();
        }

        #endregion
    } // FunnelChartDataSource

    public class FunnelChartDataItem
    {
        public string X { get; set; }
        public double Value { get; set; }
        public double Value2 { get; set; }
    } // FunnelChartDataItem
} // namespace Velrania.Gallery
#endregion
