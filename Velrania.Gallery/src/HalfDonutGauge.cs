/*
 * Half donut gauge tile with a ring type on top of the shared range-stop behaviour. It builds its
 * own HalfDonutGaugeViewModel so that the ring type has somewhere to go, passes ring changes
 * straight to that view model, and saves the ring type as one more XML attribute after the base
 * range-stop attributes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Velrania.Runtime;
using Velrania.Data;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Gauges;

namespace Velrania.Gallery
{
    public sealed partial class HalfDonutGauge : TargetValueRangeStopElement
    {
        /// <summary>
        /// Backing value for RingType, kept on the element so it can be read and saved without the
        /// view model.
        /// </summary>
        private HalfDonutRingType ringType;

        public HalfDonutGauge()
        {
            InitializeComponent();
            DeltaFormat = DeltaFormat.PercentageOfTarget;
        }

        /// <summary>
        /// Copies the same settings as the base view model and adds the ring type, so the base
        /// class's ViewModel property, which casts DataContext to the base view model type, still
        /// finds it.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            var viewModel = new HalfDonutGaugeViewModel
            {
                Title = Title,
                SubTitle = SubTitle,
                Value = this.Value,
                Target = this.Target,
                NumberFormat = this.NumberFormat,
                ValueOrientation = this.ValueOrientation,
                RangeStops = this.RangeStops,
                RingType = HalfDonutRingType.HalfRing
            };
            return viewModel;
        }

        protected override RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops { Minimum = 0, Maximum = 1, NeutralStart = 0.5, NeutralEnd = 0.75, ValueOrientation = ValueOrientation.Standard };
            }
        }

        [UIProperty("Ring Type")]
        public HalfDonutRingType RingType
        {
            get { return this.ringType; }
            // Stores and forwards the value only when it differs, and the forward goes to the
            // HalfDonutGaugeViewModel in DataContext.
            set 
            {
                if (!Equals(this.ringType, value))
                {
                    this.ringType = value;
                    this.ViewModel.RingType = value;
                }
            }
        }

        private HalfDonutGaugeViewModel ViewModel
        {
            get
            {
                return this.DataContext as HalfDonutGaugeViewModel;
            }
        }

        protected override void SerializeProperties(XmlElement rootNode)
        {
            base.SerializeProperties(rootNode);

            // Saves the enum member name, which Enum.TryParse below turns back into the same
            // value.
            rootNode.SetAttribute("RingType", this.RingType.ToString());
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            base.DeserializeProperties(rootNode);

            HalfDonutRingType ringType;

            // A missing or unknown name resets the ring to Single instead of keeping the current
            // one.
            if (Enum.TryParse(rootNode.GetAttribute("RingType"), out ringType))
            {
                this.RingType = ringType;
            }
            else
            {
                this.RingType = HalfDonutRingType.HalfRing;
            }
        }
    }
}
