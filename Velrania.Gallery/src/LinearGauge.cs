/*
 * Linear gauge tile with the base range stops (0 to 1.5) that shows the delta as both a value and
 * a percentage from the target.
 */
using System.Windows;
using System.Windows.Markup;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Data;

namespace Velrania.Gallery
{
    public sealed partial class LinearGauge : TargetValueRangeStopElement
    {
        public LinearGauge()
        {
            InitializeComponent();
            DeltaFormat = DeltaFormat.ValueAndPercentageFromTarget;
        }
    }
}
