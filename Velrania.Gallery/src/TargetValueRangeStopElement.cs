/*
 * Base for gauge tiles that judge a value against a target with four range stops: minimum,
 * maximum, and a neutral band from NeutralStart to NeutralEnd. The stops live in a dependency
 * property whose ValueOrientation is always forced to match the element's own, and each new set is
 * pushed into the TargetValueRangeStopElementViewModel found in DataContext. CreateViewModel
 * copies the current settings into a fresh view model. The stops are saved as four XML attributes,
 * and reading them back changes only the stops whose attribute holds a finite number.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Xml;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Data;
using Velrania.Runtime;

namespace Velrania.Gallery
{
    public abstract class TargetValueRangeStopElement : TargetValueElement
    {
        private const string MinimumRangeStopAttribute = "MinimumRangeStop";
        private const string MaximumRangeStopAttribute = "MaximumRangeStop";
        private const string NeutralStartRangeStopAttribute = "NeutralStartRangeStop";
        private const string NeutralEndRangeStopAttribute = "NeutralEndRangeStop";

        public static readonly DependencyProperty RangeStopsProperty =
            DependencyProperty.Register("RangeStops",
                                        typeof (RangeStops),
                                        typeof (TargetValueRangeStopElement),
                                        new PropertyMetadata(null, OnRangeStopsChanged));


        /// <summary>
        /// Starts every element with the stops from the virtual DefaultRangeStops, so a subclass
        /// that overrides it gets its own defaults from this one constructor.
        /// </summary>
        public TargetValueRangeStopElement()
        {
            RangeStops = DefaultRangeStops;
        }


        /// <summary>
        /// Builds a new object on every call, so callers may change the result without touching
        /// another element's stops; the base range runs from 0 to 1.5 with a neutral band from 0.75
        /// to 1.0.
        /// </summary>
        protected virtual RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops{Minimum = 0, Maximum = 1.5, NeutralStart = 0.75, NeutralEnd = 1.0, ValueOrientation = ValueOrientation.Standard};
            }
        }


        [UIProperty("Range Stops")]
        public RangeStops RangeStops
        {
            get { return (RangeStops) GetValue(RangeStopsProperty);}
            set { SetValue(RangeStopsProperty, value); }
        }

        private static void OnRangeStopsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var target = (TargetValueRangeStopElement) o;
            target.OnRangeStopsChanged((RangeStops) e.OldValue, (RangeStops) e.NewValue);
        }

        /// <summary>
        /// Expects a non-null RangeStops, because the new value's orientation is overwritten with
        /// the element's own before it reaches the view model.
        /// </summary>
        private void OnRangeStopsChanged(RangeStops oldValue, RangeStops newValue)
        {
            if (IsDisposed)
            {
                return;
            }

            newValue.ValueOrientation = ValueOrientation;

            var viewModel = ViewModel;

            // Before a view model exists there is nothing to update; CreateViewModel later picks
            // up whatever RangeStops holds by then.
            if (viewModel != null)
            {
                viewModel.RangeStops = newValue;
            }
        }


        private TargetValueRangeStopElementViewModel ViewModel
        {
            get { return DataContext as TargetValueRangeStopElementViewModel; }
        }


        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            var viewModel = new TargetValueRangeStopElementViewModel
                {
                    Title = Title,
                    SubTitle = SubTitle,
                    Value = Value,
                    Target = Target,
                    NumberFormat = NumberFormat,
                    ValueOrientation = ValueOrientation,
                    RangeStops = RangeStops
                };
            return viewModel;
        }


        /// <summary>
        /// The stops object is changed in place, so the view model that shares it sees the new
        /// orientation without a new RangeStops being assigned.
        /// </summary>
        protected override void OnValueOrientationChanged(ValueOrientation oldValue, ValueOrientation newValue)
        {
            if (IsDisposed)
            {
                return;
            }

            base.OnValueOrientationChanged(oldValue, newValue);
            RangeStops.ValueOrientation = newValue;
        }


        /// <summary>
        /// Value and Target end where they started, but each goes through two real changes, which
        /// makes updates that depend on those changes run again under the new language. Setting
        /// them straight to their current values would not count as a change.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            if (!IsDisposed)
            {
                double originalV = Value;
                double originalT = Target;

                Value = originalV + 1;
                Target = originalT + 1;

                Value = originalV;
                Target = originalT;
            }
        }


        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
            {
                return;
            }

            base.SerializeProperties(rootNode);

            RangeStops stops = RangeStops;

            if (stops != null)
            {
                // Written with the invariant culture's number format, which TryParseRangeStop
                // below reads back on any machine.
                rootNode.SetAttribute(MinimumRangeStopAttribute, stops.Minimum.ToString(CultureInfo.InvariantCulture));
                rootNode.SetAttribute(MaximumRangeStopAttribute, stops.Maximum.ToString(CultureInfo.InvariantCulture));
                rootNode.SetAttribute(NeutralStartRangeStopAttribute, stops.NeutralStart.ToString(CultureInfo.InvariantCulture));
                rootNode.SetAttribute(NeutralEndRangeStopAttribute, stops.NeutralEnd.ToString(CultureInfo.InvariantCulture));
            }
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
            {
                return;
            }

            base.DeserializeProperties(rootNode);

            // A null RangeStops is replaced with the defaults first, so the attributes below
            // always have an object to write into.
            if (RangeStops == null)
            {
                RangeStops = DefaultRangeStops;
            }

            // The attributes below edit this object in place, so the RangeStops change callback
            // does not run for them.
            RangeStops stops = RangeStops;

            double tempDouble;

            // A missing or unparsable attribute, NaN or infinity leaves that stop unchanged; for
            // example, a file with only MinimumRangeStop changes only the minimum.
            if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(MinimumRangeStopAttribute), out tempDouble) &&
                !double.IsNaN(tempDouble) && !double.IsInfinity(tempDouble))
            {
                stops.Minimum = tempDouble;
            }

            if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(MaximumRangeStopAttribute), out tempDouble) &&
                !double.IsNaN(tempDouble) && !double.IsInfinity(tempDouble))
            {
                stops.Maximum = tempDouble;
            }

            if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(NeutralStartRangeStopAttribute), out tempDouble) &&
                !double.IsNaN(tempDouble) && !double.IsInfinity(tempDouble))
            {
                stops.NeutralStart = tempDouble;
            }

            if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(NeutralEndRangeStopAttribute), out tempDouble) &&
                !double.IsNaN(tempDouble) && !double.IsInfinity(tempDouble))
            {
                stops.NeutralEnd = tempDouble;
            }
        }
    }
}
