/*
 * Delta number tile that shows the difference between value and target as a plain value by
 * default. It maps DeltaFormat onto the ComponentArt DeltaIndicator control. Unlike the delta
 * indicator tile, it uses fixed percent patterns whatever the NumberFormat, and any DeltaFormat
 * not named in the switch shows the value.
 */
using System.Windows;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Runtime;
using Velrania.Data;
using DeltaIndicatorControl = global::ComponentArt.Win.DataVisualization.Common.DeltaIndicator;

namespace Velrania.Gallery
{
    public sealed partial class DeltaNumber : TargetValueRangeStopElement
    {
        public DeltaNumber()
        {
            InitializeComponent();
            DeltaFormat = DeltaFormat.Value;
        }

        /// <summary>
        /// The range runs from 0 to 2 with a neutral band that has shrunk to the single point 1.
        /// </summary>
        protected override RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops { Minimum = 0, Maximum = 2, NeutralStart = 1, NeutralEnd = 1, ValueOrientation = ValueOrientation.Standard };
            }
        }

        /// <summary>
        /// Exactly one of the value and percent labels is visible, except for None, which hides
        /// both.
        /// </summary>
        protected override void UpdateDeltaIndicatorControl(DeltaIndicatorControl deltaIndicator)
        {
            switch (DeltaFormat)
            {
                case DeltaFormat.None:
                    {
                        deltaIndicator.ValueVisibility = Visibility.Collapsed;
                        deltaIndicator.PercentVisibility = Visibility.Collapsed;
                        break;
                    }
                case DeltaFormat.PercentageFromTarget:
                    {
                        deltaIndicator.ValueVisibility = Visibility.Collapsed;
                        deltaIndicator.PercentVisibility = Visibility.Visible;

                        deltaIndicator.PercentageFormat = PercentageFormat.Target;
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabel;

                        break;
                    }
                case DeltaFormat.PercentageOfTarget:
                    {
                        deltaIndicator.ValueVisibility = Visibility.Collapsed;
                        deltaIndicator.PercentVisibility = Visibility.Visible;

                        deltaIndicator.PercentageFormat = PercentageFormat.Value;
                        // The percentage of target uses the PosNeg variant of the percent pattern,
                        // while the percentage from target uses the plain one.
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabelPosNeg;

                        break;
                    }
                case DeltaFormat.Value:
                // ValueAndPercentageFromTarget falls here too, so it shows only the value.
                default:
                    {
                        deltaIndicator.ValueVisibility = Visibility.Visible;
                        deltaIndicator.PercentVisibility = Visibility.Collapsed;
                        break;
                    }
            }
        }
    }
}
