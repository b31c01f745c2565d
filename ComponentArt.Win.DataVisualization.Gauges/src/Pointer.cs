/*
 * Base of the gauge pointers. Value is where the pointer is asked to go; ActualValue is where it
 * is, following Value at once, or over AnimationDuration when EnableAnimation is on (and on the
 * first value after loading only when EnableAnimationOnLoad is on too). Offset is in pixels, or a
 * share of the part's smaller side when MappingMode is RelativeToScale. Context is what the
 * pointer's template binds to: Brush, the colour the stops give the actual value (the pointer's
 * Background when there are no stops). Derived pointers redraw in UpdateVisual.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// The setter raises PropertyChanged on every assignment, even when the same brush is set
    /// again.
    /// </summary>
    public class PointerContext : INotifyPropertyChanged
    {
        private Brush brush;

        public event PropertyChangedEventHandler PropertyChanged;

        public Brush Brush
        {
            get { return brush; }
            set
            {
                brush = value;
                var handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("Brush"));
                }
            }
        }
    }

    public abstract class Pointer : Control, IPointer
    {
        /// <summary>
        /// Defaults to 0. Each change goes to MoveTo, which decides whether to animate.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(double), typeof(Pointer), new PropertyMetadata(0.0, OnValueChanged));

        /// <summary>
        /// Only OnAnimatedValueChanged writes this, through the private key. Each change redraws
        /// the pointer.
        /// </summary>
        private static readonly DependencyPropertyKey ActualValuePropertyKey = DependencyProperty.RegisterReadOnly(
            "ActualValue", typeof(double), typeof(Pointer), new PropertyMetadata(0.0, OnVisualPropertyChanged));

        public static readonly DependencyProperty ActualValueProperty = ActualValuePropertyKey.DependencyProperty;

        /// <summary>
        /// The animated value; each change is copied into ActualValue.
        /// </summary>
        private static readonly DependencyProperty AnimatedValueProperty = DependencyProperty.Register(
            "AnimatedValue", typeof(double), typeof(Pointer), new PropertyMetadata(0.0, OnAnimatedValueChanged));

        public static readonly DependencyProperty MappingModeProperty = DependencyProperty.Register(
            "MappingMode", typeof(PointerMappingMode), typeof(Pointer), new PropertyMetadata(PointerMappingMode.Absolute, OnVisualPropertyChanged));

        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            "Offset", typeof(double), typeof(Pointer), new PropertyMetadata(0.0, OnVisualPropertyChanged));

        public static readonly DependencyProperty ColorStopsProperty = DependencyProperty.Register(
            "ColorStops", typeof(ColorStopCollection), typeof(Pointer), new PropertyMetadata(null, OnVisualPropertyChanged));

        /// <summary>
        /// No callback is registered, so a change affects only the next MoveTo, not an animation
        /// already running.
        /// </summary>
        public static readonly DependencyProperty EnableAnimationProperty = DependencyProperty.Register(
            "EnableAnimation", typeof(bool), typeof(Pointer), new PropertyMetadata(true));

        public static readonly DependencyProperty EnableAnimationOnLoadProperty = DependencyProperty.Register(
            "EnableAnimationOnLoad", typeof(bool), typeof(Pointer), new PropertyMetadata(true));

        public static readonly DependencyProperty AnimationDurationProperty = DependencyProperty.Register(
            "AnimationDuration", typeof(Duration), typeof(Pointer), new PropertyMetadata(new Duration(TimeSpan.FromMilliseconds(500))));

        /// <summary>
        /// Stays false until MoveTo runs while the pointer is loaded. Pointer_Loaded resets it on
        /// every load.
        /// </summary>
        private bool hasValueSinceLoad;

        /// <summary>
        /// Context is assigned only here, so a template bound to it keeps the same object for the
        /// pointer's lifetime.
        /// </summary>
        protected Pointer()
        {
            Context = new PointerContext();
            Loaded += Pointer_Loaded;
        }

        public PointerContext Context { get; private set; }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double ActualValue
        {
            get { return (double)GetValue(ActualValueProperty); }
        }

        public PointerMappingMode MappingMode
        {
            get { return (PointerMappingMode)GetValue(MappingModeProperty); }
            set { SetValue(MappingModeProperty, value); }
        }

        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }

        /// <summary>
        /// In RelativeToScale mode, Offset is a share of the smaller side. For example, a pointer
        /// 200×100 with Offset 0.1 gives 0.1 × 100 = 10.
        /// </summary>
        public virtual double ActualOffset
        {
            get { return MappingMode != PointerMappingMode.RelativeToScale ? Offset : Offset * Math.Min(ActualWidth, ActualHeight); }
        }

        public ColorStopCollection ColorStops
        {
            get { return (ColorStopCollection)GetValue(ColorStopsProperty); }
            set { SetValue(ColorStopsProperty, value); }
        }

        public bool EnableAnimation
        {
            get { return (bool)GetValue(EnableAnimationProperty); }
            set { SetValue(EnableAnimationProperty, value); }
        }

        public bool EnableAnimationOnLoad
        {
            get { return (bool)GetValue(EnableAnimationOnLoadProperty); }
            set { SetValue(EnableAnimationOnLoadProperty, value); }
        }

        public Duration AnimationDuration
        {
            get { return (Duration)GetValue(AnimationDurationProperty); }
            set { SetValue(AnimationDurationProperty, value); }
        }

        /// <summary>
        /// Clearing the flag first makes the move to the current Value the first one since loading,
        /// so whether it animates depends on EnableAnimationOnLoad.
        /// </summary>
        private void Pointer_Loaded(object sender, RoutedEventArgs e)
        {
            hasValueSinceLoad = false;
            MoveTo(Value);
        }

        private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Pointer)o).MoveTo((double)e.NewValue);
        }

        private void MoveTo(double value)
        {
            // Before loading, IsLoaded is false, so values are set at once and the flag stays
            // false. After loading, the first move animates only when EnableAnimationOnLoad is on,
            // and later moves animate whenever EnableAnimation is on.
            bool animate = EnableAnimation && IsLoaded && (hasValueSinceLoad || EnableAnimationOnLoad);
            // The flag is updated after the decision, so this call still sees the state left by
            // earlier calls.
            hasValueSinceLoad = IsLoaded;
            if (animate)
            {
                // The animation gives only a target, so it starts from the current animated value.
                // SnapshotAndReplace makes a Value that changes mid-flight continue from where the
                // pointer is now.
                BeginAnimation(AnimatedValueProperty, new DoubleAnimation(value, AnimationDuration), HandoffBehavior.SnapshotAndReplace);
            }
            else
            {
                // A running animation would override the local value set next, so it is removed
                // first.
                BeginAnimation(AnimatedValueProperty, null);
                SetValue(AnimatedValueProperty, value);
            }
        }

        /// <summary>
        /// Copies every animated or direct value into ActualValue, which in turn triggers a redraw.
        /// </summary>
        private static void OnAnimatedValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Pointer)o).SetValue(ActualValuePropertyKey, e.NewValue);
        }

        protected static void OnVisualPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((Pointer)o).UpdateVisual();
        }

        /// <summary>
        /// The share of the scale's range at a value, for stops placed relatively.
        /// </summary>
        protected abstract double GetValueRatio(double value);

        /// <summary>
        /// Recolours the context; derived pointers redraw after calling this.
        /// </summary>
        protected virtual void UpdateVisual()
        {
            // With no stops, or an empty collection, the pointer takes its Background brush.
            ColorStopCollection stops = ColorStops;
            if (stops == null || stops.Count == 0)
            {
                Context.Brush = Background;
                return;
            }
            double value = ActualValue;
            // In Absolute mode the actual value itself is the position among the stops. Otherwise
            // the position is the ratio the derived pointer reports for it, for example 0.25 when
            // the value sits a quarter of the way along the scale.
            Color color = stops.MappingMode == ColorStopMappingMode.Absolute ? stops.GetColor(value) : stops.GetColor(GetValueRatio(value));
            // A new brush is made on every call, so Context reports a Brush change on each redraw
            // that uses stops.
            Context.Brush = new SolidColorBrush(color);
        }
    }
}
