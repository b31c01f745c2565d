/*
 * Assembles a radial gauge from four item collections: ranges, tick mark groups, annotation groups
 * and pointers. It wires each item to the gauge's shared settings. Whenever a collection is
 * assigned, or an item is added to one, the item is bound one-way to the gauge's Scale and
 * ColorStops, and pointers also to Value and the animation flags. Any property the item already
 * sets or binds itself is left untouched. Pointer size changes trigger a rebuild of actuals and
 * color stops. The Type property and theme updates merge a matching resource dictionary and
 * reapply the template.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Data;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    /// <summary>
    /// Represents a radial gauge.
    /// </summary>
    public class RadialGauge : RadialGaugeBase
    {
        private bool templateApplied;
        /// <summary>
        /// Shared by all pointers. A rebuild runs only when a reported size differs from the last
        /// one seen, not once per pointer.
        /// </summary>
        private Size lastInternalElementSize;
        /// <summary>
        /// Not assigned in this class. The other four default collections are created in the
        /// constructor.
        /// </summary>
        private ColorStopCollection defaultColorStops;
        /// <summary>
        /// Empty collections created per instance in the constructor. OnApplyTemplate compares the
        /// current values against them to detect collections that are still the untouched defaults.
        /// </summary>
        private RadialRangeCollection defaultRanges;
        private RadialTickMarkCollection defaultTickMarks;
        private RadialAnnotationCollection defaultAnnotations;
        private RadialPointerCollection defaultPointers;

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.Type"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(
            "Type",
            typeof(RadialGaugeType),
            typeof(RadialGauge),
            new PropertyMetadata(RadialGaugeType.Circular, OnTypeChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.Ranges"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty RangesProperty = DependencyProperty.Register(
            "Ranges",
            typeof(RadialRangeCollection),
            typeof(RadialGauge),
            new PropertyMetadata(null, OnRangesChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.TickMarks"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TickMarksProperty = DependencyProperty.Register(
            "TickMarks",
            typeof(RadialTickMarkCollection),
            typeof(RadialGauge),
            new PropertyMetadata(null, OnTickMarksChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.Annotations"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AnnotationsProperty = DependencyProperty.Register(
            "Annotations",
            typeof(RadialAnnotationCollection),
            typeof(RadialGauge),
            new PropertyMetadata(null, OnAnnotationsChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.Pointers"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty PointersProperty = DependencyProperty.Register(
            "Pointers",
            typeof(RadialPointerCollection),
            typeof(RadialGauge),
            new PropertyMetadata(null, OnPointersChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.AnnotationVisibility"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty AnnotationVisibilityProperty = DependencyProperty.Register(
            "AnnotationVisibility",
            typeof(Visibility),
            typeof(RadialGauge),
            new PropertyMetadata(Visibility.Visible, OnAnnotationVisibilityChanged));

        /// <summary>
        /// Identifies the <seealso cref="RadialGauge.TickMarkVisibility"/> dependency property.
        /// </summary>
        public static readonly DependencyProperty TickMarkVisibilityProperty = DependencyProperty.Register(
            "TickMarkVisibility",
            typeof(Visibility),
            typeof(RadialGauge),
            new PropertyMetadata(Visibility.Visible, OnTickMarkVisibilityChanged));

        /// <summary>
        /// Initializes the RadialGauge class.
        /// </summary>
        static RadialGauge()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(RadialGauge),
                new FrameworkPropertyMetadata(typeof(RadialGauge)));
        }

        /// <summary>
        /// Initializes a new instance of the RadialGauge class.
        /// </summary>
        public RadialGauge()
        {
            // Giving each instance its own collections means items declared in markup are added
            // here rather than to a shared instance.
            defaultRanges = new RadialRangeCollection();
            defaultTickMarks = new RadialTickMarkCollection();
            defaultAnnotations = new RadialAnnotationCollection();
            defaultPointers = new RadialPointerCollection();
            // Each assignment raises the matching changed callback, which subscribes to the
            // collection and binds the items it holds.
            Ranges = defaultRanges;
            TickMarks = defaultTickMarks;
            Annotations = defaultAnnotations;
            Pointers = defaultPointers;
        }

        /// <summary>
        /// Gets or sets the type of the gauge.
        /// </summary>
        public RadialGaugeType Type
        {
            get
            {
                return (RadialGaugeType)GetValue(TypeProperty);
            }
            
            set
            {
                SetValue(TypeProperty, value);
            }
        }

        private static void OnTypeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnTypeChanged((RadialGaugeType)e.OldValue, (RadialGaugeType)e.NewValue);
        }

        private void OnTypeChanged(RadialGaugeType oldValue, RadialGaugeType newValue)
        {
            // Every change to Type replaces the merged resource dictionary for the type.
            SetStyle(newValue);
        }

        /// <summary>
        /// Gets or sets the ranges visualized by the gauge.
        /// </summary>
        public RadialRangeCollection Ranges
        {
            get
            {
                return (RadialRangeCollection)GetValue(RangesProperty);
            }
            
            set
            {
                SetValue(RangesProperty, value);
            }
        }

        private static void OnRangesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnRangesChanged((RadialRangeCollection)e.OldValue, (RadialRangeCollection)e.NewValue);
        }

        private void OnRangesChanged(RadialRangeCollection oldValue, RadialRangeCollection newValue)
        {
            // Detaching the old collection stops it from rebinding items into this gauge after it
            // has been replaced.
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= OnRangesChanged;
            }

            if (newValue != null)
            {
                newValue.CollectionChanged += OnRangesChanged;
                // Items already in the new collection are bound at once. Items added later are
                // bound by the CollectionChanged handler.
                BindRanges(newValue);
            }
        }

        private void OnRangesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Ranges = Ranges; // invalidate
            // Only the first new item is bound. Removed ranges keep the bindings they were given.
            if (e.NewItems != null)
            {
                BindRange((RadialRange)e.NewItems[0]);
            }
        }

        private void BindRanges(RadialRangeCollection ranges)
        {
            foreach (RadialRange r in ranges)
            {
                BindRange(r);
            }
        }

        private void BindRange(RadialRange range)
        {
            // A range that sets or binds its own Scale keeps it. Otherwise it follows the gauge's
            // Scale.
            if (!range.IsPropertySetOrHasBinding(RadialRange.ScaleProperty))
            {
                // bind scale
                range.CreateBinding(RadialRange.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }

            // ColorStops is bound to the gauge if the range has none of its own, or if the
            // collection it holds reports IsDefault. That way default stops are replaced by the
            // gauge's.
            if (!range.IsPropertySetOrHasBinding(RadialRange.ColorStopsProperty) ||
                (range.ColorStops != null && range.ColorStops.IsDefault))
            {
                range.CreateBinding(RadialRange.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
        }

        /// <summary>
        /// Gets or sets the tickmarks visualized by the gauge.
        /// </summary>
        public RadialTickMarkCollection TickMarks
        {
            get
            {
                return (RadialTickMarkCollection)GetValue(TickMarksProperty);
            }
            
            set
            {
                SetValue(TickMarksProperty, value);
            }
        }

        private static void OnTickMarksChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnTickMarksChanged((RadialTickMarkCollection)e.OldValue, (RadialTickMarkCollection)e.NewValue);
        }

        private void OnTickMarksChanged(RadialTickMarkCollection oldValue, RadialTickMarkCollection newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= OnTickMarksChanged;
            }

            if (newValue != null)
            {
                newValue.CollectionChanged += OnTickMarksChanged;
                BindTickMarks(newValue);
            }
        }

        private void OnTickMarksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            TickMarks = TickMarks; // invalidate
            if (e.NewItems != null)
            {
                BindTickMarkGroup((RadialTickMarkGroup)e.NewItems[0]);
            }
        }

        private void BindTickMarks(RadialTickMarkCollection tickmarks)
        {
            foreach (RadialTickMarkGroup tg in tickmarks)
            {
                BindTickMarkGroup(tg);
            }
        }

        private void BindTickMarkGroup(RadialTickMarkGroup tickmarkGroup)
        {
            // A group with its own Scale keeps it. Otherwise it draws against the gauge's Scale.
            if (!tickmarkGroup.IsPropertySetOrHasBinding(RadialTickMarkGroup.ScaleProperty))
            {
                // bind scale
                tickmarkGroup.CreateBinding(RadialTickMarkGroup.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }

            // The same rule as for ranges: bind unless the group has its own stops that are not
            // marked IsDefault.
            if (!tickmarkGroup.IsPropertySetOrHasBinding(RadialTickMarkGroup.ColorStopsProperty) ||
                (tickmarkGroup.ColorStops != null && tickmarkGroup.ColorStops.IsDefault))
            {
                tickmarkGroup.CreateBinding(RadialTickMarkGroup.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
        }

        /// <summary>
        /// Gets or sets the annotations visualized by the gauge.
        /// </summary>
        public RadialAnnotationCollection Annotations
        {
            get
            {
                return (RadialAnnotationCollection)GetValue(AnnotationsProperty);
            }
            
            set
            {
                SetValue(AnnotationsProperty, value);
            }
        }

        private static void OnAnnotationsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnAnnotationsChanged((RadialAnnotationCollection)e.OldValue, (RadialAnnotationCollection)e.NewValue);
        }

        private void OnAnnotationsChanged(RadialAnnotationCollection oldValue, RadialAnnotationCollection newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= OnAnnotationsChanged;
            }

            if (newValue != null)
            {
                newValue.CollectionChanged += OnAnnotationsChanged;
                BindAnnotations(newValue);
            }
        }

        private void OnAnnotationsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Annotations = Annotations; // invalidate
            if (e.NewItems != null)
            {
                BindAnnotationGroup((RadialAnnotationGroup)e.NewItems[0]);
            }
        }

        private void BindAnnotations(RadialAnnotationCollection annotations)
        {
            foreach (RadialAnnotationGroup ag in annotations)
            {
                BindAnnotationGroup(ag);
            }
        }

        private void BindAnnotationGroup(RadialAnnotationGroup annotationGroup)
        {
            // A group with its own Scale keeps it. Otherwise it is placed against the gauge's
            // Scale.
            if (!annotationGroup.IsPropertySetOrHasBinding(RadialAnnotationGroup.ScaleProperty))
            {
                // bind scale
                annotationGroup.CreateBinding(RadialAnnotationGroup.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }

            // The same rule as for ranges: bind unless the group has its own stops that are not
            // marked IsDefault.
            if (!annotationGroup.IsPropertySetOrHasBinding(RadialAnnotationGroup.ColorStopsProperty) ||
                (annotationGroup.ColorStops != null && annotationGroup.ColorStops.IsDefault))
            {
                annotationGroup.CreateBinding(RadialAnnotationGroup.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }
        }

        /// <summary>
        /// Gets or sets the pointers visualized by the gauge.
        /// </summary>
        public RadialPointerCollection Pointers
        {
            get
            {
                return (RadialPointerCollection)GetValue(PointersProperty);
            }
            
            set
            {
                SetValue(PointersProperty, value);
            }
        }

        private static void OnPointersChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnPointersChanged((RadialPointerCollection)e.OldValue, (RadialPointerCollection)e.NewValue);
        }

        private void OnPointersChanged(RadialPointerCollection oldValue, RadialPointerCollection newValue)
        {
            if (oldValue != null)
            {
                oldValue.CollectionChanged -= OnPointersChanged;
                foreach (RadialPointer p in oldValue)
                {
                    p.SizeChanged -= FrameworkElement_SizeChanged;
                }
            }

            if (newValue != null)
            {
                newValue.CollectionChanged += OnPointersChanged;
                BindPointers(newValue);
            }
        }

        private void OnPointersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Pointers = Pointers; // invalidate
            // A removed pointer's size handler is detached, so its later resizes no longer trigger
            // rebuilds on this gauge.
            if (e.OldItems != null)
            {
                foreach (RadialPointer p in e.OldItems)
                {
                    p.SizeChanged -= FrameworkElement_SizeChanged;
                }
            }

            if (e.NewItems != null)
            {
                BindPointer((RadialPointer)e.NewItems[0]);
            }
        }

        private void BindPointers(RadialPointerCollection pointers)
        {
            foreach (RadialPointer p in pointers)
            {
                BindPointer(p);
            }
        }

        private void BindPointer(RadialPointer pointer)
        {
            if (!pointer.IsPropertySetOrHasBinding(RadialPointer.ScaleProperty))
            {
                pointer.CreateBinding(RadialPointer.ScaleProperty, this, "Scale", BindingMode.OneWay);
            }

            // The pointer inherits the gauge's animation setting unless it sets or binds its own.
            if (!pointer.IsPropertySetOrHasBinding(Pointer.EnableAnimationProperty))
            {
                pointer.CreateBinding(Pointer.EnableAnimationProperty, this, "EnableAnimation", BindingMode.OneWay);
            }

            if (!pointer.IsPropertySetOrHasBinding(Pointer.EnableAnimationOnLoadProperty))
            {
                pointer.CreateBinding(Pointer.EnableAnimationOnLoadProperty, this, "EnableAnimationOnLoad", BindingMode.OneWay);
            }

            // This is what makes a pointer follow the gauge's Value by default. A pointer with its
            // own Value or Value binding shows that instead.
            if (!pointer.IsPropertySetOrHasBinding(Pointer.ValueProperty))
            {
                pointer.CreateBinding(Pointer.ValueProperty, this, "Value", BindingMode.OneWay);
            }

            // The same rule as for ranges: bind unless the pointer has its own stops that are not
            // marked IsDefault.
            if (!pointer.IsPropertySetOrHasBinding(Pointer.ColorStopsProperty) ||
                (pointer.ColorStops != null && pointer.ColorStops.IsDefault))
            {
                pointer.CreateBinding(Pointer.ColorStopsProperty, this, "ColorStops", BindingMode.OneWay);
            }

            // Removing the handler before adding it keeps exactly one subscription. Otherwise a
            // pointer bound twice, for example after its collection is reassigned, would fire the
            // handler twice per resize.
            pointer.SizeChanged -= FrameworkElement_SizeChanged;
            pointer.SizeChanged += FrameworkElement_SizeChanged;
        }

        /// <summary>
        /// Gets or sets the visibility of the annotations.
        /// </summary>
        public Visibility AnnotationVisibility
        {
            get
            {
                return (Visibility)GetValue(AnnotationVisibilityProperty);
            }

            set
            {
                SetValue(AnnotationVisibilityProperty, value);
            }
        }

        private static void OnAnnotationVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnAnnotationVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
        }

        private void OnAnnotationVisibilityChanged(Visibility oldValue, Visibility newValue)
        {
        }

        /// <summary>
        /// Gets or sets the visibility of the tickmarks.
        /// </summary>
        public Visibility TickMarkVisibility
        {
            get
            {
                return (Visibility)GetValue(TickMarkVisibilityProperty);
            }

            set
            {
                SetValue(TickMarkVisibilityProperty, value);
            }
        }

        private static void OnTickMarkVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            RadialGauge gauge = (RadialGauge)o;
            gauge.OnTickMarkVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
        }

        private void OnTickMarkVisibilityChanged(Visibility oldValue, Visibility newValue)
        {
        }

        /// <summary>
        /// Called after the control template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // remove the default collection due to failed binding
            this.templateApplied = false;
            // A locally set default collection outranks style setters and bindings. Clearing it
            // while still empty lets a collection supplied by a style or binding take effect. If
            // nothing supplies one, the value becomes null and the default is reattached just
            // below, which raises the changed callback again and rebinds.
            if (this.Ranges == this.defaultRanges && this.defaultRanges.Count == 0)
            {
                this.ClearValue(RangesProperty);
            }

            if (this.Ranges == null)
            {
                this.Ranges = this.defaultRanges;
            }

            // The same reset for tick marks: an empty default gives way to any style-supplied
            // collection.
            if (this.TickMarks == this.defaultTickMarks && this.defaultTickMarks.Count == 0)
            {
                this.ClearValue(TickMarksProperty);
            }

            if (this.TickMarks == null)
            {
                this.TickMarks = this.defaultTickMarks;
            }

            // The same reset for annotations.
            if (this.Annotations == this.defaultAnnotations && this.defaultAnnotations.Count == 0)
            {
                this.ClearValue(AnnotationsProperty);
            }

            if (this.Annotations == null)
            {
                this.Annotations = this.defaultAnnotations;
            }

            // The same reset for pointers. A default that already holds items is kept as it is.
            if (this.Pointers == this.defaultPointers && this.defaultPointers.Count == 0)
            {
                this.ClearValue(PointersProperty);
            }

            if (this.Pointers == null)
            {
                this.Pointers = this.defaultPointers;
            }

            // The collection values are settled before base.OnApplyTemplate runs, so the base
            // class sees the final collections.
            base.OnApplyTemplate();
            Licensing.VerifyLicense(this);
            // Set only after the base work, so the closing UpdateVisual runs with everything in
            // place.
            this.templateApplied = true;
            this.UpdateVisual();
        }

        /// <summary>
        /// Called after theme has been updated.
        /// </summary>
        public override void OnThemeUpdated()
        {
            base.OnThemeUpdated();
            // The theme change may have replaced resources, so the style for the current Type is
            // merged again.
            SetStyle(Type);
        }

        /// <summary>
        /// Gets the default step size of the gauge.
        /// </summary>
        /// <param name="minimum">The minimum value.</param>
        /// <param name="maximum">The maximum value.</param>
        /// <returns>A default step size if possible.</returns>
        protected override double GetDefaultStepSize(double minimum, double maximum)
        {
            RadialScale scale = Scale;
            RadialPointerCollection pointers = Pointers;
            if (scale != null && pointers != null)
            {
                // The first pointer for which the scale reports a non-zero step size decides the
                // result. For example, if the first pointer gets 0 and the second gets 5, the
                // method returns 5. With no scale, no pointers, or all zeros, the base default is
                // used.
                foreach (RadialPointer p in pointers)
                {
                    double d = scale.GetStepSize(p, minimum, maximum, 1.0);
                    if (d != 0)
                    {
                        return d;
                    }
                }
            }

            return base.GetDefaultStepSize(minimum, maximum);
        }

        private bool isDisposed;

        /// <summary>
        /// Called when the gauge is disposed.
        /// </summary>
        /// <param name="isDisposing">If true, the object is currently being disposed and native and managed references may be released.</param>
        protected override void Dispose(bool isDisposing)
        {
            // The flag makes repeated Dispose calls harmless. The base Dispose still runs on every
            // call.
            if (!isDisposed)
            {
                isDisposed = true;

                if (isDisposing)
                {
                    // Each collection is captured, then the property is cleared, which detaches
                    // the gauge's CollectionChanged handler. Only then is the collection emptied,
                    // so clearing it triggers no rebinding on this gauge.
                    RadialRangeCollection ranges = Ranges;
                    this.ClearValue(RangesProperty);
                    if (ranges != null)
                    {
                        ranges.Clear();
                    }

                    RadialTickMarkCollection tickMarks = TickMarks;
                    this.ClearValue(TickMarksProperty);
                    if (tickMarks != null)
                    {
                        tickMarks.Clear();
                    }

                    RadialAnnotationCollection annotations = Annotations;
                    this.ClearValue(AnnotationsProperty);
                    if (annotations != null)
                    {
                        annotations.Clear();
                    }

                    RadialPointerCollection pointers = Pointers;
                    this.ClearValue(PointersProperty);
                    if (pointers != null)
                    {
                        pointers.Clear();
                    }
                }
            }

            base.Dispose(isDisposing);
        }

        private ResourceDictionary mergedTypeDictionary;

        private void SetStyle(RadialGaugeType type)
        {
            // The resource key is a fixed prefix followed by the enum name of the type. A missing
            // key, or a resource that is not a ResourceDictionary, leaves the gauge unchanged.
            string s = "ComponentArt_RadialGauge_" + type.ToString();
            if (Resources.Contains(s))
            {
                ResourceDictionary d = Resources[s] as ResourceDictionary;
                if (d != null)
                {
                    // The entries are copied into a new dictionary, and that copy is what gets
                    // merged.
                    ResourceDictionary d2 = new ResourceDictionary();
                    foreach (object o in d.Keys)
                    {
                        d2.Add(o, d[o]);
                    }
                    // In WPF, later merged dictionaries take precedence in resource lookup, so the
                    // most recently chosen type's entries win. Each call replaces the dictionary
                    // merged by the previous call.
                    if (mergedTypeDictionary != null)
                    {
                        Resources.MergedDictionaries.Remove(mergedTypeDictionary);
                    }
                    Resources.MergedDictionaries.Add(d2);
                    mergedTypeDictionary = d2;
                    ApplyTemplate();
                }
            }
        }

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

        /// <summary>
        /// Only SizeChanged subscriptions made in BindPointer reach this handler.
        /// </summary>
        private void FrameworkElement_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            RadialPointerCollection pointers = Pointers;
            if (pointers == null || !pointers.Cast<object>().Contains(sender))
            {
                ((FrameworkElement)sender).SizeChanged -= FrameworkElement_SizeChanged;
                return;
            }

            Size s = e.NewSize;
            // Resizes that repeat the last reported size are skipped. For example, two pointers
            // both changing to 200×200 cause a single rebuild.
            if (s != lastInternalElementSize)
            {
                lastInternalElementSize = s;
                RebuildActualsAndColorStops();
            }
        }
    }

    /// <summary>
    /// Represents a collection of RadialRange objects.
    /// </summary>
    public class RadialRangeCollection : FrameworkElementCollection<RadialRange>
    {
        /// <summary>
        /// Initializes a new instance of the RadialRangeCollection class.
        /// </summary>
        public RadialRangeCollection() : base()
        {
        }
    }

    /// <summary>
    /// Represents a collection of RadialTickMarkGroup objects.
    /// </summary>
    public class RadialTickMarkCollection : FrameworkElementCollection<RadialTickMarkGroup>
    {
        /// <summary>
        /// Initializes a new instance of the RadialTickMarkCollection class.
        /// </summary>
        public RadialTickMarkCollection() : base()
        {
        }
    }

    /// <summary>
    /// Represents a collection of RadialAnnotationGroup objects.
    /// </summary>
    public class RadialAnnotationCollection : FrameworkElementCollection<RadialAnnotationGroup>
    {
        /// <summary>
        /// Initializes a new instance of the RadialAnnotationCollection class.
        /// </summary>
        public RadialAnnotationCollection() : base()
        {
        }
    }

    /// <summary>
    /// Represents a collection of RadialPointer objects.
    /// </summary>
    public class RadialPointerCollection : FrameworkElementCollection<RadialPointer>
    {
        /// <summary>
        /// Initializes a new instance of the RadialPointerCollection class.
        /// </summary>
        public RadialPointerCollection() : base()
        {
        }
    }
}
