/*
 * Keeps a gauge's displayed range and its colour bands in line with a value, a target and limits
 * given relative to that target, and leaves the drawing to derived controls through UpdateVisual.
 * Changes to the limits, Target, MappingMode or the extend and align switches go through
 * RebuildActualsAndColorStops. That method maps the limits through the target, may widen and snap
 * them, writes the Actual* properties, recomputes PercentValue and then regenerates ColorStops.
 * Value changes take a cheaper path unless the range must grow or shrink. Colour stop generation
 * waits for the template and is suppressed while the actuals are written. Theme and palette work
 * waits for Loaded and reaches the stops through EffectivePalette.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Utils;

namespace ComponentArt.Win.DataVisualization.Gauges
{
	/// <summary>
	/// Abstract base: derived gauges supply the drawing by overriding UpdateVisual and may override
	/// GetDefaultStepSize to control how range stops are snapped.
	/// </summary>
	public abstract class Gauge : Control, IGauge, ITargetValueRangeControl, ITargetValueControl, IControl, IDisposable, IThemable, IThemeUpdatable, IPalettizable, IColorStopComponent
	{
		/// <summary>
		/// Set by the Loaded handler; theme property changes call UpdateTheme only once this is
		/// true, so a theme assigned earlier is applied by Gauge_Loaded instead.
		/// </summary>
		bool isLoaded;
		/// <summary>
		/// Set once by Dispose; a Loaded event arriving afterwards does nothing.
		/// </summary>
		bool isDisposed;
		/// <summary>
		/// True while RebuildActualsAndColorStops writes the four Actual* properties, so
		/// RebuildColorStops does not run on half-updated bounds.
		/// </summary>
		bool deferRebuildColorStops;
		/// <summary>
		/// False until OnApplyTemplate finishes; RebuildColorStops does nothing before then.
		/// </summary>
		bool templateApplied;
		/// <summary>
		/// Remembers that the last Value fell outside the mapped Minimum..Maximum, so the next
		/// value change forces one more rebuild that can pull the widened range back.
		/// </summary>
		bool lastValueOutsideRange;
		/// <summary>
		/// Instance installed by the constructor so ColorStops starts non-null; OnApplyTemplate
		/// compares against it to tell whether anything replaced or filled it.
		/// </summary>
		ColorStopCollection defaultColorStops;

		public Gauge()
		{
			Loaded += Gauge_Loaded;
			defaultColorStops = new ColorStopCollection(true);
			// Set as a local value, so a ColorStops value from a style cannot take effect unless
			// OnApplyTemplate clears this one.
			ColorStops = defaultColorStops;
		}

		~Gauge()
		{
			// Finalizer path: only marks the gauge disposed, since Dispose(bool) touches no other
			// state here.
			Dispose(false);
		}

		#region ValueProperty
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
			"Value",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(default(double), OnValueChanged));

		public double Value
		{
			get { return (double)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnValueChanged((double)e.OldValue, (double)e.NewValue);
		}

		/// <summary>
		/// A full rebuild happens only when the range may change: the value left the mapped range,
		/// has just come back in, or extending would move the current actual bounds. Example with
		/// mapped range 0..150: Value 180 sets the flag and rebuilds to 0..180; a later Value 120
		/// rebuilds again because of the flag, clears it, and the range returns to 0..150.
		/// Otherwise only PercentValue and the visual are refreshed.
		/// </summary>
		protected virtual void OnValueChanged(double oldValue, double newValue)
		{
			if (ExtendRangeToContainValue || lastValueOutsideRange)
			{
				// Mapped the same way as in RebuildActualsAndColorStops, but before any swap for a
				// negative target or any extension or alignment.
				double actualMinimum = MapActualValue(Minimum);
				double actualMaximum = MapActualValue(Maximum);

				// True when newValue lies outside the mapped bounds, not inside them.
				bool contained = newValue < actualMinimum || actualMaximum < newValue;
				// Compares the current actual bounds with the bounds that extension would produce
				// for this value; any difference calls for a rebuild.
				bool expanded = ExtendRangeToContainValue
					? ActualMinimum != Math.Min(newValue, actualMinimum) || ActualMaximum != Math.Max(newValue, actualMaximum)
					: false;

				if (contained || lastValueOutsideRange || expanded)
				{
					// Stores the new outside state so the value's return into range is caught on
					// the next change.
					lastValueOutsideRange = contained;
					RebuildActualsAndColorStops();
				}
				else
				{
					UpdatePercentValue();
					UpdateVisual();
				}
			}
			else
			{
				UpdatePercentValue();
				UpdateVisual();
			}
		}
		#endregion

		#region TargetProperty
		public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
			"Target",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(default(double), OnTargetChanged));

		public double Target
		{
			get { return (double)GetValue(TargetProperty); }
			set { SetValue(TargetProperty, value); }
		}

		private static void OnTargetChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnTargetChanged((double)e.OldValue, (double)e.NewValue);
		}

		/// <summary>
		/// Target drives the mapped bounds and the percentage, so the whole range and its colour
		/// stops are recomputed.
		/// </summary>
		protected virtual void OnTargetChanged(double oldValue, double newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region PercentValueProperty
		public static readonly DependencyProperty PercentValueProperty = DependencyProperty.Register(
			"PercentValue",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(default(double), OnPercentValueChanged));

		/// <summary>
		/// PercentValue is computed by UpdatePercentValue, which writes it with SetValue;
		/// assignments through this CLR setter have no effect.
		/// </summary>
		public double PercentValue
		{
			get { return (double)GetValue(PercentValueProperty); }
			set { }
		}

		private static void OnPercentValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnPercentValueChanged((double)e.OldValue, (double)e.NewValue);
		}

		private void OnPercentValueChanged(double oldValue, double newValue)
		{
		}
		#endregion

		#region ValueOrientationProperty
		public static readonly DependencyProperty ValueOrientationProperty = DependencyProperty.Register(
			"ValueOrientation",
			typeof(ValueOrientation),
			typeof(Gauge),
			new PropertyMetadata(default(ValueOrientation), OnValueOrientationChanged));

		public ValueOrientation ValueOrientation
		{
			get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
			set { SetValue(ValueOrientationProperty, value); }
		}

		private static void OnValueOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnValueOrientationChanged((ValueOrientation)e.OldValue, (ValueOrientation)e.NewValue);
		}

		/// <summary>
		/// Orientation only reorders the band colours, so the bounds are left as they are.
		/// </summary>
		protected virtual void OnValueOrientationChanged(ValueOrientation oldValue, ValueOrientation newValue)
		{
			RebuildColorStops();
		}
		#endregion

		#region EnableAnimationProperty
		public static readonly DependencyProperty EnableAnimationProperty = DependencyProperty.Register(
			"EnableAnimation",
			typeof(bool),
			typeof(Gauge),
			new PropertyMetadata(true, OnEnableAnimationChanged));

		public bool EnableAnimation
		{
			get { return (bool)GetValue(EnableAnimationProperty); }
			set { SetValue(EnableAnimationProperty, value); }
		}

		private static void OnEnableAnimationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnEnableAnimationChanged((bool)e.OldValue, (bool)e.NewValue);
		}

		protected virtual void OnEnableAnimationChanged(bool oldValue, bool newValue)
		{
		}
		#endregion

		#region EnableAnimationOnLoadProperty
		public static readonly DependencyProperty EnableAnimationOnLoadProperty = DependencyProperty.Register(
			"EnableAnimationOnLoad",
			typeof(bool),
			typeof(Gauge),
			new PropertyMetadata(false, OnEnableAnimationOnLoadChanged));

		public bool EnableAnimationOnLoad
		{
			get { return (bool)GetValue(EnableAnimationOnLoadProperty); }
			set { SetValue(EnableAnimationOnLoadProperty, value); }
		}

		private static void OnEnableAnimationOnLoadChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnEnableAnimationOnLoadChanged((bool)e.OldValue, (bool)e.NewValue);
		}

		protected virtual void OnEnableAnimationOnLoadChanged(bool oldValue, bool newValue)
		{
		}
		#endregion

		#region ColorStopsProperty
		public static readonly DependencyProperty ColorStopsProperty = DependencyProperty.Register(
			"ColorStops",
			typeof(ColorStopCollection),
			typeof(Gauge),
			new PropertyMetadata(null, OnColorStopsChanged));

		public ColorStopCollection ColorStops
		{
			get { return (ColorStopCollection)GetValue(ColorStopsProperty); }
			set { SetValue(ColorStopsProperty, value); }
		}

		private static void OnColorStopsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnColorStopsChanged((ColorStopCollection)e.OldValue, (ColorStopCollection)e.NewValue);
		}

		/// <summary>
		/// Moves the CollectionChanged subscription from the old collection to the new one, so
		/// edits inside the collection also reach OnColorStopsChanged, and hands the new collection
		/// the current palette.
		/// </summary>
		void OnColorStopsChanged(ColorStopCollection oldValue, ColorStopCollection newValue)
		{
			if (oldValue != null)
			{
				oldValue.CollectionChanged -= OnColorStopsChanged;
			}

			if (newValue != null)
			{
				newValue.CollectionChanged += OnColorStopsChanged;
				newValue.Palette = EffectivePalette;
			}

			OnColorStopsChanged();
		}

		void OnColorStopsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			OnColorStopsChanged();
		}

		/// <summary>
		/// Any replacement or edit of the stops redraws through UpdateVisual; derived classes can
		/// override to react before or instead of that.
		/// </summary>
		protected virtual void OnColorStopsChanged()
		{
			UpdateVisual();
		}
		#endregion

		#region MappingModeProperty
		public static readonly DependencyProperty MappingModeProperty = DependencyProperty.Register(
			"MappingMode",
			typeof(TargetValueRangeMappingMode),
			typeof(Gauge),
			new PropertyMetadata(default(TargetValueRangeMappingMode), OnMappingModeChanged));

		public TargetValueRangeMappingMode MappingMode
		{
			get { return (TargetValueRangeMappingMode)GetValue(MappingModeProperty); }
			set { SetValue(MappingModeProperty, value); }
		}

		private static void OnMappingModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnMappingModeChanged((TargetValueRangeMappingMode)e.OldValue, (TargetValueRangeMappingMode)e.NewValue);
		}

		protected virtual void OnMappingModeChanged(TargetValueRangeMappingMode oldValue, TargetValueRangeMappingMode newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region MinimumProperty
		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
			"Minimum",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(default(double), OnMinimumChanged));

		public double Minimum
		{
			get { return (double)GetValue(MinimumProperty); }
			set { SetValue(MinimumProperty, value); }
		}

		private static void OnMinimumChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnMinimumChanged((double)e.OldValue, (double)e.NewValue);
		}

		/// <summary>
		/// Every limit change (Minimum, Maximum, NeutralStart, NeutralEnd) triggers the same full
		/// rebuild, because each one feeds the mapped actuals.
		/// </summary>
		protected virtual void OnMinimumChanged(double oldValue, double newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region ActualMinimumProperty
		public static readonly DependencyProperty ActualMinimumProperty = DependencyProperty.Register(
			"ActualMinimum",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(default(double), OnActualMinimumChanged));

		/// <summary>
		/// Publicly settable, but every RebuildActualsAndColorStops call overwrites it with the
		/// computed bound.
		/// </summary>
		public double ActualMinimum
		{
			get { return (double)GetValue(ActualMinimumProperty); }
			set { SetValue(ActualMinimumProperty, value); }
		}

		private static void OnActualMinimumChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnActualMinimumChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnActualMinimumChanged(double oldValue, double newValue)
		{
		}
		#endregion

		#region MaximumProperty
		/// <summary>
		/// The limit defaults (0, 1.5, 0.75, 1.0) pass through MapActualValue; under Multiplicative
		/// mapping with Target 200 they become a range of 0..300 with a neutral band of 150..200.
		/// </summary>
		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
			"Maximum",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(1.5, OnMaximumChanged));

		public double Maximum
		{
			get { return (double)GetValue(MaximumProperty); }
			set { SetValue(MaximumProperty, value); }
		}

		private static void OnMaximumChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnMaximumChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnMaximumChanged(double oldValue, double newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region ActualMaximumProperty
		public static readonly DependencyProperty ActualMaximumProperty = DependencyProperty.Register(
			"ActualMaximum",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(1.5, OnActualMaximumChanged));

		public double ActualMaximum
		{
			get { return (double)GetValue(ActualMaximumProperty); }
			set { SetValue(ActualMaximumProperty, value); }
		}

		private static void OnActualMaximumChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnActualMaximumChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnActualMaximumChanged(double oldValue, double newValue)
		{
		}
		#endregion

		#region NeutralStartProperty
		public static readonly DependencyProperty NeutralStartProperty = DependencyProperty.Register(
			"NeutralStart",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(0.75, OnNeutralStartChanged));

		public double NeutralStart
		{
			get { return (double)GetValue(NeutralStartProperty); }
			set { SetValue(NeutralStartProperty, value); }
		}

		private static void OnNeutralStartChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnNeutralStartChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnNeutralStartChanged(double oldValue, double newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region ActualNeutralStartProperty
		public static readonly DependencyProperty ActualNeutralStartProperty = DependencyProperty.Register(
			"ActualNeutralStart",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(0.75, OnActualNeutralStartChanged));

		public double ActualNeutralStart
		{
			get { return (double)GetValue(ActualNeutralStartProperty); }
			set { SetValue(ActualNeutralStartProperty, value); }
		}

		private static void OnActualNeutralStartChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnActualNeutralStartChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnActualNeutralStartChanged(double oldValue, double newValue)
		{
		}
		#endregion

		#region NeutralEndProperty
		public static readonly DependencyProperty NeutralEndProperty = DependencyProperty.Register(
			"NeutralEnd",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(1.0, OnNeutralEndChanged));

		public double NeutralEnd
		{
			get { return (double)GetValue(NeutralEndProperty); }
			set { SetValue(NeutralEndProperty, value); }
		}

		private static void OnNeutralEndChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnNeutralEndChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnNeutralEndChanged(double oldValue, double newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region ActualNeutralEndProperty
		public static readonly DependencyProperty ActualNeutralEndProperty = DependencyProperty.Register(
			"ActualNeutralEnd",
			typeof(double),
			typeof(Gauge),
			new PropertyMetadata(1.0, OnActualNeutralEndChanged));

		public double ActualNeutralEnd
		{
			get { return (double)GetValue(ActualNeutralEndProperty); }
			set { SetValue(ActualNeutralEndProperty, value); }
		}

		private static void OnActualNeutralEndChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnActualNeutralEndChanged((double)e.OldValue, (double)e.NewValue);
		}

		protected virtual void OnActualNeutralEndChanged(double oldValue, double newValue)
		{
		}
		#endregion

		#region LowRangeColorProperty
		public static readonly DependencyProperty LowRangeColorProperty = DependencyProperty.Register(
			"LowRangeColor",
			typeof(Color),
			typeof(Gauge),
			new PropertyMetadata(Colors.Transparent, OnLowRangeColorChanged));

		public Color LowRangeColor
		{
			get { return (Color)GetValue(LowRangeColorProperty); }
			set { SetValue(LowRangeColorProperty, value); }
		}

		private static void OnLowRangeColorChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnLowRangeColorChanged((Color)e.OldValue, (Color)e.NewValue);
		}

		protected virtual void OnLowRangeColorChanged(Color oldValue, Color newValue)
		{
			RebuildColorStops();
		}
		#endregion

		#region NeutralRangeColorProperty
		public static readonly DependencyProperty NeutralRangeColorProperty = DependencyProperty.Register(
			"NeutralRangeColor",
			typeof(Color),
			typeof(Gauge),
			new PropertyMetadata(Colors.Transparent, OnNeutralRangeColorChanged));

		public Color NeutralRangeColor
		{
			get { return (Color)GetValue(NeutralRangeColorProperty); }
			set { SetValue(NeutralRangeColorProperty, value); }
		}

		private static void OnNeutralRangeColorChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnNeutralRangeColorChanged((Color)e.OldValue, (Color)e.NewValue);
		}

		protected virtual void OnNeutralRangeColorChanged(Color oldValue, Color newValue)
		{
			RebuildColorStops();
		}
		#endregion

		#region HighRangeColorProperty
		public static readonly DependencyProperty HighRangeColorProperty = DependencyProperty.Register(
			"HighRangeColor",
			typeof(Color),
			typeof(Gauge),
			new PropertyMetadata(Colors.Transparent, OnHighRangeColorChanged));

		public Color HighRangeColor
		{
			get { return (Color)GetValue(HighRangeColorProperty); }
			set { SetValue(HighRangeColorProperty, value); }
		}

		private static void OnHighRangeColorChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnHighRangeColorChanged((Color)e.OldValue, (Color)e.NewValue);
		}

		protected virtual void OnHighRangeColorChanged(Color oldValue, Color newValue)
		{
			RebuildColorStops();
		}
		#endregion

		#region AutoAlignRangeStopsProperty
		public static readonly DependencyProperty AutoAlignRangeStopsProperty = DependencyProperty.Register(
			"AutoAlignRangeStops",
			typeof(bool),
			typeof(Gauge),
			new PropertyMetadata(false, OnAutoAlignRangeStopsChanged));

		public bool AutoAlignRangeStops
		{
			get { return (bool)GetValue(AutoAlignRangeStopsProperty); }
			set { SetValue(AutoAlignRangeStopsProperty, value); }
		}

		private static void OnAutoAlignRangeStopsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnAutoAlignRangeStopsChanged((bool)e.OldValue, (bool)e.NewValue);
		}

		/// <summary>
		/// Alignment changes the actual bounds, not only the colours, so the full rebuild is
		/// needed.
		/// </summary>
		void OnAutoAlignRangeStopsChanged(bool oldValue, bool newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region AutoGenerateColorStopsProperty
		public static readonly DependencyProperty AutoGenerateColorStopsProperty = DependencyProperty.Register(
			"AutoGenerateColorStops",
			typeof(bool),
			typeof(Gauge),
			new PropertyMetadata(true, OnAutoGenerateColorStopsChanged));

		public bool AutoGenerateColorStops
		{
			get { return (bool)GetValue(AutoGenerateColorStopsProperty); }
			set { SetValue(AutoGenerateColorStopsProperty, value); }
		}

		private static void OnAutoGenerateColorStopsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnAutoGenerateColorStopsChanged((bool)e.OldValue, (bool)e.NewValue);
		}

		/// <summary>
		/// Switching generation back on regenerates the stops; switching it off leaves the current
		/// stops in place, because RebuildColorStops returns early.
		/// </summary>
		void OnAutoGenerateColorStopsChanged(bool oldValue, bool newValue)
		{
			RebuildColorStops();
		}
		#endregion

		#region ExtendRangeToContainValueProperty
		public static readonly DependencyProperty ExtendRangeToContainValueProperty = DependencyProperty.Register(
			"ExtendRangeToContainValue",
			typeof(bool),
			typeof(Gauge),
			new PropertyMetadata(true, OnExtendRangeToContainValueChanged));

		public bool ExtendRangeToContainValue
		{
			get { return (bool)GetValue(ExtendRangeToContainValueProperty); }
			set { SetValue(ExtendRangeToContainValueProperty, value); }
		}

		private static void OnExtendRangeToContainValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnExtendRangeToContainValueChanged((bool)e.OldValue, (bool)e.NewValue);
		}

		/// <summary>
		/// Turning extension off also rebuilds, so a range that was widened to hold Value shrinks
		/// back to the mapped limits.
		/// </summary>
		void OnExtendRangeToContainValueChanged(bool oldValue, bool newValue)
		{
			RebuildActualsAndColorStops();
		}
		#endregion

		#region BackgroundTemplateProperty
		public static readonly DependencyProperty BackgroundTemplateProperty = DependencyProperty.Register(
			"BackgroundTemplate",
			typeof(DataTemplate),
			typeof(Gauge),
			new PropertyMetadata(null, OnBackgroundTemplateChanged));

		public DataTemplate BackgroundTemplate
		{
			get { return (DataTemplate)GetValue(BackgroundTemplateProperty); }
			set { SetValue(BackgroundTemplateProperty, value); }
		}

		private static void OnBackgroundTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnBackgroundTemplateChanged((DataTemplate)e.OldValue, (DataTemplate)e.NewValue);
		}

		protected virtual void OnBackgroundTemplateChanged(DataTemplate oldValue, DataTemplate newValue)
		{
		}
		#endregion

		#region CoverTemplateProperty
		public static readonly DependencyProperty CoverTemplateProperty = DependencyProperty.Register(
			"CoverTemplate",
			typeof(DataTemplate),
			typeof(Gauge),
			new PropertyMetadata(null, OnCoverTemplateChanged));

		public DataTemplate CoverTemplate
		{
			get { return (DataTemplate)GetValue(CoverTemplateProperty); }
			set { SetValue(CoverTemplateProperty, value); }
		}

		private static void OnCoverTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnCoverTemplateChanged((DataTemplate)e.OldValue, (DataTemplate)e.NewValue);
		}

		protected virtual void OnCoverTemplateChanged(DataTemplate oldValue, DataTemplate newValue)
		{
		}
		#endregion

		#region PointerBrushProperty
		public static readonly DependencyProperty PointerBrushProperty = DependencyProperty.Register(
			"PointerBrush",
			typeof(Brush),
			typeof(Gauge),
			new PropertyMetadata(null, OnPointerBrushChanged));

		public Brush PointerBrush
		{
			get { return (Brush)GetValue(PointerBrushProperty); }
			set { SetValue(PointerBrushProperty, value); }
		}

		private static void OnPointerBrushChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnPointerBrushChanged((Brush)e.OldValue, (Brush)e.NewValue);
		}

		void OnPointerBrushChanged(Brush oldValue, Brush newValue)
		{
		}
		#endregion

		/// <summary>
		/// templateApplied is lowered while the base template is applied, so nothing rebuilds stops
		/// in the meantime.
		/// </summary>
		public override void OnApplyTemplate()
		{
			templateApplied = false;
			base.OnApplyTemplate();

			// If the default collection is still in place and empty, the local value is cleared so
			// a ColorStops value from a style can take effect.
			if ((ColorStops == defaultColorStops) && (defaultColorStops.Count == 0))
			{
				this.ClearValue(Gauge.ColorStopsProperty);
			}

			// When clearing leaves no collection, because the property's default is null, the
			// default instance is put back so later code can rely on a non-null ColorStops.
			if (ColorStops == null)
			{
				ColorStops = defaultColorStops;
			}

			ColorStops.Palette = EffectivePalette;

			// Only after the flag is raised can RebuildColorStops generate stops for the first
			// time.
			templateApplied = true;
			RebuildColorStops();
		}

		/// <summary>
		/// PercentValue is the ratio of Value to Target, for example Value 80 and Target 100 give
		/// 0.8. With a zero target, the ratio becomes the distance from zero divided by the larger
		/// half of the actual range, measured from zero clamped into that range.
		/// </summary>
		void UpdatePercentValue()
		{
			double newPercentvalue = 0;

			double actualValue = Value;
			double actualTarget = Target;

			// Example for a zero target: an actual range of -10..30 clamps zero to 0, the half
			// range is max(30, 10) = 30, and Value 15 gives 0.5. A zero-width range gives 0 rather
			// than dividing by zero.
			if (actualTarget == 0)
			{
				double max = ActualMaximum, min = ActualMinimum;
				double clampedMidpoint = Math.Max(min, Math.Min(max, actualTarget));
				double halfRange = Math.Max(Math.Abs(max - clampedMidpoint), Math.Abs(clampedMidpoint - min));

				newPercentvalue = halfRange == 0 ? 0 : (actualValue - actualTarget) / halfRange;
			}
			else
			{
				newPercentvalue = actualValue / actualTarget;
			}

			SetValue(PercentValueProperty, newPercentvalue);
		}

		/// <summary>
		/// No-op hook; derived gauges redraw here. It is called after value, colour stop and
		/// palette changes.
		/// </summary>
		protected virtual void UpdateVisual()
		{
		}

		/// <summary>
		/// Step used to snap the bounds when AutoAlignRangeStops is on; a zero result is replaced
		/// with 1.
		/// </summary>
		protected virtual double GetDefaultStepSize(double minimum, double maximum)
		{
			return 1.0;
		}

		/// <summary>
		/// Turns a limit into an actual value according to MappingMode. With Target 200 and a limit
		/// of 1.5, Multiplicative gives 300 and Additive gives 201.5; any other mode returns the
		/// limit unchanged.
		/// </summary>
		double MapActualValue(double value)
		{
			switch (MappingMode)
			{
				case TargetValueRangeMappingMode.Multiplicative:
					return Target * value;
				case TargetValueRangeMappingMode.Additive:
					return Target + value;
				default:
					return value;
			}
		}

		/// <summary>
		/// Computes the four actual bounds in a fixed order: map, fill in a missing neutral band,
		/// swap for a negative target, extend to Value, then snap to steps. It writes them while
		/// colour stop rebuilds are deferred, then updates PercentValue and generates the stops
		/// once from the consistent values.
		/// </summary>
		protected void RebuildActualsAndColorStops()
		{
			deferRebuildColorStops = true;

			double actualMinimum = MapActualValue(Minimum);
			double actualMaximum = MapActualValue(Maximum);
			double actualNeutralStart = MapActualValue(NeutralStart);
			double actualNeutralEnd = MapActualValue(NeutralEnd);

			// A NaN mapped bound leaves the actual properties and PercentValue unchanged and
			// generates no stops.
			if (double.IsNaN(actualMinimum) || double.IsNaN(actualMaximum))
			{
				deferRebuildColorStops = false;
				return;
			}

			// Only when a neutral limit is NaN is the band forced inside the range here, with
			// start at least the minimum, end at most the maximum and end not below start;
			// RebuildColorStops clamps again in every case.
			if (double.IsNaN(actualNeutralStart) || double.IsNaN(actualNeutralEnd))
			{
				if (double.IsNaN(actualNeutralStart) || actualNeutralStart < actualMinimum)
				{
					actualNeutralStart = actualMinimum;
				}

				if (double.IsNaN(actualNeutralEnd) || actualNeutralEnd > actualMaximum)
				{
					actualNeutralEnd = actualMaximum;
				}

				if (actualNeutralEnd < actualNeutralStart)
				{
					actualNeutralEnd = actualNeutralStart;
				}
			}

			// With a negative target, multiplicative mapping turns the order around. Limits 0..1.5
			// at Target -100 map to 0..-150, so min and max, and likewise the neutral start and
			// end, are swapped to keep them ascending.
			if (Target < 0 && MappingMode == TargetValueRangeMappingMode.Multiplicative)
			{
				double t;
				t = actualMinimum;
				actualMinimum = actualMaximum;
				actualMaximum = t;

				t = actualNeutralStart;
				actualNeutralStart = actualNeutralEnd;
				actualNeutralEnd = t;
			}

			// Widens the bounds just enough to include Value, for example 0..150 with Value 180
			// becomes 0..180.
			if (ExtendRangeToContainValue)
			{
				actualMinimum = Math.Min(Value, actualMinimum);
				actualMaximum = Math.Max(Value, actualMaximum);
			}

			if (AutoAlignRangeStops)
			{
				double defaultStepSize = GetDefaultStepSize(actualMinimum, actualMaximum);
				// Guards the divisions and the modulo below against a zero step.
				if (defaultStepSize == 0.0)
				{
					defaultStepSize = 1.0;
				}

				// align the actual minimum to an even multiple of the default step size
				if (actualMinimum % defaultStepSize != 0.0)
				{
					// With step 10, a minimum of -3 floors to -10.
					actualMinimum = Math.Floor(actualMinimum / defaultStepSize) * defaultStepSize;
				}

				// align the actual maximum to an even multiple of the default step size
				if (actualMaximum % defaultStepSize != 0.0)
				{
					// With step 10, a maximum of 142 ceils to 150.
					actualMaximum = Math.Ceiling(actualMaximum / defaultStepSize) * defaultStepSize;
				}

				// align the actual neutral start to the nearest half multiple of the default step size
				if (actualNeutralStart % defaultStepSize != 0.0)
				{
					// Snaps to the closest of floor, floor + 0.5 and ceil in step units. 7.3 is
					// 0.2 from the midpoint 7.5 and 0.3 from the floor 7, so it becomes 7.5; 7.2
					// becomes 7; an exact tie at 7.25 falls to the floor.
					double d = actualNeutralStart / defaultStepSize;
					double floor = Math.Floor(d);
					double ceil = Math.Ceiling(d);
					double mid = (floor + ceil) / 2.0;

					d = d < mid
							? mid - d < d - floor
								? mid
								: floor
							: ceil - d < d - mid
								? ceil
								: mid;

					actualNeutralStart = d * defaultStepSize;
				}

				// align the actual neutral end to the nearest half multiple of the default step size
				if (actualNeutralEnd % defaultStepSize != 0.0)
				{
					// Same rounding as the neutral start, applied to the neutral end; with step
					// 10, 187 gives 18.7, which is nearer 19 than 18.5, so the end becomes 190.
					double d = actualNeutralEnd / defaultStepSize;
					double floor = Math.Floor(d);
					double ceil = Math.Ceiling(d);
					double mid = (floor + ceil) / 2.0;

					d = d < mid
							? mid - d < d - floor
								? mid
								: floor
							: ceil - d < d - mid
								? ceil
								: mid;

					actualNeutralEnd = d * defaultStepSize;
				}
			}

			// These assignments would normally be able to trigger stop rebuilds, but the deferral
			// flag set at the start suppresses them.
			ActualMinimum = actualMinimum;
			ActualMaximum = actualMaximum;
			ActualNeutralStart = actualNeutralStart;
			ActualNeutralEnd = actualNeutralEnd;

			// The flag must be cleared before the call below, or RebuildColorStops would return at
			// once.
			deferRebuildColorStops = false;
			UpdatePercentValue();
			RebuildColorStops();
		}

		/// <summary>
		/// Replaces ColorStops with a freshly built, solid, absolute-offset collection made from
		/// the actual bounds. It does nothing before the template is applied, with generation
		/// turned off, or during a deferred rebuild. Assigning the collection runs
		/// OnColorStopsChanged, which subscribes to it, sets its palette and redraws.
		/// </summary>
		protected void RebuildColorStops()
		{
			if (!templateApplied || !AutoGenerateColorStops || deferRebuildColorStops)
			{
				return;
			}

			double actualMinimum = ActualMinimum;
			double actualMaximum = ActualMaximum;

			// A NaN or empty range (for example min 5, max 5) yields an empty collection rather
			// than stops.
			if (double.IsNaN(actualMinimum) || double.IsNaN(actualMaximum) || actualMaximum <= actualMinimum)
			{
				ColorStops = new ColorStopCollection();
				return;
			}

			ColorStopCollection colorStops = new ColorStopCollection()
			{
				MappingMode = ColorStopMappingMode.Absolute,
				Transition = ColorStopTransition.Solid,
			};

			// Index 0 is the low band, 1 the neutral band and 2 the high band, matching the
			// offsets below.
			Color[] colors =
				new Color[] { LowRangeColor, NeutralRangeColor, HighRangeColor };
			Color[] defaultColors =
				new Color[] { Colors.Transparent, Colors.Transparent, Colors.Transparent };

			// Palette colours act as fallbacks for any band colour left Transparent; only as many
			// as both arrays hold are copied.
			Palette p = EffectivePalette;
			if (p != null)
			{
				var gaugesStops = p.GaugesStops as ColorTable;
				if (gaugesStops != null)
				{
					for (int i = 0; i < Math.Min(defaultColors.Length, gaugesStops.Count); i++)
					{
						defaultColors[i] = gaugesStops[i];
					}
				}
			}

			double actualNeutralStart = ActualNeutralStart;
			double actualNeutralEnd = ActualNeutralEnd;

			double[] offsets;
			// With no neutral band at all, a single stop at the minimum colours the whole range
			// with the first colour.
			if (double.IsNaN(actualNeutralStart) && double.IsNaN(actualNeutralEnd))
			{
				offsets = new double[]
					{
						actualMinimum,
					};
			}
			else
			{
				// Keeps the neutral band inside the range and ordered. For example, a range of
				// 0..100 with a neutral band of -20..130 yields offsets 0, 0 and 100.
				if (double.IsNaN(actualNeutralStart) || actualNeutralStart < actualMinimum)
				{
					actualNeutralStart = actualMinimum;
				}

				if (double.IsNaN(actualNeutralEnd) || actualNeutralEnd > actualMaximum)
				{
					actualNeutralEnd = actualMaximum;
				}

				if (actualNeutralEnd < actualNeutralStart)
				{
					actualNeutralEnd = actualNeutralStart;
				}

				offsets = new double[]
					{
						actualMinimum,
						actualNeutralStart,
						actualNeutralEnd,
					};
			}

			// Reversal swaps the low and high colours, and their fallbacks, so the high colour
			// starts at the minimum; with a single stop the high colour is used.
			if (ValueOrientation == ValueOrientation.Reversed)
			{
				Array.Reverse(colors);
				Array.Reverse(defaultColors);
			}

			for (int i = 0; i < offsets.Length; i++)
			{
				colorStops.Add(new ColorStop()
				{
					Offset = offsets[i],
					Color = colors[i] == Colors.Transparent ? defaultColors[i] : colors[i],
				});
			}

			ColorStops = colorStops;
		}

		/// <summary>
		/// Walks the visual tree breadth-first and, for each element of childType, binds
		/// childProperty one-way to this gauge's propertyName. Elements that already have that
		/// property set or bound are left alone unless forceBinding is true.
		/// </summary>
		protected void BindChildren(Type childType, DependencyProperty childProperty, string propertyName, bool forceBinding = false)
		{
			foreach (UIElement child in Utils.Visual.SelectiveWalkVisualTreeBreadthFirst(this, element => childType.IsInstanceOfType(element)))
			{
				if (forceBinding || !child.IsPropertySetOrHasBinding(childProperty))
				{
					child.CreateBinding(childProperty, this, propertyName, System.Windows.Data.BindingMode.OneWay);
				}
			}
		}

		/// <summary>
		/// Theme and palette resolution wait until the control is loaded; a load after Dispose is
		/// ignored.
		/// </summary>
		void Gauge_Loaded(object sender, RoutedEventArgs e)
		{
			if (isDisposed == true)
			{
				return;
			}

			isLoaded = true;
			this.UpdateEffectivePalette();
			this.UpdateTheme();
		}

		/// <summary>
		/// Standard dispose pattern: the finalizer is suppressed because disposal here only sets
		/// the flag.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool isDisposing)
		{
			if (!isDisposed)
			{
				isDisposed = true;
			}
		}

		#region Theme DependencyProperty
		public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
			"Theme",
			typeof(string),
			typeof(Gauge),
			new PropertyMetadata(null, OnThemeChanged));

		public string Theme
		{
			get { return (string)GetValue(ThemeProperty); }
			set { SetValue(ThemeProperty, value); }
		}

		private static void OnThemeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnThemeChanged((string)e.OldValue, (string)e.NewValue);
		}

		/// <summary>
		/// Before the first Loaded event the change is only stored; Gauge_Loaded applies it.
		/// </summary>
		protected virtual void OnThemeChanged(string oldValue, string newValue)
		{
			if (isLoaded == true)
			{
				this.UpdateTheme();
			}
		}
		#endregion // Theme DependencyProperty

		#region EffectiveTheme DependencyProperty
		public static readonly DependencyProperty EffectiveThemeProperty = DependencyProperty.Register(
			"EffectiveTheme",
			typeof(string),
			typeof(Gauge),
			new PropertyMetadata(null, OnEffectiveThemeChanged));

		public string EffectiveTheme
		{
			get { return (string)GetValue(EffectiveThemeProperty); }
			set { SetValue(EffectiveThemeProperty, value); }
		}

		private static void OnEffectiveThemeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnEffectiveThemeChanged((string)e.OldValue, (string)e.NewValue);
		}

		private void OnEffectiveThemeChanged(string oldValue, string newValue)
		{
		}
		#endregion // EffectiveTheme DependencyProperty

		#region ThemeVariant DependencyProperty
		public static readonly DependencyProperty ThemeVariantProperty = DependencyProperty.Register(
			"ThemeVariant",
			typeof(ThemeVariant),
			typeof(Gauge),
			new PropertyMetadata(ThemeVariant.Light, OnThemeVariantChanged));

		public ThemeVariant ThemeVariant
		{
			get { return (ThemeVariant)GetValue(ThemeVariantProperty); }
			set { SetValue(ThemeVariantProperty, value); }
		}

		private static void OnThemeVariantChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnThemeVariantChanged((ThemeVariant)e.OldValue, (ThemeVariant)e.NewValue);
		}

		/// <summary>
		/// Like Theme, a variant change is applied at once only after the control has loaded.
		/// </summary>
		protected virtual void OnThemeVariantChanged(ThemeVariant oldValue, ThemeVariant newValue)
		{
			if (isLoaded == true)
			{
				this.UpdateTheme();
			}
		}
		#endregion // ThemeVariant DependencyProperty

		#region EffectiveThemeVariant DependencyProperty
		public static readonly DependencyProperty EffectiveThemeVariantProperty = DependencyProperty.Register(
			"EffectiveThemeVariant",
			typeof(ThemeVariant),
			typeof(Gauge),
			new PropertyMetadata(ThemeVariant.Light, OnEffectiveThemeVariantChanged));

		public ThemeVariant EffectiveThemeVariant
		{
			get { return (ThemeVariant)GetValue(EffectiveThemeVariantProperty); }
			set { SetValue(EffectiveThemeVariantProperty, value); }
		}

		private static void OnEffectiveThemeVariantChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnEffectiveThemeVariantChanged((ThemeVariant)e.OldValue, (ThemeVariant)e.NewValue);
		}

		private void OnEffectiveThemeVariantChanged(ThemeVariant oldValue, ThemeVariant newValue)
		{
		}
		#endregion // EffectiveThemeVariant DependencyProperty

		/// <summary>
		/// Hook for derived gauges to react after a theme update; empty here.
		/// </summary>
		public virtual void OnThemeUpdated()
		{
		}

		#region EffectivePalette DependencyProperty
		public static readonly DependencyProperty EffectivePaletteProperty = DependencyProperty.Register(
			"EffectivePalette",
			typeof(Palette),
			typeof(Gauge),
			new PropertyMetadata(null, OnEffectivePaletteChanged));

		public Palette EffectivePalette
		{
			get { return (Palette)GetValue(EffectivePaletteProperty); }
			set { SetValue(EffectivePaletteProperty, value); }
		}

		private static void OnEffectivePaletteChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnEffectivePaletteChanged((Palette)e.OldValue, (Palette)e.NewValue);
		}

		/// <summary>
		/// The new palette is handed to the current collection, and the stops are regenerated
		/// because Transparent band colours fall back to the palette's gauge stops.
		/// </summary>
		protected virtual void OnEffectivePaletteChanged(Palette oldValue, Palette newValue)
		{
			if (ColorStops != null)
			{
				ColorStops.Palette = newValue;
				RebuildColorStops();
			}

			UpdateVisual();
		}
		#endregion // EffectivePalette DependencyProperty

		#region Palette DependencyProperty
		public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register(
			"Palette",
			typeof(Palette),
			typeof(Gauge),
			new PropertyMetadata(null, OnPaletteChanged));

		public Palette Palette
		{
			get { return (Palette)GetValue(PaletteProperty); }
			set { SetValue(PaletteProperty, value); }
		}

		private static void OnPaletteChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			Gauge gauge = (Gauge)o;
			gauge.OnPaletteChanged((Palette)e.OldValue, (Palette)e.NewValue);
		}

		/// <summary>
		/// Goes through UpdateEffectivePalette rather than touching the stops directly; any
		/// resulting EffectivePalette change re-colours through OnEffectivePaletteChanged.
		/// </summary>
		protected virtual void OnPaletteChanged(Palette oldValue, Palette newValue)
		{
			this.UpdateEffectivePalette();
		}
		#endregion // Palette DependencyProperty
	}
}
