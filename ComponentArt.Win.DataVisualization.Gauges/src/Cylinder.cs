/*
 * A linear gauge with no pointer properties of its own: when its template is applied, it binds
 * EnableAnimation and EnableAnimationOnLoad into its LinearPointer children, verifies the licence
 * and redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Specialized;

namespace ComponentArt.Win.DataVisualization.Gauges
{
	public class Cylinder : LinearGaugeBase
	{
		private Size lastInternalElementSize;

		static Cylinder()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(Cylinder), new FrameworkPropertyMetadata(typeof(Cylinder)));
		}

		public Cylinder()
		{
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			BindChildren(typeof(LinearPointer), Pointer.EnableAnimationProperty, "EnableAnimation", false);
            BindChildren(typeof(LinearPointer), Pointer.EnableAnimationOnLoadProperty, "EnableAnimationOnLoad", false);
			Licensing.VerifyLicense(this);
			UpdateVisual();
		}

		protected override double GetDefaultStepSize(double minimum, double maximum)
		{
			LinearScale scale = Scale;
			if (scale != null)
			{
				// The list of child collections is empty, so no pointer is consulted and the
				// result always comes from the base implementation.
				foreach (IEnumerable childSet in new IEnumerable[] { })
				{
					foreach (FrameworkElement child in childSet)
					{
						double stepSize = scale.GetStepSize(child, minimum, maximum, 1);
						if (stepSize != 0)
						{
							return stepSize;
						}
					}
				}
			}

			return base.GetDefaultStepSize(minimum, maximum);
		}

		/// <summary>
		/// Moves the size subscription from the first removed element to the first added one.
		/// </summary>
		private void FrameworkElement_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				((FrameworkElement)e.OldItems[0]).SizeChanged -= FrameworkElement_SizeChanged;
			}
			if (e.NewItems != null)
			{
				((FrameworkElement)e.NewItems[0]).SizeChanged += FrameworkElement_SizeChanged;
			}
		}

		private void FrameworkElement_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Size cs = e.NewSize;
			// Size reports equal to the last recorded one are skipped; otherwise the size is
			// stored and the actual values and colour stops are rebuilt.
			if (cs != lastInternalElementSize)
			{
				// Only update if the size atually changed
				lastInternalElementSize = cs;
				RebuildActualsAndColorStops();
			}
		}
	}
}
