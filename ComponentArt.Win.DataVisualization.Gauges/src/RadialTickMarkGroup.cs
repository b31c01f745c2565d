/*
 * Places major and minor tick marks around a radial scale, reusing elements made from data
 * templates. UpdateVisual asks the Scale for its step size and step values, then makes or reuses
 * one major mark per step, or two where a solid colour boundary falls on the step. It fills the
 * gap before each step with minor marks and then removes leftover elements. PlotTickMark turns
 * each value into an angle and radius about the scale centre and builds the mark's transforms.
 * Changes to Scale, the scale's ScaleChanged event, Alignment or the template all lead back to
 * UpdateVisual, which does nothing until OnApplyTemplate has created both canvases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Gauges
{
	[TemplatePart(Name = "LayoutRoot", Type = typeof(Grid))]
	public class RadialTickMarkGroup : TickMarkGroup, IColorStopComponent
	{
		/// <summary>
		/// Shared placeholder context given to every newly loaded mark until UpdateVisual assigns
		/// its own TickMarkContext.
		/// </summary>
		private static readonly object EmptyDataContext;

		/// <summary>
		/// False until OnApplyTemplate has built both canvases; UpdateVisual returns early while it
		/// is false, since it writes into those containers.
		/// </summary>
		private bool templateApplied;

		private Grid layoutRoot;
		private Canvas majorTickmarkContainer;
		private Canvas minorTickmarkContainer;

		#region Private DependencyProperties

		#region Scale

		public static readonly DependencyProperty ScaleProperty;

		public RadialScale Scale
		{
			get { return (RadialScale)GetValue(ScaleProperty); }
			set { SetValue(ScaleProperty, value); }
		}

		private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			RadialTickMarkGroup self = (RadialTickMarkGroup)o;
			self.OnScaleChanged((RadialScale)e.OldValue, (RadialScale)e.NewValue);
		}

		/// <summary>
		/// Moves the ScaleChanged subscription from the old scale to the new one, so only the
		/// current scale triggers redraws, then redraws once for the swap itself.
		/// </summary>
		private void OnScaleChanged(RadialScale oldValue, RadialScale newValue)
		{
			if (oldValue != null)
			{
				oldValue.ScaleChanged -= OnScaleChanged;
			}
			if (newValue != null)
			{
				newValue.ScaleChanged += OnScaleChanged;
			}
			OnScaleChanged();
		}

		private void OnScaleChanged(object sender, EventArgs e)
		{
			OnScaleChanged();
		}

		private void OnScaleChanged()
		{
			UpdateVisual();
		}

		#endregion

		#region Alignment

		public static readonly DependencyProperty AlignmentProperty;

		public RadialTickMarkAlignment Alignment
		{
			get { return (RadialTickMarkAlignment)GetValue(AlignmentProperty); }
			set { SetValue(AlignmentProperty, value); }
		}

		private static void OnAlignmentChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			RadialTickMarkGroup self = (RadialTickMarkGroup)o;
			self.OnAlignmentChanged((RadialTickMarkAlignment)e.OldValue, (RadialTickMarkAlignment)e.NewValue);
		}

		private void OnAlignmentChanged(RadialTickMarkAlignment oldValue, RadialTickMarkAlignment newValue)
		{
			UpdateVisual();
		}

		#endregion

		#endregion

		static RadialTickMarkGroup()
		{
			ScaleProperty = DependencyProperty.Register("Scale", typeof(RadialScale), typeof(RadialTickMarkGroup), new PropertyMetadata(null, OnScaleChanged));
			AlignmentProperty = DependencyProperty.Register("Alignment", typeof(RadialTickMarkAlignment), typeof(RadialTickMarkGroup), new PropertyMetadata(RadialTickMarkAlignment.Inside, OnAlignmentChanged));

			EmptyDataContext = new TickMarkContext();
			DefaultStyleKeyProperty.OverrideMetadata(typeof(RadialTickMarkGroup), new FrameworkPropertyMetadata(typeof(RadialTickMarkGroup)));
		}

		public RadialTickMarkGroup()
		{
		}

		/// <summary>
		/// Pixel sizes used for plotting; under relative mapping each one is the property times the
		/// scale's actual radius (see GetActualValue).
		/// </summary>
		public double ActualOffset { get { return GetActualValue(Offset); } }
		public double ActualSize { get { return GetActualValue(Size); } }
		public double ActualMinorSize { get { return GetActualValue(MinorSize); } }
		public double ActualSpacing { get { return GetActualValue(Spacing); } }

		public override void OnApplyTemplate()
		{
			// Cleared first so any UpdateVisual call made during base.OnApplyTemplate is ignored
			// until the new canvases exist.
			templateApplied = false;

			base.OnApplyTemplate();

			layoutRoot = (Grid)GetTemplateChild("LayoutRoot");

			// The minor canvas is added before the major one, so as the later child of the grid
			// the major marks draw on top of the minor marks.
			minorTickmarkContainer = new Canvas();
			layoutRoot.Children.Add(minorTickmarkContainer);

			majorTickmarkContainer = new Canvas();
			layoutRoot.Children.Add(majorTickmarkContainer);

			templateApplied = true;

			UpdateVisual();
		}

		protected override void UpdateVisual()
		{
			if (!templateApplied)
			{
				return;
			}

			RadialScale scale = Scale;

			// Without a scale or a major template nothing can be placed, so all existing marks are
			// removed.
			if (scale == null || MajorTickMarkTemplate == null)
			{
				TrimMajorTickMarks(0);
				TrimMinorTickMarks(0);
				return;
			}

			double max = scale.Maximum;
			double min = scale.Minimum;
			// A zero-width range has no positions to map, so the marks are cleared instead of
			// plotted.
			if (max == min)
			{
				TrimMajorTickMarks(0);
				TrimMinorTickMarks(0);
				return;
			}

			base.UpdateVisual();

			double stepSize = scale.GetStepSize(this);
			double minStepSize = GetMinorStepSize(stepSize);
			IEnumerable<double> steps = scale.GetSteps(this, stepSize);
			ColorStopCollection stops = ColorStops;
			double spacing = ActualSpacing;
			double offset = ActualOffset;
			double size = ActualSize;
			bool showMinorTickMarks = EnableMinorTickMarks && MinorTickMarkTemplate != null;
			double minorSize = GetMinorStepSize(stepSize);
			// invert is -1 for a counterclockwise sweep; this swaps the order of the two sample
			// values and so which of a pair of marks gets which colour.
			bool counterclockwise = scale.SweepDirection == SweepDirection.Counterclockwise;
			double invert = counterclockwise ? -1 : 1;
			double r = scale.GetActualRadius(this);
			// arcLength is the value span covered by one pixel of arc: the range divided by the
			// RotationAngle in radians times the radius. Example: 270° (4.712 rad), radius 100 and
			// range 0..100 give 100 / 471.2 ≈ 0.212, so colours are sampled about 0.212 either
			// side of each step. A zero radius falls back to 1e-07 times the range.
			double arcLength = (r == 0 ? 1e-07 : 1d / (Math.Abs(scale.RotationAngle.ToRadians(true)) * r)) * (scale.Maximum - scale.Minimum);

			int tickMarkIndex = 0;
			int minorTickMarkIndex = 0;

			double previousValue = double.NaN;
			foreach (double value in steps)
			{
				double[] values = new double[] { value };

				// With solid color stops, when passing a color boundary we add two tick 
				// marks corresponding to each side of the color boundary. This makes the 
				// gap between color boundaries visible at tick mark locations.
				if (stops != null && stops.Transition == ColorStopTransition.Solid && spacing != 0)
				{
					Color a;
					Color b;

					if (stops.MappingMode == ColorStopMappingMode.Absolute)
					{
						a = stops.GetColor(value - arcLength * invert);
						b = stops.GetColor(value + arcLength * invert);
					}
					else
					{
						a = stops.GetColor(scale.GetValueRatio(value - arcLength * invert));
						b = stops.GetColor(scale.GetValueRatio(value + arcLength * invert));
					}

					// Only a change of colour across the step turns one mark into a pair; with
					// equal colours the single-value array is kept.
					if (a != b)
					{
						// There is a color change region at the current value
						// Create two tick marks for value +/- the arclength given the desired value spacing.
						values = new double[] { value - arcLength * invert, value + arcLength * invert };
					}
				}

				for (int i = 0; i < values.Length; i++)
				{
					FrameworkElement tickmark = GetOrCreateMajorTickMark(tickMarkIndex++);
					// Position uses the step value, while Stroke and Fill use values[i], so paired
					// marks share an angle but take the colours from either side of the boundary.
					tickmark.DataContext = new TickMarkContext() { Value = value, Stroke = GetStroke(values[i]), Fill = GetFill(values[i]) };
					PlotTickMark(value, values, i, tickmark, true);
				}

				// This is a hack to make enabling minor tick marks a bit
				// more fool proof. The value of the major tick mark
				// must be within min minor step size of its value
				if (showMinorTickMarks && !double.IsNaN(previousValue))
				{
					// Starts at the first multiple of the minor step above the previous major
					// value, skipping one more if that lies within half a step of it. Marks are
					// then emitted while they stay more than half a step below value. Example:
					// step 10 gives minor step 2, so between 0 and 10 marks land at 2, 4, 6 and 8,
					// and 10 is left to the major mark.
					double minorValue = Math.Floor((previousValue + minStepSize) / minStepSize) * minStepSize;
					if (minorValue - previousValue < (minStepSize / 2d))
					{
						minorValue += minStepSize;
					}

					while (minorValue < value - (minStepSize / 2d))
					{
						FrameworkElement minortickmark = GetOrCreateMinorTickMark(minorTickMarkIndex++);
						minortickmark.DataContext = new TickMarkContext() { Value = minorValue, Stroke = GetStroke(minorValue), Fill = GetFill(minorValue) };
						PlotTickMark(minorValue, new double[] { minorValue }, 0, minortickmark, false);
						minorValue += minStepSize;
					}
				}

				previousValue = value;
			}

			// Elements beyond the counts used in this pass are removed, so marks from a larger
			// earlier layout do not linger.
			TrimMajorTickMarks(tickMarkIndex);
			TrimMinorTickMarks(minorTickMarkIndex);
		}

		private void PlotTickMark(double value, double[] values, int i, FrameworkElement tickmark, bool isMajor)
		{
			RadialScale scale = Scale;

			double spacing = ActualSpacing;
			double offset = ActualOffset;
			double size = isMajor ? ActualSize : ActualMinorSize;

			double bounded = scale.GetBoundedValue(value);
			double angle = (scale.GetAngle(bounded).ToRadians());
			double radius = scale.GetActualRadius(this) + offset;

			Point pivot = GetPivot(tickmark);
			TickMarkStretch stretch = Stretch;
			// scaleFactor maps the template's natural width (twice pivot.X) onto the requested
			// size. Max(1, …) keeps the divisor positive while the width is still 0. Example: a
			// 10-px-wide template with size 20 is scaled by 2.
			double scaleFactor = size / Math.Max(1, pivot.X * 2);
			// Stretch None keeps the template size. Any other stretch scales along x, which the
			// rotation lines up with the radius, and Uniform also scales along y.
			double scalex = stretch != TickMarkStretch.None ? scaleFactor : 1;
			double scaley = stretch == TickMarkStretch.Uniform ? scaleFactor : 1;

			// Put the tick mark on the axis and use its radius for offsetting

			switch (Alignment)
			{
				// Outside pushes the mark's centre out by half its scaled length, so it starts at
				// the radius and extends outward. Inside pulls it in so it ends at the radius. Any
				// other alignment centres it on the radius.
				case RadialTickMarkAlignment.Outside:
					radius += pivot.X * scalex;
					break;
				case RadialTickMarkAlignment.Inside:
					radius -= pivot.X * scalex;
					break;
			}

			Point pc = scale.GetActualCenterPoint(this);

			// Screen Y grows downward, so the sine term is subtracted to keep angles running
			// counterclockwise as in maths.
			Point point = new Point()
			{
				X = pc.X + radius * Math.Cos(angle),
				Y = pc.Y - radius * Math.Sin(angle)
			};

			ScaleTransform sizeTransform = new ScaleTransform()
			{
				CenterX = pivot.X,
				CenterY = pivot.Y,
				ScaleX = scalex,
				ScaleY = scaley
			};

			// WPF rotates clockwise for positive angles, so the angle is negated in degrees to
			// turn the mark's x axis along the radius.
			RotateTransform rotateTransform = new RotateTransform()
			{
				CenterX = pivot.X,
				CenterY = pivot.Y,
				Angle = (-angle.ToDegrees()) % 360
			};

			TranslateTransform centerTransform = new TranslateTransform()
			{
				X = -pivot.X,
				Y = -pivot.Y
			};

			// Order matters: scale and rotate about the pivot, then shift by minus the pivot so
			// the pivot lands exactly on the Canvas Left/Top point set below.
			TransformGroup tgroup = new TransformGroup();
			tgroup.Children.Add(sizeTransform);
			tgroup.Children.Add(rotateTransform);
			tgroup.Children.Add(centerTransform);

			if (values.Length == 2)
			{
				// Paired marks are nudged by spacing pixels at right angles to the radius: the
				// first toward angle + 90° and the second toward angle − 90°. This opens a visible
				// gap across the colour boundary.
				double j = angle + (Math.PI / 2) * (i == 0 ? 1 : -1);
				TranslateTransform jitterTransform = new TranslateTransform()
				{
					X = spacing * Math.Cos(j),
					Y = -spacing * Math.Sin(j)
				};
				tgroup.Children.Add(jitterTransform);
			}

			tickmark.RenderTransform = tgroup;

			tickmark.SetValue(Canvas.LeftProperty, point.X);
			tickmark.SetValue(Canvas.TopProperty, point.Y);
		}

		private double GetMinorStepSize(double stepSize)
		{
			// A step that is a multiple of 10 is split into five minor steps, any other into two:
			// 20 gives 4, and 5 gives 2.5.
			return stepSize % 10 == 0 ? stepSize / 5 : stepSize / 2;
		}

		private Brush GetFill(double value)
		{
			ColorStopCollection stops = ColorStops;
			if (stops == null || stops.Count == 0)
			{
				return Background;
			}

			Color c;
			if (stops.MappingMode == ColorStopMappingMode.Absolute)
			{
				c = stops.GetColor(value);
			}
			else
			{
				c = stops.GetColor(Scale.GetValueRatio(value));
			}

			// Fills reuse the stop colour at 66% of its alpha, so 255 becomes 168 and fills look
			// lighter than strokes; without stops the control's Background is used.
			c.A = (byte)(c.A * 0.66);
			return new SolidColorBrush(c);
		}

		private Brush GetStroke(double value)
		{
			// Strokes use the full stop colour, looked up by value or by the value's ratio on the
			// scale depending on MappingMode; without stops the control's Foreground is used.
			ColorStopCollection stops = ColorStops;
			if (stops == null || stops.Count == 0)
			{
				return Foreground;
			}

			if (stops.MappingMode == ColorStopMappingMode.Absolute)
			{
				return new SolidColorBrush(stops.GetColor(value));
			}

			return new SolidColorBrush(stops.GetColor(Scale.GetValueRatio(value)));
		}

		private static Point GetPivot(FrameworkElement tickmark)
		{
			// Explicit Width and Height win over ActualWidth and ActualHeight, which are still 0
			// before a freshly loaded mark has been measured.
			if (!double.IsNaN(tickmark.Width) && !double.IsNaN(tickmark.Height))
			{
				return new Point(tickmark.Width / 2, tickmark.Height / 2);
			}

			return new Point(tickmark.ActualWidth / 2, tickmark.ActualHeight / 2);
		}

		private FrameworkElement GetOrCreateTickMark(int index, UIElementCollection tickmarks, DataTemplate template)
		{
			// Grows the container until index exists, filling any gap below it with fresh copies;
			// elements already there are reused across passes, with only their DataContext and
			// transforms replaced.
			while (tickmarks.Count < index + 1)
			{
				FrameworkElement tickmark = template.LoadContent() as FrameworkElement;
				tickmark.DataContext = EmptyDataContext;
				tickmarks.Add(tickmark);
			}
			return (FrameworkElement)tickmarks[index];
		}

		private FrameworkElement GetOrCreateMajorTickMark(int index)
		{
			return GetOrCreateTickMark(index, majorTickmarkContainer.Children, MajorTickMarkTemplate);
		}

		private FrameworkElement GetOrCreateMinorTickMark(int index)
		{
			return GetOrCreateTickMark(index, minorTickmarkContainer.Children, MinorTickMarkTemplate);
		}

		private void TrimTickMarks(int index, UIElementCollection tickmarks)
		{
			// Removes from the end, matching GetOrCreateTickMark, which fills from the start.
			while (tickmarks.Count > index)
			{
				tickmarks.RemoveAt(tickmarks.Count - 1);
			}
		}

		private void TrimMajorTickMarks(int index)
		{
			TrimTickMarks(index, majorTickmarkContainer.Children);
		}

		private void TrimMinorTickMarks(int index)
		{
			TrimTickMarks(index, minorTickmarkContainer.Children);
		}

		private double GetActualValue(double value)
		{
			// If we are using relative sizes,
			// convert them to actual sizes during plotting.
			if (MappingMode == TickMarkMappingMode.RelativeToScale)
			{
				RadialScale scale = Scale;
				return scale == null ? 0 : scale.GetActualRadius(this) * value;
			}
			// Return the absolute value
			return value;
		}
	}
}
