/*
 * Cylinder gauge tile that shows the delta as a percentage of the target and uses a narrower
 * default range.
 */
using System.Windows;
using System.Windows.Controls;
using Velrania.Runtime;
using Velrania.Data;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Gauges;

namespace Velrania.Gallery
{
    public sealed partial class CylinderGauge : TargetValueRangeStopElement
    {
        public CylinderGauge()
        {
            InitializeComponent();
            DeltaFormat = DeltaFormat.PercentageOfTarget;
        }


        /// <summary>
        /// Replaces the base defaults with a range from 0 to 1 and a neutral band from 0.5 to 0.75,
        /// as a new object on each call.
        /// </summary>
        protected override RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops { Minimum = 0, Maximum = 1, NeutralStart = 0.5, NeutralEnd = 0.75, ValueOrientation = ValueOrientation.Standard };
            }
        }        
    }
}
