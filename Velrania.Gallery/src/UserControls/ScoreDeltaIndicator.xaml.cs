/*
 * Shows one of three marks, Up, Neutral or Down, by comparing a bound Value with a bound Target,
 * read from the data context's Value and Comparison and adjusted by the bound ValueOrientation. A
 * change to any of the three properties reruns the same static callback. That callback sets the
 * opacity of the three named paths so that exactly one is visible. The whole control is hidden
 * when both numbers are zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ComponentArt.Win.DataVisualization.Common;
using System.Diagnostics;
using System.Windows.Data;

namespace Velrania.Gallery.UserControls
{
    public sealed partial class ScoreDeltaIndicator
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(ScoreDeltaIndicator), new PropertyMetadata(null, OnDataChange));

        public static readonly DependencyProperty ValueOrientationProperty =
            DependencyProperty.Register("ValueOrientation", typeof(ValueOrientation), typeof(ScoreDeltaIndicator), new PropertyMetadata(ValueOrientation.Standard, OnDataChange));            

        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof(object), typeof(ScoreDeltaIndicator), new PropertyMetadata(null, OnDataChange));

        public ScoreDeltaIndicator()
        {
            InitializeComponent();
            SetBinding(TargetProperty, new Binding { Path = new PropertyPath("Comparison") });
            SetBinding(ValueProperty, new Binding { Path = new PropertyPath("Value") });
            SetBinding(ValueOrientationProperty, new Binding { Path = new PropertyPath("ValueOrientation") });
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public ValueOrientation ValueOrientation
        {
            get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
            set { SetValue(ValueOrientationProperty, value); }
        }

        public object Target
        {
            get { return GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        private static void OnDataChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ScoreDeltaIndicator sbb = d as ScoreDeltaIndicator;
            Debug.Assert(sbb.Value != null);
            Debug.Assert(sbb.Target != null);

            // Decimal keeps the 0.8M and 1.2M band products exact.
            decimal val = Convert.ToDecimal(sbb.Value);
            decimal tar = Convert.ToDecimal(sbb.Target);

            // The neutral band depends on orientation. None accepts up to 20% below target: with
            // Target 100, values from 80 to 100 are Neutral, 79 is Down and 101 is Up. Down
            // accepts up to 20% above target: with Target 100, values from 100 to 120 are Neutral
            // and 121 is Up. Other orientations have no band, so a value equal to its target shows
            // Down.
            if (((sbb.ValueOrientation == ValueOrientation.Standard) && (0.8M * tar <= val) && (val <= tar)) ||
                ((sbb.ValueOrientation == ValueOrientation.Reversed) && (tar <= val) && (val <= 1.2M * tar)))
            {
                sbb.Up.Opacity = 0.0;
                sbb.Neutral.Opacity = 1.0;
                sbb.Down.Opacity = 0.0;
            }
            else if (val > tar)
            {
                sbb.Up.Opacity = 1.0;
                sbb.Neutral.Opacity = 0.0;
                sbb.Down.Opacity = 0.0;
            }
            else
            {
                sbb.Up.Opacity = 0.0;
                sbb.Neutral.Opacity = 0.0;
                sbb.Down.Opacity = 1.0;
            }

            // Runs after the marks are set, so a zero/zero pair keeps its mark but the whole
            // control becomes transparent.
            if ((val == 0) && (tar == 0))
            {
                sbb.Opacity = 0.0;
            }
            else
            {
                sbb.Opacity = 1.0;
            }
        }       
    }
}
