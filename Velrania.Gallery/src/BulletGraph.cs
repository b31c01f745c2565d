/*
 * Bullet graph tile with the base range stops (0 to 1.5) that shows the delta as both a value and
 * a percentage from the target.
 */
using System.Windows;
using System.Windows.Controls;
using Velrania.Runtime;
using Velrania.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Gallery
{
    public sealed partial class BulletGraph : TargetValueRangeStopElement
    {
        public BulletGraph()
        {
            InitializeComponent();
            DeltaFormat = DeltaFormat.ValueAndPercentageFromTarget;
        }
    }
}
