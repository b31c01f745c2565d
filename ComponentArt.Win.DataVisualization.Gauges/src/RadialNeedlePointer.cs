/*
 * A gauge pointer drawn as a needle: a tapering triangle from the scale's centre out to the
 * scale's radius plus the pointer's offset, at the angle of the pointer's current value, filled
 * with PointerBrush (the colour stops' brush when that is not set). Hub is the element drawn over
 * the needle's pivot. UpdateVisual redraws; nothing is drawn until a scale is set.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class RadialNeedlePointer : RadialPointer
    {
        public static readonly DependencyProperty PointerBrushProperty = DependencyProperty.Register(
            "PointerBrush", typeof(Brush), typeof(RadialNeedlePointer), new PropertyMetadata(null, OnVisualPropertyChanged));

        public static readonly DependencyProperty HubProperty = DependencyProperty.Register(
            "Hub", typeof(FrameworkElement), typeof(RadialNeedlePointer), new PropertyMetadata(null));

        public Brush PointerBrush
        {
            get { return (Brush)GetValue(PointerBrushProperty); }
            set { SetValue(PointerBrushProperty, value); }
        }

        public FrameworkElement Hub
        {
            get { return (FrameworkElement)GetValue(HubProperty); }
            set { SetValue(HubProperty, value); }
        }

        protected override void UpdateVisual()
        {
            base.UpdateVisual();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            RadialScale scale = Scale;
            if (scale == null)
            {
                return;
            }
            Point center = scale.GetActualCenterPoint(this);
            double length = scale.GetActualRadius(this) + ActualOffset;
            double angle = scale.GetAngle(ActualValue) * Math.PI / 180;
            double width = Math.Max(1, length / 20);
            var direction = new Vector(Math.Cos(angle), -Math.Sin(angle));
            var normal = new Vector(-direction.Y, direction.X) * width;

            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(center + normal, true, true);
                context.LineTo(center + direction * length, true, false);
                context.LineTo(center - normal, true, false);
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(PointerBrush ?? Context.Brush, null, geometry);
        }
    }
}
