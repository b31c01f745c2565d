/*
 * A scroll bar whose thumb the user can also resize, changing ViewportSize; every change of
 * ViewportSize is reported through ViewportSizeChanged with the old and new sizes.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public class ResizableScrollBar : ScrollBar
    {
        public static readonly RoutedEvent ViewportSizeChangedEvent = EventManager.RegisterRoutedEvent(
            "ViewportSizeChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(ResizableScrollBar));

        static ResizableScrollBar()
        {
            ViewportSizeProperty.OverrideMetadata(typeof(ResizableScrollBar), new FrameworkPropertyMetadata(OnViewportSizeChanged));
        }

        public event RoutedPropertyChangedEventHandler<double> ViewportSizeChanged
        {
            add { AddHandler(ViewportSizeChangedEvent, value); }
            remove { RemoveHandler(ViewportSizeChangedEvent, value); }
        }

        private static void OnViewportSizeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var scrollBar = (ResizableScrollBar)o;
            scrollBar.RaiseEvent(new RoutedPropertyChangedEventArgs<double>((double)e.OldValue, (double)e.NewValue, ViewportSizeChangedEvent));
        }
    }
}
