/*
 * View models of the number and target-value elements: the element pushes its title, value,
 * target, number format, orientation, range stops and ring type into them, and the element's
 * template binds to them. Each property notifies only on a real change.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Gauges;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Runtime;

namespace Velrania.Gallery
{
    /// <summary>
    /// Each setter compares the new value with the stored one and raises OnPropertyChanged with the
    /// property's name only when they differ, so pushing the same value again does not update the
    /// bindings. For the double properties, NaN never compares equal to itself, so setting NaN
    /// raises the event every time.
    /// </summary>
    public class NumberViewModel : GalleryElementViewModel
    {
        private double value;
        private NumberFormat numberFormat;

        public double Value
        {
            get { return value; }
            set { if (this.value != value) { this.value = value; OnPropertyChanged("Value"); } }
        }

        public NumberFormat NumberFormat
        {
            get { return numberFormat; }
            set { if (numberFormat != value) { numberFormat = value; OnPropertyChanged("NumberFormat"); } }
        }
    }

    public partial class TargetValueElementViewModel : NumberViewModel
    {
        private double target;
        private ValueOrientation valueOrientation;

        public double Target
        {
            get { return target; }
            set { if (target != value) { target = value; OnPropertyChanged("Target"); } }
        }

        public ValueOrientation ValueOrientation
        {
            get { return valueOrientation; }
            set { if (valueOrientation != value) { valueOrientation = value; OnPropertyChanged("ValueOrientation"); } }
        }
    }

    public partial class TargetValueElementViewModel
    {
        /// <summary>
        /// DeltaFormat is declared in the second partial part of TargetValueElementViewModel and
        /// follows the same change-only notification pattern.
        /// </summary>
        private DeltaFormat deltaFormat;

        public DeltaFormat DeltaFormat
        {
            get { return deltaFormat; }
            set { if (deltaFormat != value) { deltaFormat = value; OnPropertyChanged("DeltaFormat"); } }
        }
    }

    public class TargetValueRangeStopElementViewModel : TargetValueElementViewModel
    {
        private RangeStops rangeStops;

        public RangeStops RangeStops
        {
            get { return rangeStops; }
            // object.Equals is used here because RangeStops is compared as an object: it handles
            // null on either side, and it uses the type's own Equals when the type overrides it.
            set { if (!object.Equals(rangeStops, value)) { rangeStops = value; OnPropertyChanged("RangeStops"); } }
        }
    }

    public class HalfDonutGaugeViewModel : TargetValueRangeStopElementViewModel
    {
        private HalfDonutRingType ringType;

        public HalfDonutRingType RingType
        {
            get { return ringType; }
            // RingType is the only property the half donut gauge adds; its title, value, target,
            // formats, orientation and stops come from the base view models.
            set { if (ringType != value) { ringType = value; OnPropertyChanged("RingType"); } }
        }
    }
}
