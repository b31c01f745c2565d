/*
 * Draws a bar showing how far a bound Value has come toward a bound Target, by splitting a
 * two-column grid in proportion. Value binds to the data context's Value and Target binds to its
 * Comparison. A change to either one queues Update on the dispatcher queue. Update hides the
 * control while Value is null and otherwise sizes the filled column to Value/Target, capped at the
 * full width.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ComponentArt.Win.DataVisualization;
using System.Diagnostics;
using ComponentArt.Win.DataVisualization.Utils;

namespace Velrania.Gallery.UserControls
{
    public sealed partial class ProgressBar
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(object), typeof(ProgressBar), new PropertyMetadata(null, OnDataChange));

        public static readonly DependencyProperty TargetProperty =
            DependencyProperty.Register("Target", typeof(object), typeof(ProgressBar), new PropertyMetadata(null, OnDataChange));

        public ProgressBar()
        {
            InitializeComponent();
            SetBinding(TargetProperty, new Binding { Path = new PropertyPath("Comparison") });
            SetBinding(ValueProperty, new Binding { Path = new PropertyPath("Value") });
        }

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public object Target
        {
            get { return GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        private static void OnDataChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressBar pb = d as ProgressBar;
            // Update runs later from the queue, not inside this callback.
            DispatcherQueue.Current.QueueMethod(pb.Update);
        }

        public void Update()
        {
            if (Value == null)
            {
                Opacity = 0.0;
            }
            else
            {
                Opacity = 1.0;
            }

            Debug.Assert(Value != null);
            Debug.Assert(Target != null);
            double val = Convert.ToDouble(Value);
            double tar = Convert.ToDouble(Target);

            // At or over target the first column takes all the space: Value 120 and Target 100
            // give star 1 and a zero-pixel second column.
            if (val >= tar)
            {
                Grid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                Grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Pixel);
            }
            else
            {
                // Below target the star widths are the ratio and its complement: Value 30 and
                // Target 120 give 0.25* and 0.75*, so the first column fills a quarter.
                Grid.ColumnDefinitions[0].Width = new GridLength(val / tar, GridUnitType.Star);
                Grid.ColumnDefinitions[1].Width = new GridLength(1 - val / tar, GridUnitType.Star);
            }
        }
    }
}
