/*
 * An observable list of gauge parts (pointers, ranges, tick mark groups, annotations); the gauges
 * bind each part as it is added.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class FrameworkElementCollection<T> : ObservableCollection<T> where T : FrameworkElement
    {
    }
}
