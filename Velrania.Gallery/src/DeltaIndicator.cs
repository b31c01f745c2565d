/*
 * Delta indicator tile that shows only the arrow and a percentage, never the raw difference
 * together with it. By default it formats numbers as integers and shows the percentage from the
 * target. UpdateDeltaIndicatorControl turns the chosen DeltaFormat into settings on the
 * ComponentArt DeltaIndicator control: which labels are visible, whether the percentage is
 * measured against the target or the value, and which percent format string is used.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Data;
using Velrania.Runtime;
using System.Windows;
using DataVisualizationDeltaIndicator = ComponentArt.Win.DataVisualization.Common.DeltaIndicator;

namespace Velrania.Gallery
{
    public sealed partial class DeltaIndicator : TargetValueRangeStopElement
    {
        /// <summary>
        /// Custom format with positive, negative and zero sections, none of which carries a sign,
        /// so 0.1234 shows as "12%" and -0.05 as "5%".
        /// </summary>
        private const string PercentFormatNoValueLabelNoDecimals = "{0:0%;0%;0%}";
        /// <summary>
        /// Same sections but with up to two decimals: 0.1234 shows as "12.34%", -0.5 as "50%", and
        /// zero falls to the third section, "0%".
        /// </summary>
        private const string PercentFormatNoValueLabelWithDecimals = "{0:#.##%;#.##%;0%}";

        public DeltaIndicator()
        {
            InitializeComponent();
            DeltaFormat = DeltaFormat.PercentageFromTarget;

            NumberFormat = NumberFormat.Integer;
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
        /// ValueAndPercentageFromTarget is handled like PercentageFromTarget, so this tile never
        /// shows the value label next to the percentage.
        /// </summary>
        protected override void UpdateDeltaIndicatorControl(DataVisualizationDeltaIndicator deltaIndicator)
        {
            switch (DeltaFormat)
            {
                case DeltaFormat.None:
                    {
                        deltaIndicator.ValueVisibility = Visibility.Collapsed;
                        deltaIndicator.PercentVisibility = Visibility.Collapsed;
                        break;
                    }
                case DeltaFormat.Value:
                    {
                        deltaIndicator.ValueVisibility = Visibility.Visible;
                        deltaIndicator.PercentVisibility = Visibility.Collapsed;
                        break;
                    }
                case DeltaFormat.PercentageFromTarget:
                case DeltaFormat.ValueAndPercentageFromTarget:
                {
                    deltaIndicator.ValueVisibility = Visibility.Collapsed;
                    deltaIndicator.PercentVisibility = Visibility.Visible;
            
                    deltaIndicator.PercentageFormat = PercentageFormat.Target;
            
                    // Only the two percent number formats choose their own pattern; every other
                    // NumberFormat uses the general PercentFormatNoValueLabel.
                    if (NumberFormat == NumberFormat.IntegerPercent)
                    {
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabelNoDecimals;
                    }
                    else if (NumberFormat == NumberFormat.PercentWithTwoDecimals)
                    {
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabelWithDecimals;
                    }
                    else
                    {
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabel;
                    }
                    
                    break;
                }
                case DeltaFormat.PercentageOfTarget:
                {
                    deltaIndicator.ValueVisibility = Visibility.Collapsed;
                    deltaIndicator.PercentVisibility = Visibility.Visible;
            
                    // Differs from the case above only in measuring the percentage against the
                    // value instead of the target.
                    deltaIndicator.PercentageFormat = PercentageFormat.Value;
            
                    if (NumberFormat == NumberFormat.IntegerPercent)
                    {
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabelNoDecimals;
                    }
                    else if (NumberFormat == NumberFormat.PercentWithTwoDecimals)
                    {
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabelWithDecimals;
                    }
                    else
                    {
                        deltaIndicator.FormatPercent = PercentFormatNoValueLabel;
                    }

                    break;
                }
            }
        }
    }
}
