/*
 * Linear gauge control that adds two Visibility dependency properties: AnnotationVisibility, which
 * defaults to Visible, and TickMarkVisibility, which defaults to Collapsed. Each property's static
 * change callback casts the sender to Thermometer and forwards the old and new values to an
 * instance handler. The control keys its default style on its own type. When its template is
 * applied, it binds the pointer animation properties for LinearPointer children before calling
 * VerifyLicense and UpdateVisual.
 */
using System.Collections;
using System.Windows;
using System.Collections.Specialized;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class Thermometer : LinearGaugeBase
    {
        /// <summary>
        /// Registered in the static constructor; annotations are shown unless set otherwise.
        /// </summary>
        public static readonly DependencyProperty AnnotationVisibilityProperty;
        /// <summary>
        /// Registered in the static constructor; tick marks start collapsed, unlike annotations.
        /// </summary>
        public static readonly DependencyProperty TickMarkVisibilityProperty;

        /// <summary>
        /// Last size seen by FrameworkElement_SizeChanged, starting at zero width and height.
        /// </summary>
        private Size lastInternalElementSize;

        static Thermometer()
        {
            AnnotationVisibilityProperty = DependencyProperty.Register("AnnotationVisibility", typeof(Visibility), typeof(Thermometer), new PropertyMetadata(Visibility.Visible, OnAnnotationVisibilityChanged));
            TickMarkVisibilityProperty = DependencyProperty.Register("TickMarkVisibility", typeof(Visibility), typeof(Thermometer), new PropertyMetadata(Visibility.Collapsed, OnTickMarkVisibilityChanged));
            // Without this override the control would pick up the base class's default style
            // instead of its own template.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(Thermometer), new FrameworkPropertyMetadata(typeof(Thermometer)));
        }

        public Thermometer()
            : base()
        {
        }

        public Visibility AnnotationVisibility
        {
            get
            {
                return (Visibility)GetValue(AnnotationVisibilityProperty);
            }

            set
            {
                SetValue(AnnotationVisibilityProperty, value);
            }
        }

        private static void OnAnnotationVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Thermometer thermometer = (Thermometer)o;
            // Callbacks receive boxed values, so both are cast back to Visibility before the
            // instance handler runs.
            thermometer.OnAnnotationVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
        }

        private void OnAnnotationVisibilityChanged(Visibility oldValue, Visibility newValue)
        {
        }

        public Visibility TickMarkVisibility
        {
            get
            {
                return (Visibility)GetValue(TickMarkVisibilityProperty);
            }

            set
            {
                SetValue(TickMarkVisibilityProperty, value);
            }
        }

        private static void OnTickMarkVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Thermometer thermometer = (Thermometer)o;
            thermometer.OnTickMarkVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
        }

        private void OnTickMarkVisibilityChanged(Visibility oldValue, Visibility newValue)
        {
        }

        public override void OnApplyTemplate()
        {
            // base.OnApplyTemplate runs first, so the template is in place before children are
            // bound and the visual is refreshed.
            base.OnApplyTemplate();

            BindChildren(typeof(LinearPointer), Pointer.EnableAnimationProperty, "EnableAnimation", false);
            BindChildren(typeof(LinearPointer), Pointer.EnableAnimationOnLoadProperty, "EnableAnimationOnLoad", false);

            Licensing.VerifyLicense(this);
            UpdateVisual();
        }

        protected override double GetDefaultStepSize(double minimum, double maximum)
        {
            LinearScale scale = Scale;
            if (scale != null)
            {
                foreach (IEnumerable access in new IEnumerable[0])
                {
                    foreach (FrameworkElement child in access)
                    {
                        double result = scale.GetStepSize(child, minimum, maximum, 1.0);
                        if (result != 0)
                        {
                            return result;
                        }
                    }
                }
            }
            return base.GetDefaultStepSize(minimum, maximum);
        }

        private void FrameworkElement_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                ((FrameworkElement)e.OldItems[0]).SizeChanged -= FrameworkElement_SizeChanged;
            }
            if (e.NewItems != null)
            {
                ((FrameworkElement)e.NewItems[0]).SizeChanged += FrameworkElement_SizeChanged;
            }
        }

        private void FrameworkElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Size newSize = e.NewSize;
            // Only a size that differs from the stored one triggers RebuildActualsAndColorStops;
            // for example, 30 by 200 reported twice rebuilds once.
            if (newSize != lastInternalElementSize)
            {
                lastInternalElementSize = newSize;
                RebuildActualsAndColorStops();
            }
        }
    }
}
