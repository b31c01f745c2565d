/*
 * Thermometer gauge that compares a value with its target and shows the difference as a percentage
 * of the target. Its default ranges match the bar gauge's.
 */
namespace Velrania.Gallery
{
    using System.Windows;
    using System.Windows.Controls;
    using ComponentArt.Win.DataVisualization.Charting;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Gauges;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Runtime;

    /// <summary>
    /// Interaction logic for Thermometer.xaml
    /// </summary>
    public sealed partial class Thermometer : TargetValueRangeStopElement
    {
        public Thermometer()
        {
            this.InitializeComponent();
            this.DeltaFormat = DeltaFormat.PercentageOfTarget;
        }

        protected override RangeStops DefaultRangeStops
        {
            get
            {
                // Runs from 0 to 1 with a neutral band from 0.5 to 0.75 and horizontal
                // orientation. A new instance is built on every read.
                return new RangeStops
                {
                    Minimum = 0,
                    Maximum = 1,
                    NeutralStart = 0.5,
                    NeutralEnd = 0.75,
                    ValueOrientation = ValueOrientation.Standard,
                };
            }
        }
    }
}
