/*
 * Shows a value pointer and a target pointer on a linear scale and switches its template by
 * orientation. OnApplyTemplate binds each pointer's Scale, animation flags, ColorStops and value
 * to this gauge, using Value for the value pointer and Target for the target pointer, unless the
 * pointer already sets them. It also watches both pointers' sizes. A size change from a watched
 * pointer calls RebuildActualsAndColorStops, while a pointer swap or template application calls
 * UpdateVisual. Orientation changes and theme updates go through SetStyle, which merges the
 * orientation's resource dictionary and reapplies the template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections;
using System.Collections.Specialized;
using System;

namespace ComponentArt.Win.DataVisualization.Gauges
{
	public class BulletGraph : LinearGaugeBase
	{
		private bool templateApplied;
		/// <summary>
		/// Last size reported by any watched pointer; one field is shared by both pointers and is
		/// used to ignore size events that repeat it.
		/// </summary>
		private Size lastInternalElementSize;
		private ColorStopCollection defaultColorStops;

		#region Private DependencyProperties

		#region Orientation

		public static readonly DependencyProperty OrientationProperty;

		public Orientation Orientation
		{
			get { return (Orientation)GetValue(OrientationProperty); }
			set { SetValue(OrientationProperty, value); }
		}

		/// <summary>
		/// Orientation's change callback; it forwards to SetStyle to load the matching resources.
		/// </summary>
		private static void OnTypeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			BulletGraph self = (BulletGraph)o;
			self.OnOrientationChanged((Orientation)e.OldValue, (Orientation)e.NewValue);
		}

		private void OnOrientationChanged(Orientation oldValue, Orientation newValue)
		{
			SetStyle(newValue);
		}

		#endregion

		#region ValuePointer

		public static readonly DependencyProperty ValuePointerProperty;

		public ILinearPointer ValuePointer
		{
			get { return (ILinearPointer)GetValue(ValuePointerProperty); }
			set { SetValue(ValuePointerProperty, value); }
		}

		private static void OnValuePointerChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			BulletGraph self = (BulletGraph)o;
			self.OnValuePointerChanged((ILinearPointer)e.OldValue, (ILinearPointer)e.NewValue);
		}

		private void OnValuePointerChanged(ILinearPointer oldValue, ILinearPointer newValue)
		{
			// The old pointer is detached from size tracking so it no longer triggers rebuilds
			// after removal.
			if (oldValue != null && oldValue is FrameworkElement)
			{
				((FrameworkElement)oldValue).SizeChanged -= FrameworkElement_SizeChanged;
			}

			// A template is replaced by an instance it creates. Setting the property re-enters
			// this callback with that instance, which is then hooked up, so returning here avoids
			// a second redraw and a subscription to the template.
			if (newValue is ILinearPointerTemplate)
			{
				ValuePointer = (ILinearPointer)((ILinearPointerTemplate)newValue).CreateInstance();
				return;
			}

			if (newValue != null && newValue is FrameworkElement)
			{
				((FrameworkElement)newValue).SizeChanged += FrameworkElement_SizeChanged;
			}

			UpdateVisual();
		}

		#endregion

		#region TargetPointer

		public static readonly DependencyProperty TargetPointerProperty;

		public ILinearPointer TargetPointer
		{
			get { return (ILinearPointer)GetValue(TargetPointerProperty); }
			set { SetValue(TargetPointerProperty, value); }
		}

		private static void OnTargetPointerChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			BulletGraph self = (BulletGraph)o;
			self.OnTargetPointerChanged((ILinearPointer)e.OldValue, (ILinearPointer)e.NewValue);
		}

		private void OnTargetPointerChanged(ILinearPointer oldValue, ILinearPointer newValue)
		{
			// Same handling as OnValuePointerChanged, applied to the target pointer.
			if (oldValue != null && oldValue is FrameworkElement)
			{
				((FrameworkElement)oldValue).SizeChanged -= FrameworkElement_SizeChanged;
			}

			if (newValue is ILinearPointerTemplate)
			{
				TargetPointer = (ILinearPointer)((ILinearPointerTemplate)newValue).CreateInstance();
				return;
			}

			if (newValue != null && newValue is FrameworkElement)
			{
				((FrameworkElement)newValue).SizeChanged += FrameworkElement_SizeChanged;
			}

			UpdateVisual();
		}

		#endregion

		#region AnnotationVisibility

		public static readonly DependencyProperty AnnotationVisibilityProperty;

		public Visibility AnnotationVisibility
		{
			get { return (Visibility)GetValue(AnnotationVisibilityProperty); }
			set { SetValue(AnnotationVisibilityProperty, value); }
		}

		private static void OnAnnotationVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			BulletGraph self = (BulletGraph)o;
			self.OnAnnotationVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
		}

		private void OnAnnotationVisibilityChanged(Visibility oldValue, Visibility newValue)
		{
		}

		#endregion

		#region TickMarkVisibility

		public static readonly DependencyProperty TickMarkVisibilityProperty;

		public Visibility TickMarkVisibility
		{
			get { return (Visibility)GetValue(TickMarkVisibilityProperty); }
			set { SetValue(TickMarkVisibilityProperty, value); }
		}

		private static void OnTickMarkVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			BulletGraph self = (BulletGraph)o;
			self.OnTickMarkVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
		}

		private void OnTickMarkVisibilityChanged(Visibility oldValue, Visibility newValue)
		{
		}

		#endregion

		#endregion

		static BulletGraph()
		{
			OrientationProperty = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(BulletGraph), new PropertyMetadata(Orientation.Horizontal, OnTypeChanged));
			ValuePointerProperty = DependencyProperty.Register("ValuePointer", typeof(ILinearPointer), typeof(BulletGraph), new PropertyMetadata(null, OnValuePointerChanged));
			TargetPointerProperty = DependencyProperty.Register("TargetPointer", typeof(ILinearPointer), typeof(BulletGraph), new PropertyMetadata(null, OnTargetPointerChanged));
			AnnotationVisibilityProperty = DependencyProperty.Register("AnnotationVisibility", typeof(Visibility), typeof(BulletGraph), new PropertyMetadata(Visibility.Visible, OnAnnotationVisibilityChanged));
			TickMarkVisibilityProperty = DependencyProperty.Register("TickMarkVisibility", typeof(Visibility), typeof(BulletGraph), new PropertyMetadata(Visibility.Visible, OnTickMarkVisibilityChanged));

			DefaultStyleKeyProperty.OverrideMetadata(typeof(BulletGraph), new FrameworkPropertyMetadata(typeof(BulletGraph)));
		}

		public BulletGraph()
		{
		}

		public override void OnApplyTemplate()
		{
			// Held false while the template is being applied; set true once the pointers are bound
			// and the base template is in place.
			templateApplied = false;

			// Bind Pointers
			LinearPointer value = (LinearPointer)ValuePointer;
			// A binding is made only where the pointer has no local value or binding of its own,
			// so values set on the pointer win over the gauge's; the value pointer's Value follows
			// this gauge's Value.
			if (value != null)
			{
				if (!value.IsPropertySetOrHasBinding(LinearPointer.ScaleProperty))
				{
					value.CreateBinding(LinearPointer.ScaleProperty, this, "Scale", BindingMode.OneWay);
				}
				if (!value.IsPropertySetOrHasBinding(Pointer.EnableAnimationProperty))
				{
					value.CreateBinding(Pointer.EnableAnimationProperty, this, "EnableAnimation", BindingMode.OneWay);
				}
				if (!value.IsPropertySetOrHasBinding(Pointer.EnableAnimationOnLoadProperty))
				{
					value.CreateBinding(Pointer.EnableAnimationOnLoadProperty, this, "EnableAnimationOnLoad", BindingMode.OneWay);
				}
				if (!value.IsPropertySetOrHasBinding(Pointer.ColorStopsProperty))
				{
					value.CreateBinding(Pointer.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
				}
				if (!value.IsPropertySetOrHasBinding(Pointer.ValueProperty))
				{
					value.CreateBinding(Pointer.ValueProperty, this, "Value", BindingMode.OneWay);
				}
				// Removing before adding keeps a single subscription however often the template is
				// applied.
				value.SizeChanged -= FrameworkElement_SizeChanged;
				value.SizeChanged += FrameworkElement_SizeChanged;
			}

			LinearPointer target = (LinearPointer)TargetPointer;
			if (target != null)
			{
				if (!target.IsPropertySetOrHasBinding(LinearPointer.ScaleProperty))
				{
					target.CreateBinding(LinearPointer.ScaleProperty, this, "Scale", BindingMode.OneWay);
				}
				if (!target.IsPropertySetOrHasBinding(Pointer.EnableAnimationProperty))
				{
					target.CreateBinding(Pointer.EnableAnimationProperty, this, "EnableAnimation", BindingMode.OneWay);
				}
				if (!target.IsPropertySetOrHasBinding(Pointer.EnableAnimationOnLoadProperty))
				{
					target.CreateBinding(Pointer.EnableAnimationOnLoadProperty, this, "EnableAnimationOnLoad", BindingMode.OneWay);
				}
				if (!target.IsPropertySetOrHasBinding(Pointer.ColorStopsProperty))
				{
					target.CreateBinding(Pointer.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
				}
				if (!target.IsPropertySetOrHasBinding(Pointer.ValueProperty))
				{
					// The target pointer's Value follows this gauge's Target rather than Value,
					// which is what places it as the target mark.
					target.CreateBinding(Pointer.ValueProperty, this, "Target", BindingMode.OneWay);
				}
				target.SizeChanged -= FrameworkElement_SizeChanged;
				target.SizeChanged += FrameworkElement_SizeChanged;
			}

			base.OnApplyTemplate();

			Licensing.VerifyLicense(this);

			templateApplied = true;
			UpdateVisual();
		}

		public override void OnThemeUpdated()
		{
			base.OnThemeUpdated();
			// Theme updates can replace resources, so the orientation's dictionary is merged again
			// and the template reapplied.
			SetStyle(Orientation);
		}

		protected override double GetDefaultStepSize(double minimum, double maximum)
		{
			LinearScale scale = Scale;
			if (scale != null)
			{
				// Both pointers are asked for a step size in turn; the first non-zero answer wins,
				// and if neither gives one the base default is used.
				foreach (IEnumerable childSet in new IEnumerable[] { new ILinearPointer[] { ValuePointer, TargetPointer } })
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
		/// Sets the template for the gauge.
		/// </summary>
		/// <param name="orientation"></param>
		private ResourceDictionary mergedOrientationDictionary;

		private void SetStyle(Orientation orientation)
		{
			// The key is ComponentArt_BulletGraph_ plus Horizontal or Vertical; a missing key, or
			// a value that is not a ResourceDictionary, leaves the style unchanged.
			string key = "ComponentArt_BulletGraph_" + orientation.ToString();
			if (Resources.Contains(key))
			{
				ResourceDictionary source = Resources[key] as ResourceDictionary;
				if (source != null)
				{
					// Entries are copied into a fresh dictionary that replaces the one merged by
					// the previous call, so the newest orientation takes effect when ApplyTemplate
					// runs.
					ResourceDictionary d = new ResourceDictionary();
					foreach (object k in source.Keys)
					{
						d.Add(k, source[k]);
					}
					if (mergedOrientationDictionary != null)
					{
						Resources.MergedDictionaries.Remove(mergedOrientationDictionary);
					}
					Resources.MergedDictionaries.Add(d);
					mergedOrientationDictionary = d;
					ApplyTemplate();
				}
			}
		}

		/// <summary>
		/// Moves the size subscription from the first removed element to the first added one,
		/// reading index 0 of each list.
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
			// Events that report the size already recorded are ignored, so a rebuild happens only
			// on a real change.
			if (cs != lastInternalElementSize)
			{
				// Only update if the size atually changed
				lastInternalElementSize = cs;
				RebuildActualsAndColorStops();
			}
		}
	}
}
