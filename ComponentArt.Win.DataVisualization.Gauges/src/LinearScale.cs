/*
 * A straight scale across the part: left to right when Horizontal, bottom to top when Vertical,
 * the other way round when Direction is Reversed, on the part's middle line. Its height is the
 * part's size across the scale.
 */
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class LinearScale : ScaleBase
    {
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            "Orientation", typeof(Orientation), typeof(LinearScale), new PropertyMetadata(Orientation.Horizontal, OnScalePropertyChanged));

        public static readonly DependencyProperty DirectionProperty = DependencyProperty.Register(
            "Direction", typeof(ScaleDirection), typeof(LinearScale), new PropertyMetadata(ScaleDirection.Normal, OnScalePropertyChanged));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public ScaleDirection Direction
        {
            get { return (ScaleDirection)GetValue(DirectionProperty); }
            set { SetValue(DirectionProperty, value); }
        }

        /// <summary>
        /// Where a value falls on the scale, in the element's coordinates.
        /// </summary>
        public Point GetPoint(FrameworkElement element, double value)
        {
            double ratio = GetValueRatio(value);
            if (Direction == ScaleDirection.Reversed)
            {
                ratio = 1 - ratio;
            }
            if (Orientation == Orientation.Horizontal)
            {
                return new Point(ratio * element.ActualWidth, element.ActualHeight / 2);
            }
            return new Point(element.ActualWidth / 2, (1 - ratio) * element.ActualHeight);
        }

        public double GetActualHeight(FrameworkElement element)
        {
            return Orientation == Orientation.Horizontal ? element.ActualHeight : element.ActualWidth;
        }

        protected override double GetActualLength(FrameworkElement element)
        {
            return Orientation == Orientation.Horizontal ? element.ActualWidth : element.ActualHeight;
        }
    }
}
