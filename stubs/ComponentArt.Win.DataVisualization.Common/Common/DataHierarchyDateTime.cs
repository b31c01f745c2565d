/*
 * Stands in for ComponentArt's date-time data hierarchy, as a time navigator's data manager sees
 * it: the time unit the data is wanted in, and the data set published for it (OutputDataSet, a
 * dependency property others bind to). Neither property is computed here: whoever owns the
 * hierarchy sets the data set for the unit.
 */
using System.Windows;

namespace ComponentArt.Win.DataVisualization.Common
{
    public class DataHierarchyDateTime : DependencyObject
    {
        public static readonly DependencyProperty TimeUnitProperty =
            DependencyProperty.Register("TimeUnit", typeof(TimeUnit), typeof(DataHierarchyDateTime), new PropertyMetadata(TimeUnit.None));

        public static readonly DependencyProperty OutputDataSetProperty =
            DependencyProperty.Register("OutputDataSet", typeof(object), typeof(DataHierarchyDateTime), new PropertyMetadata(null));

        public TimeUnit TimeUnit
        {
            get { return (TimeUnit)GetValue(TimeUnitProperty); }
            set { SetValue(TimeUnitProperty, value); }
        }

        public object OutputDataSet
        {
            get { return GetValue(OutputDataSetProperty); }
            set { SetValue(OutputDataSetProperty, value); }
        }
    }
}
