/*
 * Linear gauge control with no properties of its own. The static constructor keys its default
 * style on this type, so the theme supplies its template. OnApplyTemplate runs the base template
 * work, passes both pointer animation properties to BindChildren for LinearPointer children, then
 * calls VerifyLicense and UpdateVisual.
 */
using System.Collections;
using System.Windows;
using System.Collections.Specialized;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public class ProgressBar : LinearGaugeBase
    {
        /// <summary>
        /// Last size seen by FrameworkElement_SizeChanged; it starts at zero width and height, so a
        /// first report of 0 by 0 triggers no rebuild.
        /// </summary>
        private Size lastInternalElementSize;

        static ProgressBar()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressBar), new FrameworkPropertyMetadata(typeof(ProgressBar)));
        }

        public ProgressBar()
            : base()
        {
        }

        public override void OnApplyTemplate()
        {
            // The base template work must come first, so the template exists before children are
            // bound and the visual is updated.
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
            // A rebuild runs only when the size differs from the stored one; for example, two
            // events both reporting 200 by 40 rebuild once.
            if (newSize != lastInternalElementSize)
            {
                lastInternalElementSize = newSize;
                RebuildActualsAndColorStops();
            }
        }
    }
}
