/*
 * Keeps a gauge's four element collections (ranges, tick mark groups, annotation groups and
 * pointers) wired to the gauge, and picks a resource set that matches the orientation. When a
 * collection property changes, the handler is removed from the old collection and attached to the
 * new one. Each item then gets one-way bindings to the gauge's Scale and ColorStops, and pointers
 * also to Value and the animation switches, unless the item sets these itself. Pointer size
 * changes feed a shared handler that rebuilds actuals and color stops only when the size differs
 * from the last one seen. Changing Orientation or the theme merges the matching resource
 * dictionary and reapplies the template, and Dispose detaches and empties the collections.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Displays progress towards a goal on a geometric line scale.
    /// </summary>
    public class LinearGauge : LinearGaugeBase
    {
        #region Fields (8) 

        /// <summary>
        /// Set to false at the start of OnApplyTemplate and to true only after base template setup
        /// and the license check have finished, just before UpdateVisual.
        /// </summary>
        bool templateApplied;

        /// <summary>
        /// Last size reported by any pointer's SizeChanged. All pointers share it, so a rebuild
        /// happens only when an incoming size differs from the one handled most recently.
        /// </summary>
        Size lastInternalElementSize;

        ColorStopCollection defaultColorStops;

        /// <summary>
        /// The gauge's own range collection, made in the constructor. OnApplyTemplate compares
        /// Ranges against it by reference to tell whether the property still holds this fallback.
        /// </summary>
        LinearRangeCollection defaultRanges;

        /// <summary>
        /// Fallback tick mark collection, handled like defaultRanges.
        /// </summary>
        LinearTickMarkCollection defaultTickMarks;

        /// <summary>
        /// Fallback annotation collection, handled like defaultRanges.
        /// </summary>
        LinearAnnotationCollection defaultAnnotations;

        /// <summary>
        /// Fallback pointer collection, handled like defaultRanges.
        /// </summary>
        LinearPointerCollection defaultPointers;

        /// <summary>
        /// Defaults to Horizontal. Every change runs OnTypeChanged, which merges the resource
        /// dictionary for the new orientation.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty
            = DependencyProperty.Register("Orientation", typeof(Orientation), typeof(LinearGauge),
            new PropertyMetadata(Orientation.Horizontal, OnTypeChanged));

        /// <summary>
        /// Registered with a null default so that metadata shares no collection instance; the
        /// constructor gives each gauge its own collection, and the change callback rewires
        /// collection handlers and item bindings.
        /// </summary>
        public static readonly DependencyProperty RangesProperty
            = DependencyProperty.Register("Ranges", typeof(LinearRangeCollection), typeof(LinearGauge),
            new PropertyMetadata(null, OnRangesChanged));
        
        public static readonly DependencyProperty TickMarksProperty
            = DependencyProperty.Register("TickMarks", typeof(LinearTickMarkCollection), typeof(LinearGauge),
            new PropertyMetadata(null, OnTickMarksChanged));

        public static readonly DependencyProperty AnnotationsProperty
            = DependencyProperty.Register("Annotations", typeof(LinearAnnotationCollection), typeof(LinearGauge),
            new PropertyMetadata(null, OnAnnotationsChanged));

        public static readonly DependencyProperty PointersProperty
            = DependencyProperty.Register("Pointers", typeof(LinearPointerCollection), typeof(LinearGauge),
            new PropertyMetadata(null, OnPointersChanged));

        public static readonly DependencyProperty AnnotationVisibilityProperty
            = DependencyProperty.Register("AnnotationVisibility", typeof(Visibility), typeof(LinearGauge),
            new PropertyMetadata(Visibility.Visible, OnAnnotationVisibilityChanged));

        public static readonly DependencyProperty TickMarkVisibilityProperty
            = DependencyProperty.Register("TickMarkVisibility", typeof(Visibility), typeof(LinearGauge),
            new PropertyMetadata(Visibility.Visible, OnTickMarkVisibilityChanged));

        /// <summary>
        /// Guards Dispose so the collections are detached and emptied at most once.
        /// </summary>
        bool isDisposed;
        #endregion Fields 

        #region Constructors (1) 

        static LinearGauge()
        {
            // Points the default style key at this type, so WPF looks up the theme style keyed by
            // LinearGauge instead of the base class's style.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(LinearGauge), new FrameworkPropertyMetadata(typeof(LinearGauge)));
        }

        public LinearGauge()
        {
            // Each gauge creates its own four collections, so items added to one gauge never show
            // up in another.
            this.defaultRanges = new LinearRangeCollection();
            this.defaultTickMarks = new LinearTickMarkCollection();
            this.defaultAnnotations = new LinearAnnotationCollection();
            this.defaultPointers = new LinearPointerCollection();

            // Assigning through the properties runs the change callbacks, so each fallback
            // collection is subscribed to before any items are added.
            this.Ranges = this.defaultRanges;
            this.TickMarks = this.defaultTickMarks;
            this.Annotations = this.defaultAnnotations;
            this.Pointers = this.defaultPointers;
        }

        #endregion Constructors 

        #region Properties (7) 

        /// <summary>
        /// Gets or sets a value indicating whether the gauge 
        /// is laid out horizontally or vertically.
        /// </summary>
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        /// <summary>
        /// Gets or sets the strips and bars that indicate which 
        /// ranges of the gauge's values are special.
        /// </summary>
        public LinearRangeCollection Ranges
        {
            get { return (LinearRangeCollection)GetValue(RangesProperty); }
            set { SetValue(RangesProperty, value); }
        }
        /// <summary>
        /// Gets or sets the series of marks along the gauge's scale.
        /// </summary>
        public LinearTickMarkCollection TickMarks
        {
            get { return (LinearTickMarkCollection)GetValue(TickMarksProperty); }
            set { SetValue(TickMarksProperty, value); }
        }
        /// <summary>
        /// Gets or sets the titles that describe the
        /// meaning of portions of the gauge.
        /// </summary>
        public LinearAnnotationCollection Annotations
        {
            get { return (LinearAnnotationCollection)GetValue(AnnotationsProperty); }
            set { SetValue(AnnotationsProperty, value); }
        }
        /// <summary>
        /// Gets or sets the collection of visual elements
        /// that indicate values on the scale.
        /// </summary>
        public LinearPointerCollection Pointers
        {
            get { return (LinearPointerCollection)GetValue(PointersProperty); }
            set { SetValue(PointersProperty, value); }
        }
        /// <summary>
        /// Gets or sets a value that indicates whether
        /// the <see cref="Annotations"/> collection is visible.
        /// </summary>
        public Visibility AnnotationVisibility
        {
            get { return (Visibility)GetValue(AnnotationVisibilityProperty); }
            set { SetValue(AnnotationVisibilityProperty, value); }
        }
        /// <summary>
        /// Gets or sets a value that indicates whether
        /// the <see cref="ComponentArt.Win.DataVisualization.Gauges.LinearGauge.TickMarks"/> collection is visible.
        /// </summary>
        public Visibility TickMarkVisibility
        {
            get { return (Visibility)GetValue(TickMarkVisibilityProperty); }
            set { SetValue(TickMarkVisibilityProperty, value); }
        }

        #endregion Properties 

        #region Methods (3) 

        // Public Methods (1) 

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {

            this.templateApplied = false;
            // If Ranges still holds the untouched empty fallback, clearing the local value lets a
            // value from a style setter apply, because a local value outranks style values.
            // ClearValue fires OnRangesChanged, which detaches the handler from the fallback.
            if (this.Ranges == this.defaultRanges && this.defaultRanges.Count == 0)
            {
                ClearValue(RangesProperty);
            }
            // If nothing else supplies a collection, the property is now null, so the fallback is
            // assigned again and rewired. A fallback that already holds items is never cleared.
            if (this.Ranges == null)
            {
                this.Ranges = this.defaultRanges;
            }

            // The same clear-then-restore step as for ranges, here for tick marks.
            if (this.TickMarks == this.defaultTickMarks && this.defaultTickMarks.Count == 0)
            {
                ClearValue(TickMarksProperty);
            }
            if (this.TickMarks == null)
            {
                this.TickMarks = this.defaultTickMarks;
            }

            // The same clear-then-restore step, for annotations.
            if (this.Annotations == this.defaultAnnotations && this.defaultAnnotations.Count == 0)
            {
                ClearValue(AnnotationsProperty);
            }
            if (this.Annotations == null)
            {
                this.Annotations = this.defaultAnnotations;
            }

            // The same clear-then-restore step, for pointers.
            if (this.Pointers == this.defaultPointers && this.defaultPointers.Count == 0)
            {
                ClearValue(PointersProperty);
            }
            if (this.Pointers == null)
            {
                this.Pointers = this.defaultPointers;
            }

            base.OnApplyTemplate();

            Licensing.VerifyLicense(this);

            // Marked as applied only after the collections, base template and license check are
            // settled, so UpdateVisual sees a complete template.
            this.templateApplied = true;
            this.UpdateVisual();
        }

        /// <summary>
        /// Called when a theme is applied to an element.
        /// </summary>
        public override void OnThemeUpdated()
        {
            // After the base theme update, merges the current orientation's resources again and
            // reapplies the template.
            base.OnThemeUpdated();
            this.SetStyle(Orientation);
        }

        // Protected Methods (2) 

        /// <summary>
        /// Gets the default step size from the first pointer that provides a non-zero one.
        /// </summary>
        /// <param name="minimum">The minimum.</param>
        /// <param name="maximum">The maximum.</param>
        /// <returns></returns>
        protected override double GetDefaultStepSize(double minimum, double maximum)
        {
            // Asks the scale for each pointer's step size in collection order and returns the
            // first non-zero result, so results of 0 and then 5 give 5. With no scale, no
            // pointers, or only zero results, the base default is used.
            LinearScale scale = this.Scale;
            LinearPointerCollection pointers = this.Pointers;

            if (scale != null && pointers != null)
            {
                foreach (LinearPointer pointer in pointers)
                {
                    double stepSize = scale.GetStepSize(pointer, minimum, maximum, 1);
                    if (stepSize != 0)
                    {
                        return stepSize;
                    }
                }
            }
            return base.GetDefaultStepSize(minimum, maximum);
        }

        // Private Methods (4) 

        ResourceDictionary mergedOrientationDictionary;

        void SetStyle(Orientation orientation)
        {
            // For example, a Vertical orientation gives the key
            // "ComponentArt_LinearGauge_Vertical".
            string key = "ComponentArt_LinearGauge_" + orientation.ToString();
            if (Resources.Contains(key))
            {
                // An entry under this key that is not a ResourceDictionary is ignored.
                ResourceDictionary styles = Resources[key] as ResourceDictionary;
                if (styles != null)
                {
                    // The entries are copied into a fresh dictionary that replaces the one merged
                    // by the previous call, so the entries of the orientation applied last win.
                    ResourceDictionary copy = new ResourceDictionary();
                    foreach (object obj in styles.Keys)
                        copy.Add(obj, styles[obj]);
                    if (this.mergedOrientationDictionary != null)
                    {
                        Resources.MergedDictionaries.Remove(this.mergedOrientationDictionary);
                    }
                    Resources.MergedDictionaries.Add(copy);
                    this.mergedOrientationDictionary = copy;
                    // Reapplies the template so the newly merged resources take effect.
                    ApplyTemplate();
                }
            }
        }

        /// <summary>
        /// Moves the size handler off the first removed element and onto the first added one.
        /// </summary>
        void FrameworkElement_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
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

        void FrameworkElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A pointer no longer in Pointers, for example after the collection was cleared, drops
            // its handler instead of rebuilding this gauge.
            LinearPointerCollection pointers = this.Pointers;
            if (pointers == null || !pointers.Contains(sender as LinearPointer))
            {
                ((FrameworkElement)sender).SizeChanged -= FrameworkElement_SizeChanged;
                return;
            }

            Size newSize = e.NewSize;
            // Example: a pointer reports 20x10 while the stored size is 0x0, so the size is stored
            // and a rebuild runs. A second 20x10 report from any pointer is then skipped.
            if (newSize != this.lastInternalElementSize)
            {
                this.lastInternalElementSize = newSize;
                this.RebuildActualsAndColorStops();
            }
        }

        static void OnTypeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            // The old orientation is passed along, but the instance handler uses only the new one.
            that.OnOrientationChanged((Orientation)e.OldValue, (Orientation)e.NewValue);
        }

        void OnOrientationChanged(Orientation oldValue, Orientation newValue)
        {
            this.SetStyle(newValue);
        }

        static void OnRangesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            that.OnRangesChanged((LinearRangeCollection)e.OldValue, (LinearRangeCollection)e.NewValue);
        }

        void OnRangesChanged(LinearRangeCollection oldValue, LinearRangeCollection newValue)
        {
            // Detaching from the old collection keeps its later edits from reaching this gauge.
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= this.OnRangesChanged;
            }
            if (newValue != null)
            {
                newValue.CollectionChanged += this.OnRangesChanged;
                // Items already in the new collection are bound here; items added later are bound
                // by the collection-changed handler.
                this.BindRanges(newValue);
            }
        }

        void OnRangesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Assigns the same reference again. The effective value is equal, so the property
            // callback does not rerun, and only items reported as new are bound below.
            Ranges = Ranges;
            if (e.NewItems != null)
            {
                // Only the first entry of NewItems is bound.
                BindRange((LinearRange)e.NewItems[0]);
            }
        }

        void BindRanges(LinearRangeCollection ranges)
        {
            foreach (LinearRange range in ranges)
            {
                this.BindRange(range);
            }
        }

        void BindRange(LinearRange range)
        {
            // A Scale that the range sets or binds itself is left alone; otherwise the range
            // follows the gauge's Scale one way.
            if (!range.IsPropertySetOrHasBinding(LinearRange.ScaleProperty))
            {
                range.CreateBinding(LinearRange.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }
            // Color stops are bound to the gauge when the range has none of its own, or only a
            // default set (IsDefault). Explicit non-default stops are kept.
            if (!range.IsPropertySetOrHasBinding(Range.ColorStopsProperty) || (range.ColorStops != null && range.ColorStops.IsDefault))
            {
                range.CreateBinding(Range.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
        }

        static void OnTickMarksChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            that.OnTickMarksChanged((LinearTickMarkCollection)e.OldValue, (LinearTickMarkCollection)e.NewValue);
        }

        void OnTickMarksChanged(LinearTickMarkCollection oldValue, LinearTickMarkCollection newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= this.OnTickMarksChanged;
            }
            if (newValue != null)
            {
                // Same wiring as for ranges, applied to tick mark groups.
                newValue.CollectionChanged += this.OnTickMarksChanged;
                this.BindTickMarks(newValue);
            }
        }

        void OnTickMarksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.TickMarks = this.TickMarks;
            if (e.NewItems != null)
            {
                BindTickMarkGroup((LinearTickMarkGroup)e.NewItems[0]);
            }
        }

        void BindTickMarks(LinearTickMarkCollection tickmarks)
        {
            foreach (LinearTickMarkGroup tickmarkGroup in tickmarks)
            {
                this.BindTickMarkGroup(tickmarkGroup);
            }
        }

        void BindTickMarkGroup(LinearTickMarkGroup tickmarkGroup)
        {
            // Same rules as BindRange: own Scale and non-default color stops are kept.
            if (!tickmarkGroup.IsPropertySetOrHasBinding(LinearTickMarkGroup.ScaleProperty))
            {
                tickmarkGroup.CreateBinding(LinearTickMarkGroup.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }
            if (!tickmarkGroup.IsPropertySetOrHasBinding(TickMarkGroup.ColorStopsProperty) || (tickmarkGroup.ColorStops != null && tickmarkGroup.ColorStops.IsDefault))
            {
                tickmarkGroup.CreateBinding(TickMarkGroup.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
        }

        static void OnAnnotationsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            that.OnAnnotationsChanged((LinearAnnotationCollection)e.OldValue, (LinearAnnotationCollection)e.NewValue);
        }

        void OnAnnotationsChanged(LinearAnnotationCollection oldValue, LinearAnnotationCollection newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= this.OnAnnotationsChanged;
            }
            if (newValue != null)
            {
                // Same wiring as for ranges, applied to annotation groups.
                newValue.CollectionChanged += this.OnAnnotationsChanged;
                this.BindAnnotations(newValue);
            }
        }

        void OnAnnotationsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Annotations = this.Annotations;
            if (e.NewItems != null)
            {
                BindAnnotationGroup((LinearAnnotationGroup)e.NewItems[0]);
            }
        }

        void BindAnnotations(LinearAnnotationCollection annotations)
        {
            foreach (LinearAnnotationGroup annotationGroup in annotations)
            {
                this.BindAnnotationGroup(annotationGroup);
            }
        }

        void BindAnnotationGroup(LinearAnnotationGroup annotationGroup)
        {
            // Same rules as BindRange, applied to an annotation group.
            if (!annotationGroup.IsPropertySetOrHasBinding(LinearAnnotationGroup.ScaleProperty))
            {
                annotationGroup.CreateBinding(LinearAnnotationGroup.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }
            if (!annotationGroup.IsPropertySetOrHasBinding(AnnotationGroup.ColorStopsProperty) || (annotationGroup.ColorStops != null && annotationGroup.ColorStops.IsDefault))
            {
                annotationGroup.CreateBinding(AnnotationGroup.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
        }

        // Pointers (5) 
        static void OnPointersChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            that.OnPointersChanged((LinearPointerCollection)e.OldValue, (LinearPointerCollection)e.NewValue);
        }

        void OnPointersChanged(LinearPointerCollection oldValue, LinearPointerCollection newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= this.OnPointersChanged;
                foreach (LinearPointer pointer in oldValue)
                {
                    pointer.SizeChanged -= FrameworkElement_SizeChanged;
                }
            }
            if (newValue != null)
            {
                // Same wiring as for ranges; each pointer also gets bindings for value and
                // animation, and a size handler.
                newValue.CollectionChanged += this.OnPointersChanged;
                this.BindPointers(newValue);
            }
        }

        void OnPointersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Pointers = this.Pointers;
            // A removed pointer stops reporting size changes. Only the first removed entry and the
            // first added entry are handled.
            if (e.OldItems != null)
            {
                ((LinearPointer)e.OldItems[0]).SizeChanged -= FrameworkElement_SizeChanged;
            }
            if (e.NewItems != null)
            {
                BindPointer((LinearPointer)e.NewItems[0]);
            }
        }

        void BindPointers(LinearPointerCollection pointers)
        {
            foreach (LinearPointer pointer in pointers)
            {
                this.BindPointer(pointer);
            }
        }

        void BindPointer(LinearPointer pointer)
        {
            // Each binding is created only when the pointer neither sets nor binds that property,
            // so values given on the pointer win. A pointer with no Value of its own shows the
            // gauge's Value.
            if (!pointer.IsPropertySetOrHasBinding(LinearPointer.ScaleProperty))
            {
                pointer.CreateBinding(LinearPointer.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }
            if (!pointer.IsPropertySetOrHasBinding(Pointer.EnableAnimationProperty))
            {
                pointer.CreateBinding(Pointer.EnableAnimationProperty, this, "EnableAnimation", BindingMode.OneWay);
            }
            if (!pointer.IsPropertySetOrHasBinding(Pointer.EnableAnimationOnLoadProperty))
            {
                pointer.CreateBinding(Pointer.EnableAnimationOnLoadProperty, this, "EnableAnimationOnLoad", BindingMode.OneWay);
            }
            if (!pointer.IsPropertySetOrHasBinding(Pointer.ValueProperty))
            {
                pointer.CreateBinding(Pointer.ValueProperty, this, "Value", BindingMode.OneWay);
            }
            // Color stops follow the same rule as for ranges: none of their own, or a default set,
            // means they are bound to the gauge.
            if (!pointer.IsPropertySetOrHasBinding(Pointer.ColorStopsProperty) || (pointer.ColorStops != null && pointer.ColorStops.IsDefault))
            {
                pointer.CreateBinding(Pointer.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
            // Removing the handler before adding it keeps exactly one subscription when a pointer
            // is bound more than once, for example when its collection is assigned again.
            pointer.SizeChanged -= FrameworkElement_SizeChanged;
            pointer.SizeChanged += FrameworkElement_SizeChanged;
        }

        static void OnAnnotationVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            that.OnAnnotationVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
        }

        void OnAnnotationVisibilityChanged(Visibility oldValue, Visibility newValue)
        {
        }

        static void OnTickMarkVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            LinearGauge that = (LinearGauge)o;
            that.OnTickMarkVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
        }

        void OnTickMarkVisibilityChanged(Visibility oldValue, Visibility newValue)
        {
        }

        protected override void Dispose(bool isDisposing)
        {
            // Repeat calls skip the cleanup but still reach base.Dispose.
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                // The collections are touched only when called with isDisposing true.
                if (isDisposing)
                {
                    {
                        var elements = this.Ranges;
                        // Clearing the property first runs the change callback, which detaches
                        // this gauge from the collection, so the Clear below reaches no handler of
                        // this gauge.
                        this.ClearValue(RangesProperty);
                        if (elements != null)
                        {
                            elements.Clear();
                        }
                    } 
                    {
                        var elements = this.TickMarks;
                        this.ClearValue(TickMarksProperty);
                        if (elements != null)
                        {
                            elements.Clear();
                        }
                    } 
                    {
                        var elements = this.Annotations;
                        this.ClearValue(AnnotationsProperty);
                        if (elements != null)
                        {
                            elements.Clear();
                        }
                    } 
                    {
                        var elements = this.Pointers;
                        this.ClearValue(PointersProperty);
                        if (elements != null)
                        {
                            elements.Clear();
                        }
                    } 
                }
            }
            // Always runs, whether or not this call did the cleanup.
            base.Dispose(isDisposing);
        }
        #endregion Methods 
    }
}
