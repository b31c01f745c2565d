/*
 * A circular scale. The minimum sits at StartAngle (degrees, counter-clockwise from the right, so
 * 225 is the lower left) and the range sweeps RotationAngle degrees in SweepDirection (as drawn on
 * screen). Center and Radius are shares of the part's size when MappingMode is RelativeToBounds
 * (the centre of the part, and a share of half its smaller side), or pixels when Absolute.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class RadialScale : ScaleBase
    {
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register(
            "StartAngle", typeof(double), typeof(RadialScale), new PropertyMetadata(225.0, OnScalePropertyChanged));

        public static readonly DependencyProperty RotationAngleProperty = DependencyProperty.Register(
            "RotationAngle", typeof(double), typeof(RadialScale), new PropertyMetadata(270.0, OnScalePropertyChanged));

        public static readonly DependencyProperty SweepDirectionProperty = DependencyProperty.Register(
            "SweepDirection", typeof(SweepDirection), typeof(RadialScale), new PropertyMetadata(SweepDirection.Clockwise, OnScalePropertyChanged));

        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
            "Center", typeof(Point), typeof(RadialScale), new PropertyMetadata(new Point(0.5, 0.5), OnScalePropertyChanged));

        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
            "Radius", typeof(double), typeof(RadialScale), new PropertyMetadata(0.8, OnScalePropertyChanged));

        public static readonly DependencyProperty MappingModeProperty = DependencyProperty.Register(
            "MappingMode", typeof(ScaleMappingMode), typeof(RadialScale), new PropertyMetadata(ScaleMappingMode.RelativeToBounds, OnScalePropertyChanged));

        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        public double RotationAngle
        {
            get { return (double)GetValue(RotationAngleProperty); }
            set { SetValue(RotationAngleProperty, value); }
        }

        public SweepDirection SweepDirection
        {
            get { return (SweepDirection)GetValue(SweepDirectionProperty); }
            set { SetValue(SweepDirectionProperty, value); }
        }

        public Point Center
        {
            get { return (Point)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        public double Radius
        {
            get { return (double)GetValue(RadiusProperty); }
            set { SetValue(RadiusProperty, value); }
        }

        public ScaleMappingMode MappingMode
        {
            get { return (ScaleMappingMode)GetValue(MappingModeProperty); }
            set { SetValue(MappingModeProperty, value); }
        }

        /// <summary>
        /// The angle of a value in degrees, counter-clockwise from the right.
        /// </summary>
        public double GetAngle(double value)
        {
            // Clockwise on screen means a falling counter-clockwise angle, so the sign is -1.
            double sign = SweepDirection == SweepDirection.Clockwise ? -1 : 1;
            // With the defaults (start 225, sweep 270, clockwise), a ratio of 0.5 gives 225 - 135
            // = 90, straight up, and a ratio of 1 gives -45, the lower right. The result is not
            // wrapped into 0 to 360 and can be negative.
            return StartAngle + sign * GetValueRatio(value) * RotationAngle;
        }

        /// <summary>
        /// Absolute mode returns Radius as pixels; relative mode measures against the given
        /// element's actual size.
        /// </summary>
        public double GetActualRadius(FrameworkElement element)
        {
            if (MappingMode == ScaleMappingMode.Absolute)
            {
                return Radius;
            }
            // The smaller side keeps the circle inside the element: Radius 0.8 on a 200 by 100
            // element gives 0.8 * 100 / 2 = 40.
            return Radius * Math.Min(element.ActualWidth, element.ActualHeight) / 2;
        }

        /// <summary>
        /// In relative mode each coordinate is scaled by its own axis.
        /// </summary>
        public Point GetActualCenterPoint(FrameworkElement element)
        {
            Point center = Center;
            if (MappingMode == ScaleMappingMode.Absolute)
            {
                return center;
            }
            // The default (0.5, 0.5) on a 200 by 100 element gives (100, 50), the element's
            // middle. An element not yet laid out has zero actual size, so this gives (0, 0).
            return new Point(center.X * element.ActualWidth, center.Y * element.ActualHeight);
        }

        /// <summary>
        /// The length along the scale is the arc: the radius times the converted rotation angle.
        /// </summary>
        protected override double GetActualLength(FrameworkElement element)
        {
            // Abs keeps the length positive when RotationAngle is negative. For example, a radius
            // of 40 and a sweep of 270 degrees, which is about 4.712 radians, give a length of
            // about 188.5, if ToRadians(true) yields radians.
            return GetActualRadius(element) * Math.Abs(RotationAngle.ToRadians(true));
        }
    }
}
