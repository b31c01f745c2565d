/*
 * Horizontal bar gauge that compares a value with its target and shows the difference as a
 * percentage of the target. Its default ranges run from 0 to 1, with a neutral band from 0.5 to
 * 0.75.
 */
namespace Velrania.Gallery
{
    using System.Windows;
    using System.Windows.Controls;
    using ComponentArt.Win.DataVisualization.Gauges;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Runtime;

    /// <summary>
    /// Interaction logic for ProgressBar.xaml
    /// </summary>
    public sealed partial class ProgressBar : TargetValueRangeStopElement
    {
        public ProgressBar()
        {
            this.InitializeComponent();
            this.DeltaFormat = DeltaFormat.PercentageOfTarget;
        }

        /// <summary>
        /// Each read builds a new RangeStops, so changing one instance never alters the default.
        /// </summary>
        protected override RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops
                {
                    Minimum = 0,
                    Maximum = 1,
                    NeutralStart = 0.5,
                    NeutralEnd = 0.75,
                    ValueOrientation = ComponentArt.Win.DataVisualization.Common.ValueOrientation.Standard,
                };
            }
        }
    }
}
