/*
 * Dial gauge that compares a value with its target, showing the difference as a value and a
 * percentage, and keeps the inherited default ranges.
 */
namespace Velrania.Gallery
{
    using ComponentArt.Win.DataVisualization.Gauges;
    using Velrania.Runtime;

    /// <summary>
    /// Interaction logic for RadialGauge.xaml
    /// </summary>
    public sealed partial class RadialGauge : TargetValueRangeStopElement
    {
        public RadialGauge()
        {
            this.InitializeComponent();
            this.DeltaFormat = DeltaFormat.ValueAndPercentageFromTarget;
        }
    }
}
