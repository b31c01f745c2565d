/*
 * Draws a gauge pointer as a filled ring segment that sweeps from the scale's minimum angle to the
 * angle of the pointer's current value. OnApplyTemplate creates one Path inside a Canvas in the
 * template's LayoutRoot grid and binds the Path's fill to the Brush of Context. After that,
 * UpdateVisual rebuilds the Path geometry from the scale's center, radius, sweep direction and
 * angles. Changes to Size or Alignment, and any base-class call to UpdateVisual, redraw the bar.
 * UpdateVisual does nothing until the template has been applied and a scale is set.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Represents a radial bar gauge pointer.
    /// </summary>
    [TemplatePart(Name = "LayoutRoot", Type = typeof(Grid))]
    public class RadialBarPointer : RadialPointer
    {
        /// <summary>
        /// Set only at the end of OnApplyTemplate. UpdateVisual checks it, so redraws triggered
        /// while the template is still being applied return before bar exists.
        /// </summary>
        private bool templateApplied;
        private Grid layoutRoot;
        /// <summary>
        /// Created fresh on every template application. UpdateVisual replaces its Data each time
        /// instead of editing segments in place.
        /// </summary>
        private Path bar;

        /// <summary>
        /// Identifies the <seealso cref="RadialBarPointer.Size"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
            "Size",
            typeof(double),
            typeof(RadialBarPointer),
            new PropertyMetadata(0.0, OnSizeChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialBarPointer.Alignment"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AlignmentProperty = DependencyProperty.Register(
            "Alignment",
            typeof(RadialPointerAlignment),
            typeof(RadialBarPointer),
            new PropertyMetadata(RadialPointerAlignment.Inside, OnAlignmentChanged));

        /// <summary>
        /// Initializes the RadialBarPointer class.
        /// </summary>
        static RadialBarPointer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(RadialBarPointer),
                new FrameworkPropertyMetadata(typeof(RadialBarPointer)));
        }

        /// <summary>
        /// Initializes a new instance of the RadialBarPointer type.
        /// </summary>
        public RadialBarPointer()
        {
        }

        /// <summary>
        /// Gets or sets the size of the radial bar pointer.
        /// </summary>
        public double Size
        {
            get
            {
                return (double)GetValue(SizeProperty);
            }

            set
            {
                SetValue(SizeProperty, value);
            }
        }

        private static void OnSizeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialBarPointer pointer = (RadialBarPointer)o;
            // Both values are unboxed, but only the redraw depends on the change.
            pointer.OnSizeChanged((double)e.OldValue, (double)e.NewValue);
        }

        private void OnSizeChanged(double oldValue, double newValue)
        {
            // Size feeds ActualSize, which sets the ring thickness. Any change therefore needs new
            // geometry.
            this.UpdateVisual();
        }

        /// <summary>
        /// Gets or sets the alignment of the radial bar pointer.
        /// </summary>
        public RadialPointerAlignment Alignment
        {
            get
            {
                return (RadialPointerAlignment)GetValue(AlignmentProperty);
            }
            
            set
            {
                SetValue(AlignmentProperty, value);
            }
        }

        private static void OnAlignmentChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialBarPointer pointer = (RadialBarPointer)o;
            pointer.OnAlignmentChanged((RadialPointerAlignment)e.OldValue, (RadialPointerAlignment)e.NewValue);
        }

        private void OnAlignmentChanged(RadialPointerAlignment oldValue, RadialPointerAlignment newValue)
        {
            // Alignment is not read in UpdateVisual, but a change still forces a full redraw.
            UpdateVisual();
        }

        /// <summary>
        /// Gets the actual size of the radial bar pointer.
        /// </summary>
        public double ActualSize
        {
            get
            {
                // In RelativeToScale mode, Size is a fraction of the smaller layout dimension. For
                // example, Size 0.1 with ActualWidth 300 and ActualHeight 200 gives 0.1 × 200 =
                // 20. In any other mode, Size is used as an absolute thickness.
                return MappingMode != PointerMappingMode.RelativeToScale ? Size : Size * Math.Min(ActualWidth, ActualHeight);
            }
        }

        /// <summary>
        /// Called after the control template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Cleared first so any UpdateVisual reached from base.OnApplyTemplate is ignored while
            // layoutRoot and bar still point at the old template or at nothing.
            templateApplied = false;
            base.OnApplyTemplate();
            layoutRoot = (Grid)GetTemplateChild("LayoutRoot");
            // One-way binding, so the bar's fill follows Context's Brush without writing back to
            // it.
            Binding b = new Binding() { Path = new PropertyPath("Brush"), Source = Context, Mode = BindingMode.OneWay };
            bar = new Path();
            bar.DataContext = Context;
            bar.SetBinding(Shape.FillProperty, b);
            // A Canvas places the path by its absolute coordinates, which are computed from the
            // scale's center point, rather than letting the Grid stretch or align it.
            Canvas canvas = new Canvas();
            canvas.Children.Add(bar);
            layoutRoot.Children.Add(canvas);
            templateApplied = true;
            // The first draw happens here because earlier calls were skipped while templateApplied
            // was false.
            UpdateVisual();
        }

        /// <summary>
        /// Updates all visuals related to the radial bar pointer.
        /// </summary>
        protected override void UpdateVisual()
        {
            RadialScale scale = Scale;
            if (!templateApplied || scale == null)
            {
                return;
            }

            base.UpdateVisual();
            // The arc always starts at the angle of scale.Minimum and ends at the angle of the
            // bounded value, so the filled length grows with the value.
            double v = scale.GetBoundedValue(ActualValue);
            double a1 = scale.GetAngle(scale.Minimum).ToRadians();
            double a2 = scale.GetAngle(v).ToRadians();
            // Needed because an ArcSegment alone cannot tell which of the two possible arcs is
            // meant. For example, a start at 225° and an end at −45° span 270°, which is about
            // 4.71 radians and greater than π, so the large arc is chosen. Both arcs share this
            // flag.
            bool isLargeArc = Math.Abs(a2 - a1) > Math.PI;
            // Both radii are clamped at 0, so a negative offset cannot produce a negative arc
            // size.
            double outerRadius = Math.Max(0, scale.GetActualRadius(this) + ActualOffset);
            // For example, an outer radius of 100 and an ActualSize of 20 leave an inner edge at
            // 80. If ActualSize is at least the outer radius, the inner edge collapses to the
            // center.
            double innerRadius = Math.Max(0, outerRadius - ActualSize);
            SweepDirection d = scale.SweepDirection;
            // The inner arc is traced back from the value end to the minimum end, so it must turn
            // the opposite way to close the ring segment.
            SweepDirection d2 = (d == SweepDirection.Clockwise) ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
            Point c = scale.GetActualCenterPoint(this);

            // Y is subtracted because screen Y grows downward. This makes positive angles turn
            // counterclockwise on screen. p1 and p4 sit at the minimum angle; p2 and p3 sit at the
            // value angle.
            Point p1 = new Point()
            {
                X = c.X + outerRadius * Math.Cos(a1),
                Y = c.Y - outerRadius * Math.Sin(a1)
            };

            Point p2 = new Point()
            {
                X = c.X + outerRadius * Math.Cos(a2),
                Y = c.Y - outerRadius * Math.Sin(a2)
            };

            Point p3 = new Point()
            {
                X = c.X + innerRadius * Math.Cos(a2),
                Y = c.Y - innerRadius * Math.Sin(a2)
            };

            Point p4 = new Point()
            {
                X = c.X + innerRadius * Math.Cos(a1),
                Y = c.Y - innerRadius * Math.Sin(a1)
            };

            // create path
            PathFigure f = new PathFigure();
            // The outline runs outer arc p1→p2, radial edge to p3, inner arc back to p4, then
            // closes at p1. That gives one closed figure that the bound fill can paint.
            f.StartPoint = p1;
            f.Segments = new PathSegmentCollection();
            f.Segments.Add(new ArcSegment() { Point = p2, Size = new Size(outerRadius, outerRadius), SweepDirection = d, IsLargeArc = isLargeArc });
            f.Segments.Add(new LineSegment() { Point = p3 });
            f.Segments.Add(new ArcSegment() { Point = p4, Size = new Size(innerRadius, innerRadius), SweepDirection = d2, IsLargeArc = isLargeArc });
            f.Segments.Add(new LineSegment() { Point = p1 });
            bar.Data = new PathGeometry() { Figures = new PathFigureCollection() { f } };
        }
    }
}
