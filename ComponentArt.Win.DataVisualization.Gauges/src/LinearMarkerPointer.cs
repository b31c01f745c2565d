/*
 * Draws a pointer from a DataTemplate: the template's content becomes the marker element, which
 * sits alone in a Canvas appended to the control template's LayoutRoot grid. OnApplyTemplate must
 * run before UpdateVisual does anything; after that, each change to the template, Size or Stretch
 * reruns UpdateVisual. UpdateVisual scales the marker by Size and Stretch, turns it 90 degrees on
 * horizontal scales, shifts it by offset and alignment, and puts its center on the scale point for
 * the current value. A template change drops the marker and empties the canvas, so the next
 * UpdateVisual builds a new one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// A pointer that displays an arbitrary DataTemplate,
    /// providing the styling and templating capabilities of WPF.
    /// </summary>
    [TemplatePart(Name = "LayoutRoot", Type = typeof(Grid))]
    public class LinearMarkerPointer : LinearPointer
    {
        #region Fields (6) 

        /// <summary>
        /// Keeps UpdateVisual idle until OnApplyTemplate has created pointerContainer, so the
        /// canvas is never used before it exists.
        /// </summary>
        bool templateApplied;

        Grid layoutRoot;

        /// <summary>
        /// Holds only the marker, which UpdateVisual adds when the canvas is empty.
        /// </summary>
        Canvas pointerContainer;

        /// <summary>
        /// Cached template instance. It stays null until the Marker getter builds it, and is reset
        /// when the template is applied or PointerTemplate changes.
        /// </summary>
        FrameworkElement marker;

        public static readonly DependencyProperty PointerTemplateProperty
            = DependencyProperty.Register("PointerTemplate", typeof(DataTemplate), typeof(LinearMarkerPointer),
            new PropertyMetadata(null, OnPointerTemplateChanged));

        /// <summary>
        /// A multiplier: in Relative mapping it is multiplied by the scale's actual height, in any
        /// other mapping it is used as the size directly.
        /// </summary>
        public static readonly DependencyProperty SizeProperty
            = DependencyProperty.Register("Size", typeof(double), typeof(LinearMarkerPointer),
            new PropertyMetadata(1.0, OnSizeChanged));

        /// <summary>
        /// Uniform by default, which scales both axes of the marker.
        /// </summary>
        public static readonly DependencyProperty StretchProperty
            = DependencyProperty.Register("Stretch", typeof(PointerStretch), typeof(LinearMarkerPointer),
            new PropertyMetadata(PointerStretch.Uniform, OnStretchChanged));

        #endregion Fields 

        #region Constructors (1) 

        static LinearMarkerPointer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LinearMarkerPointer), new FrameworkPropertyMetadata(typeof(LinearMarkerPointer)));
        }

        public LinearMarkerPointer()
        {
        }

        #endregion Constructors 

        #region Properties (3) 

        /// <summary>
        /// Gets or sets the template that defines the shape of the pointer.
        /// </summary>
        public DataTemplate PointerTemplate
        {
            get { return (DataTemplate)GetValue(PointerTemplateProperty); }
            set { SetValue(PointerTemplateProperty, value); }
        }
        /// <summary>
        /// Gets or sets the scale/size multiplier of the pointer.
        /// </summary>
        public double Size
        {
            get { return (double)GetValue(SizeProperty); }
            set { SetValue(SizeProperty, value); }
        }
        /// <summary>
        /// Gets or sets a value that specifiecs how to stretch the template when scaling
        /// the pointer with the <see cref="Size"/> property.
        /// </summary>
        public PointerStretch Stretch
        {
            get { return (PointerStretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }

        #endregion Properties 

        #region Methods (9) 

        // Public Methods (2) 

        /// <summary>
        /// The actual size of the pointer, in gauge units.
        /// </summary>
        public double ActualSize
        {
            get
            {
                // Example: with a scale height of 40 and a Size of 0.5, Relative mode gives 20.
                // Relative mode with no scale gives 0.
                if (this.MappingMode != PointerMappingMode.RelativeToScale)
                {
                    return this.Size;
                }
                else
                {
                    LinearScale scale = this.Scale;
                    if (scale == null)
                    {
                        return 0.0;
                    }
                    return scale.GetActualHeight(this) * this.Size;
                }
            }
        }

        /// <summary>
        /// Gets the pointer surface.
        /// </summary>
        public FrameworkElement Marker
        {
            get
            {
                if (this.marker == null)
                {
                    DataTemplate dataTemplate = this.PointerTemplate;
                    if (dataTemplate != null)
                    {
                        // If the template's root is not a FrameworkElement, the cast yields null,
                        // no marker exists, and UpdateVisual does nothing.
                        this.marker = dataTemplate.LoadContent() as FrameworkElement;
                    }
                    if (this.marker != null)
                    {
                        // The marker binds against the pointer's Context rather than inheriting a
                        // data context.
                        this.marker.DataContext = this.Context;
                    }
                }
                return this.marker;
            }
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            this.templateApplied = false;
            // Forgets the old marker so a fresh instance is created for the new canvas.
            this.marker = null;

            base.OnApplyTemplate();

            // The template must provide a Grid named LayoutRoot. A new Canvas is added to it every
            // time the template is applied.
            this.layoutRoot = (Grid)GetTemplateChild("LayoutRoot");
            this.pointerContainer = new Canvas();
            layoutRoot.Children.Add(pointerContainer);

            this.templateApplied = true;
            this.UpdateVisual();
        }

        // Protected Methods (1) 

        /// <summary>
        /// Responds to any changes that invalidate the current layout of the pointer.
        /// </summary>
        protected override void UpdateVisual()
        {
            LinearScale scale = this.Scale;
            FrameworkElement marker = this.Marker;
            // Each prerequisite is checked before any drawing, and the Marker getter above may
            // build the marker as a side effect.
            if (!this.templateApplied || scale == null || marker == null)
            {
                return;
            }

            base.UpdateVisual();

            // The canvas holds only the marker, so it is added once. A template change empties the
            // canvas so the new marker can go in.
            if (this.pointerContainer.Children.Count == 0)
            {
                this.pointerContainer.Children.Add(marker);
            }

            bool isHorizontal = scale.Orientation == Orientation.Horizontal;

            double offset = this.ActualOffset;
            double value = scale.GetBoundedValue(this.ActualValue);
            Point p = scale.GetPoint(this, value);

            // The center comes from the marker's laid-out size; before the marker's first layout
            // both values are 0.
            Point center = new Point(marker.ActualWidth / 2, marker.ActualHeight / 2);

            double size = this.ActualSize;
            // Maps the marker width onto ActualSize. A width of 20 and a size of 10 give 0.5; a
            // width under 1 is divided as 1, so the divisor is never zero.
            double scaleFactor = size / Math.Max(1, center.X * 2);
            // ScaleX uses the factor for every Stretch except the enum's zero value, while ScaleY
            // uses it only for Uniform. Other stretches scale only the template's X axis.
            PointerStretch stretch = this.Stretch;

            // size difference
            ScaleTransform scaleTransform = new ScaleTransform()
            {
                CenterX = center.X,
                CenterY = center.Y,
                ScaleX = stretch != default(PointerStretch) ? scaleFactor : 1.0f,
                ScaleY = stretch == PointerStretch.Uniform ? scaleFactor : 1.0f,
            };

            // orientation difference
            RotateTransform rotateTransform = new RotateTransform()
            {
                CenterX = center.X,
                CenterY = center.Y,
                Angle = isHorizontal ? 90 : 0,
            };

            // offset
            switch (this.Alignment)
            {
                // Example: center.X 10, ScaleX 0.5 and ActualOffset 4 give 9 for BottomOrRight and
                // -1 for TopOrLeft; any other alignment keeps 4.
                case LinearPointerAlignment.BottomOrRight:
                    offset += center.X * scaleTransform.ScaleX;
                    break;
                case LinearPointerAlignment.TopOrLeft:
                    offset -= center.X * scaleTransform.ScaleX;
                    break;
            }
            // Shifting by minus the center puts the marker's center on its Canvas position. The
            // offset runs across the scale: along Y when horizontal and along X when vertical.
            TranslateTransform offsetTransform = new TranslateTransform()
            {
                X = -1 * center.X + (isHorizontal ? 0 : offset),
                Y = -1 * center.Y + (isHorizontal ? offset : 0),
            };

            // union the transforms together
            TransformGroup commonTransforms = new TransformGroup();
            // Applied in this order: scale and rotation about the center, then translation.
            commonTransforms.Children.Add(scaleTransform);
            commonTransforms.Children.Add(rotateTransform);
            commonTransforms.Children.Add(offsetTransform);
            // A RenderTransform does not affect layout, so ActualWidth stays the untransformed
            // size and the next call computes the same center.
            marker.RenderTransform = commonTransforms;

            // position on surface
            marker.SetValue(Canvas.LeftProperty, p.X);
            // Canvas Left and Top are set to the scale point, and with the translation this puts
            // the marker's center there.
            marker.SetValue(Canvas.TopProperty, p.Y);
        }

        // Private Methods (4) 

        static void OnPointerTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearMarkerPointer that = (LinearMarkerPointer)o;
            that.OnPointerTemplateChanged((DataTemplate)e.OldValue, (DataTemplate)e.NewValue);
        }

        void OnPointerTemplateChanged(DataTemplate oldValue, DataTemplate newValue)
        {
            // The old marker is dropped and the canvas emptied, so UpdateVisual builds and inserts
            // one from the new template.
            this.marker = null;
            if (this.pointerContainer != null)
            {
                this.pointerContainer.Children.Clear();
            }
            UpdateVisual();
        }

        static void OnSizeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearMarkerPointer that = (LinearMarkerPointer)o;
            that.OnSizeChanged((double)e.OldValue, (double)e.NewValue);
        }

        void OnSizeChanged(double oldValue, double newValue)
        {
            // A new Size changes ActualSize and thus the scale factor, so the transforms are
            // rebuilt.
            this.UpdateVisual();
        }

        static void OnStretchChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearMarkerPointer that = (LinearMarkerPointer)o;
            that.OnStretchChanged((PointerStretch)e.OldValue, (PointerStretch)e.NewValue);
        }

        void OnStretchChanged(PointerStretch oldValue, PointerStretch newValue)
        {
            // A new Stretch changes which axes take the scale factor, so the transforms are
            // rebuilt.
            this.UpdateVisual();
        }

        #endregion Methods 
    }
}
