/*
 * Implements a time-period picker element: a row of preset tiles on the left and a TimeNavigator
 * with a small background chart filling the remaining grid columns. Data arrives through the
 * computing engine. ConnectToDataProvider defines the MainSeries and MicrochartDataSource inputs,
 * the MainSeries setter sets the navigator's full range from the data and picks an initial
 * selection, and Evaluate fills the background chart and enables layout. Every selection change
 * flows back out through UpdateDataProvider into the TimeRange and TimeUnit properties, which push
 * values to output connection points and to the engine's global time range and unit. Presets are
 * rebuilt whenever levels, preset flags, culture, context or data range change, and are reused by
 * id so tiles keep their view models.
 */
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using ComponentArt.Win.DataVisualization.TimeNavigator;
using ComponentArt.Win.DataVisualization.Utils;
using Velrania.Data;
using Velrania.Runtime;
using Parts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml;
using TimeRange = ComponentArt.Win.DataVisualization.Data.TimeRange;

namespace Velrania.Gallery
{
    public sealed partial class SimpleTimeNavigator : GalleryElementBase, IAccentElement, IDashboardStyleElement, ITimeFilterElement, ITimeContextElement, ICanEvaluate
    {
        /// <summary>
        /// Attribute names under which the four RangeStops values are written by
        /// SerializeProperties and read back by DeserializeProperties; both sides use these same
        /// constants, so the stops round-trip.
        /// </summary>
        private const string MinimumRangeStopAttribute = "MinimumRangeStop";
        private const string MaximumRangeStopAttribute = "MaximumRangeStop";
        private const string NeutralStartRangeStopAttribute = "NeutralStartRangeStop";
        private const string NeutralEndRangeStopAttribute = "NeutralEndRangeStop";

        #region Dependency Properties

        /// <summary>
        /// TimeLevels is a flags value; UpdateTimeLevels turns it into TimeUnit flags on
        /// TimeContext.Levels, and a change also rebuilds presets unless the data provider is
        /// deserializing.
        /// </summary>
        public static readonly DependencyProperty TimeLevelsProperty = DependencyProperty.Register("TimeLevels", typeof(TimeLevel), typeof(SimpleTimeNavigator), new PropertyMetadata(TimeLevel.None, OnTimeLevelsChanged));
        public static readonly DependencyProperty TimeRangePresetsProperty = DependencyProperty.Register("TimeRangePresets", typeof(TimeRangePreset), typeof(SimpleTimeNavigator), new PropertyMetadata(TimeRangePreset.None, OnTimeRangePresetsChanged));
        /// <summary>
        /// DefaultTimeRangePreset is cast to TimeRangePreset in UpdateDefaultTimeRangePreset and
        /// parsed from preset ids, so its values are treated as TimeRangePreset flags; it picks the
        /// preset used when no saved state exists.
        /// </summary>
        public static readonly DependencyProperty DefaultTimeRangePresetProperty = DependencyProperty.Register("DefaultTimeRangePreset", typeof(DefaultTimeRangePreset), typeof(SimpleTimeNavigator), new PropertyMetadata(DefaultTimeRangePreset.None, OnDefaultTimeRangePresetChanged));
        public static readonly DependencyProperty AccentProperty = DependencyProperty.Register("Accent", typeof(bool), typeof(SimpleTimeNavigator), new PropertyMetadata(false, OnAccentPropertyChanged));
        public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register("NumberFormat", typeof(NumberFormat), typeof(SimpleTimeNavigator), new PropertyMetadata(NumberFormat.Percent, OnNumberFormatChanged));
        public static readonly DependencyProperty AdjustYRangeToValuesProperty = DependencyProperty.Register("AdjustYRangeToValues", typeof(bool), typeof(SimpleTimeNavigator), new PropertyMetadata(false, OnAdjustYRangeToValuesChanged));
        public static readonly DependencyProperty TimeRangeVisualizationProperty = DependencyProperty.Register("TimeRangeVisualization", typeof(TimeRangeVisualization), typeof(SimpleTimeNavigator), new PropertyMetadata(TimeRangeVisualization.Bar, OnTimeRangeVisualizationChanged));
        public static readonly DependencyProperty ShowComparisonDeltaProperty = DependencyProperty.Register("ShowComparisonDelta", typeof(bool), typeof(SimpleTimeNavigator), new PropertyMetadata(false, OnShowComparisonDeltaChanged));
        public static readonly DependencyProperty ValueOrientationProperty = DependencyProperty.Register("ValueOrientation", typeof(ValueOrientation), typeof(SimpleTimeNavigator), new PropertyMetadata(ValueOrientation.Standard, OnValueOrientationChanged));
        /// <summary>
        /// The metadata default is null, but the constructor assigns DefaultRangeStops before
        /// anything reads it; OnRangeStopsChanged and OnValueOrientationChanged dereference the
        /// current value.
        /// </summary>
        public static readonly DependencyProperty RangeStopsProperty = DependencyProperty.Register("RangeStops", typeof(RangeStops), typeof(SimpleTimeNavigator), new PropertyMetadata(null, OnRangeStopsChanged));
        public static readonly DependencyProperty DashboardStyleProperty = DependencyProperty.Register("DashboardStyle", typeof(DashboardStyle), typeof(SimpleTimeNavigator), new PropertyMetadata(null, OnDashboardStyleChanged));
        public static readonly DependencyProperty ChartDataSourceProperty = DependencyProperty.Register("ChartDataSource", typeof(System.Collections.IEnumerable), typeof(SimpleTimeNavigator), new PropertyMetadata(null, OnChartDataSourceChanged));
        public static readonly DependencyProperty TimeContextProperty = DependencyProperty.Register("TimeContext", typeof(TimeContext), typeof(SimpleTimeNavigator), new PropertyMetadata(null, OnTimeContextChanged));
        /// <summary>
        /// Private mirror of TimeNav.ActualItemTimeUnit, kept in sync by the one-way binding set in
        /// the constructor; its change handler feeds the microchart unit input point, and
        /// GetDashboardParameterValue reports it as the TimeUnit parameter.
        /// </summary>
        private static readonly DependencyProperty ItemTimeUnitProperty = DependencyProperty.Register("ItemTimeUnit", typeof(TimeUnit), typeof(SimpleTimeNavigator), new PropertyMetadata(TimeUnit.Unspecified, OnItemTimeUnitChanged));

        /// <summary>
        /// Cleared by the first ProcessSeriesDataSource pass that sets the navigator's range, so
        /// the default viewport and selection are applied only once per element; the saved-state
        /// path clears it as well.
        /// </summary>
        private bool initialDataSource = true;
        /// <summary>
        /// While true, the next TimeNav.ItemTimeUnitChanged event publishes the selection through
        /// UpdateDataProvider and then clears the flag; SetState sets it again so a restored custom
        /// selection is published once more.
        /// </summary>
        private bool initialTimeUnitChanged = true;


        #endregion Dependency Properties

        #region Construction and Initialization

        /// <summary>
        /// Parameters exposed to other elements. Their names are the same keys SetState reads from
        /// a state dictionary, and GetDashboardParameterValue matches requests against these names
        /// rather than against object identity.
        /// </summary>
        private DashboardParameter timeStart = new DashboardParameter("SelectedStartTime", GenericTableParameterKind.DateTime, "", "");
        private DashboardParameter timeEnd = new DashboardParameter("SelectedEndTime", GenericTableParameterKind.DateTime, "", "");
        private DashboardParameter wpStart = new DashboardParameter("ViewportStartTime", GenericTableParameterKind.DateTime, "", "");
        private DashboardParameter wpEnd = new DashboardParameter("ViewportEndTime", GenericTableParameterKind.DateTime, "", "");
        private DashboardParameter timeUnitPar = new DashboardParameter("TimeUnit", GenericTableParameterKind.String, "", "");

        /// <summary>
        /// Order matters here: TimeContext is assigned before TimeLevels because
        /// OnTimeLevelsChanged calls UpdateTimeLevels, which writes TimeContext.Levels, and
        /// RangeStops is assigned before ValueOrientation handling can read it. Preset flag changes
        /// made here only build presets if DataProvider is already set and not deserializing;
        /// otherwise they are built later from Loaded, a language change or incoming data.
        /// </summary>
        public SimpleTimeNavigator()
        {
            InitializeComponent();

            this.Loaded += SimpleTimeNavigator_Loaded;
            this.Unloaded += SimpleTimeNavigator_Unloaded;
            this.SizeChanged += SimpleTimeNavigator_SizeChanged;

            // A fresh GUID per instance gives this element's preset tiles a GroupName that no
            // other instance uses.
            presetGroupName = Guid.NewGuid().ToString();
            presets = new List<Preset>();
            presetTiles = new List<DashboardTile>();
            // Starts with a null language; OnLanguageChanged replaces it once Language is set, and
            // GetOrCreatePreset uses it for every preset's DisplayName.
            languageHelper = new LanguageHelper(null);

            // Each read of DefaultRangeStops builds a new object, so this instance owns its stops
            // and the in-place edits in DeserializeProperties affect no other navigator.
            this.RangeStops = DefaultRangeStops;
            this.TimeContext = new TimeContext();
            this.TimeLevels = TimeLevel.Years | TimeLevel.Months; // default
            this.TimeRangePresets = TimeRangePreset.All | TimeRangePreset.LastYear | TimeRangePreset.Last6Months | TimeRangePreset.LastQuarter;
            this.ZIndex = 1000; // make time navigators render on top by default

            // keep datacontext around
            (Resources["SimpleTimeNavigatorProxy"] as Grid).Tag = this.DataContext;

            // Hook up events
            TimeNav.TimeContext = this.TimeContext;
            // ItemTimeUnitChanged matters only once per data load, as governed by
            // initialTimeUnitChanged; SelectedTimeRangeChanged publishes every change of the
            // selection, whether from the user or from code.
            TimeNav.ItemTimeUnitChanged += TimeNav_ItemTimeUnitChanged;
            TimeNav.SelectedTimeRangeChanged += TimeNav_SelectedTimeRangeChanged;

            // One-way binding from the inner navigator's actual item unit to the private
            // ItemTimeUnit property; Dispose clears it again.
            SetBinding(ItemTimeUnitProperty, new Binding()
            {
                Path = new PropertyPath("ActualItemTimeUnit"),
                Source = TimeNav,
            });

        }

        #endregion

        #region Properties

        /// <summary>
        /// Null when the DataContext is not a SimpleTimeNavigatorViewModel, in which case the
        /// property handlers below skip their view-model updates.
        /// </summary>
        private SimpleTimeNavigatorViewModel ViewModel
        {
            get
            {
                return this.DataContext as SimpleTimeNavigatorViewModel;
            }
        }

        /// <summary>
        /// Seeds the view model with the current values; afterwards OnNumberFormatChanged,
        /// OnValueOrientationChanged and OnRangeStopsChanged keep it in step.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            return new SimpleTimeNavigatorViewModel() { NumberFormat = this.NumberFormat, ValueOrientation = this.ValueOrientation, RangeStops = this.RangeStops };
        }

        [UIProperty("Time Levels")]
        public TimeLevel TimeLevels
        {
            get { return (TimeLevel)GetValue(TimeLevelsProperty); }
            set { SetValue(TimeLevelsProperty, value); }
        }

        private static void OnTimeLevelsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnTimeLevelsChanged((TimeLevel)e.OldValue, (TimeLevel)e.NewValue);
        }

        /// <summary>
        /// UpdateTimeLevels runs even while deserializing, since it only writes TimeContext.Levels;
        /// the preset rebuild waits until deserializing ends, because the preset flags and default
        /// preset may not have been read yet.
        /// </summary>
        private void OnTimeLevelsChanged(TimeLevel oldValue, TimeLevel newValue)
        {
            if (!isDisposed && oldValue != newValue)
            {
                UpdateTimeLevels();

                if (DataProvider != null && !DataProvider.Deserializing)
                {
                    UpdateTimeRangePresets();
                }
            }
        }


        [UIProperty("Time Range Presets")]
        public TimeRangePreset TimeRangePresets
        {
            get { return (TimeRangePreset)GetValue(TimeRangePresetsProperty); }
            set { SetValue(TimeRangePresetsProperty, value); }
        }

        private static void OnTimeRangePresetsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnTimeRangePresetsChanged((TimeRangePreset)e.OldValue, (TimeRangePreset)e.NewValue);
        }

        /// <summary>
        /// Skipped while DataProvider is null or deserializing; presets are then built later, for
        /// example when ProcessSeriesDataSource receives data.
        /// </summary>
        private void OnTimeRangePresetsChanged(TimeRangePreset oldValue, TimeRangePreset newValue)
        {
            if (!isDisposed && oldValue != newValue && DataProvider != null && !DataProvider.Deserializing)
            {
                UpdateTimeRangePresets();
            }
        }

        [UIProperty("Default Time Range Preset")]
        public DefaultTimeRangePreset DefaultTimeRangePreset
        {
            get { return (DefaultTimeRangePreset)GetValue(DefaultTimeRangePresetProperty); }
            set { SetValue(DefaultTimeRangePresetProperty, value); }
        }

        private static void OnDefaultTimeRangePresetChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnDefaultTimeRangePresetChanged((DefaultTimeRangePreset)e.OldValue, (DefaultTimeRangePreset)e.NewValue);
        }

        private void OnDefaultTimeRangePresetChanged(DefaultTimeRangePreset oldValue, DefaultTimeRangePreset newValue)
        {
        }

        [UIProperty("Accent")]
        public bool Accent
        {
            get { return (bool)GetValue(AccentProperty); }
            set { SetValue(AccentProperty, value); }
        }

        /// <summary>
        /// SetDashboardStyle recolours the navigator and panels at once; the second call passes the
        /// unchanged style into OnDashboardStyleChanged so that UpdateVisual also runs and the
        /// tiles pick up the accent or plain tile style.
        /// </summary>
        private static void OnAccentPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;

            if (timeNavigator.isDisposed)
            {
                return;
            }

            timeNavigator.SetDashboardStyle();

            // Visibility changes may also enable or disable styles
            timeNavigator.OnDashboardStyleChanged(timeNavigator.DashboardStyle, timeNavigator.DashboardStyle);
        }


        [UIProperty("Number Format")]
        public NumberFormat NumberFormat
        {
            get { return (NumberFormat)GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }

        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnNumberFormatChanged((NumberFormat)e.OldValue, (NumberFormat)e.NewValue);
        }

        private void OnNumberFormatChanged(NumberFormat oldValue, NumberFormat newValue)
        {
            if (!isDisposed)
            {
                var viewModel = ViewModel;

                if (viewModel != null)
                {
                    viewModel.NumberFormat = newValue;
                }
            }
        }

        [UIProperty("Adjust chart Y range to values")]
        public bool AdjustYRangeToValues
        {
            get { return (bool)GetValue(AdjustYRangeToValuesProperty); }
            set { SetValue(AdjustYRangeToValuesProperty, value); }
        }

        /// <summary>
        /// Outside design mode the new value is only stored and serialized; in design mode the
        /// layout is redrawn immediately.
        /// </summary>
        private static void OnAdjustYRangeToValuesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;

            if (!timeNavigator.isDisposed)
            {

                if (FrameworkElementExt.IsInDesignMode(timeNavigator))
                {
                    timeNavigator.UpdateVisual();
                }
            }
        }


        [UIProperty("Visualization Type")]
        public TimeRangeVisualization TimeRangeVisualization
        {
            get { return (TimeRangeVisualization)GetValue(TimeRangeVisualizationProperty); }
            set { SetValue(TimeRangeVisualizationProperty, value); }
        }

        private static void OnTimeRangeVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnTimeRangeVisualizationChanged((TimeRangeVisualization)e.OldValue, (TimeRangeVisualization)e.NewValue);
        }

        /// <summary>
        /// RefreshVisual defers the redraw to the dispatcher queue; UpdateVisual reads the chosen
        /// visualization through GetVisualizationTemplate.
        /// </summary>
        private void OnTimeRangeVisualizationChanged(TimeRangeVisualization oldValue, TimeRangeVisualization newValue)
        {
            if (!isDisposed && oldValue != newValue)
            {
                RefreshVisual();
            }
        }

        [UIProperty("Show Comparison Delta")]
        public bool ShowComparisonDelta
        {
            get { return (bool)GetValue(ShowComparisonDeltaProperty); }
            set { SetValue(ShowComparisonDeltaProperty, value); }
        }

        /// <summary>
        /// Rebuilding the schema adds or removes the comparison series item, and the redraw
        /// switches the tile template between PresetComparisonTemplate and PresetTemplate.
        /// </summary>
        private static void OnShowComparisonDeltaChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var dataBindTimeNavigator = (SimpleTimeNavigator)o;
            if (dataBindTimeNavigator.isDisposed)
            {
                return;
            }

            dataBindTimeNavigator.PopulateGESchema();
            dataBindTimeNavigator.RefreshVisual();
        }

        [UIProperty("Value Direction")]
        public ValueOrientation ValueOrientation
        {
            get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
            set { SetValue(ValueOrientationProperty, value); }
        }

        private static void OnValueOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnValueOrientationChanged((ValueOrientation)e.OldValue, (ValueOrientation)e.NewValue);
        }

        /// <summary>
        /// Writes the orientation into the current RangeStops object and into the view model;
        /// RangeStops must be non-null here, which holds after the constructor unless it is later
        /// set to null.
        /// </summary>
        private void OnValueOrientationChanged(ValueOrientation oldValue, ValueOrientation newValue)
        {
            if (!isDisposed)
            {
                this.RangeStops.ValueOrientation = newValue;

                var viewModel = ViewModel;

                if (viewModel != null)
                {
                    viewModel.ValueOrientation = newValue;
                }
            }
        }


        [UIProperty("Range Stops")]
        public RangeStops RangeStops
        {
            get { return (RangeStops)GetValue(RangeStopsProperty); }
            set { SetValue(RangeStopsProperty, value); }
        }

        private static void OnRangeStopsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnRangeStopsChanged((RangeStops)e.OldValue, (RangeStops)e.NewValue);
        }

        /// <summary>
        /// Stamps the element's ValueOrientation onto the incoming stops, so orientation stays an
        /// element setting rather than one carried by each RangeStops object, then hands the object
        /// to the view model.
        /// </summary>
        private void OnRangeStopsChanged(RangeStops oldValue, RangeStops newValue)
        {
            if (!isDisposed)
            {
                // Ensure the correct value orientation is used
                newValue.ValueOrientation = this.ValueOrientation;

                var viewModel = ViewModel;

                if (viewModel != null)
                {
                    viewModel.RangeStops = newValue;
                }
            }
        }


        public DashboardStyle DashboardStyle
        {
            get { return (DashboardStyle)GetValue(DashboardStyleProperty); }
            set { SetValue(DashboardStyleProperty, value); }
        }

        private static void OnDashboardStyleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnDashboardStyleChanged((DashboardStyle)e.OldValue, (DashboardStyle)e.NewValue);
        }

        /// <summary>
        /// Applies backgrounds and panel styling first, then UpdateVisual reapplies the tile
        /// styles, which depend on the style's panel variant.
        /// </summary>
        private void OnDashboardStyleChanged(DashboardStyle oldValue, DashboardStyle newValue)
        {
            if (!isDisposed)
            {
                SetDashboardStyle();
                UpdateVisual();
            }
        }

        public System.Collections.IEnumerable ChartDataSource
        {
            get { return (System.Collections.IEnumerable)GetValue(ChartDataSourceProperty); }
            set { SetValue(ChartDataSourceProperty, value); }
        }

        private static void OnChartDataSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            // NO-OP: This property is assigned by bindings
        }

        public TimeContext TimeContext
        {
            get { return (TimeContext)GetValue(TimeContextProperty); }
            set { SetValue(TimeContextProperty, value); }
        }

        private static void OnTimeContextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnTimeContextChanged((TimeContext)e.OldValue, (TimeContext)e.NewValue);
        }

        /// <summary>
        /// Hands the context to the inner navigator and, when a data provider exists, marks its
        /// levels as user-set and publishes it as the engine's global context; levels, presets and
        /// the background series are then refreshed so all of them use this same context.
        /// </summary>
        private void OnTimeContextChanged(TimeContext oldValue, TimeContext newValue)
        {
            if (!isDisposed)
            {
                if (TimeNav != null)
                {
                    TimeNav.TimeContext = newValue;
                }

                if (DataProvider != null)
                {
                    if (newValue != null)
                    {
                        newValue.LevelsAreSetByUser = true;
                    }

                    DataProvider.ComputingEngine.GlobalContextCP.Value = newValue;
                }

                UpdateTimeLevels();
                UpdateTimeRangePresets();
                UpdateMicroSeriesVisual();
            }
        }

        private TimeUnit ItemTimeUnit
        {
            get { return (TimeUnit)GetValue(ItemTimeUnitProperty); }
            set { SetValue(ItemTimeUnitProperty, value); }
        }

        private static void OnItemTimeUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var timeNavigator = (SimpleTimeNavigator)o;
            timeNavigator.OnItemTimeUnitChanged((TimeUnit)e.OldValue, (TimeUnit)e.NewValue);
        }

        /// <summary>
        /// Feeds the microchart unit input point, which ConnectToDataProvider passed into the
        /// expression behind MicrochartDataSource, so the background chart expression receives the
        /// new unit.
        /// </summary>
        private void OnItemTimeUnitChanged(TimeUnit oldValue, TimeUnit newValue)
        {
            if (!isDisposed && oldValue != newValue)
            {
                MicrochartUnitCP().Value = newValue;
            }
        }

        #endregion Properties

        #region Other Public

        /// <summary>
        /// Written to XML and used by GetDashboardParameters as ObjectDescription; when null, the
        /// description falls back to the object name.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Exposes the inner navigator; null after Dispose.
        /// </summary>
        public ComponentArt.Win.DataVisualization.TimeNavigator.TimeNavigator TimeNavigator { get { return TimeNav; } }

        /// <summary>
        /// Stops default to 0 and 1.5 with a neutral band from 0.75 to 1 in Standard orientation; a
        /// new instance is built on every read.
        /// </summary>
        private static RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops()
                {
                    Minimum = 0,
                    Maximum = 1.5d,
                    NeutralStart = 0.75d,
                    NeutralEnd = 1,
                    ValueOrientation = ComponentArt.Win.DataVisualization.Common.ValueOrientation.Standard,
                };
            }
        }

        #endregion Other Public

        #region Event Handlers

        /// <summary>
        /// Loaded can fire more than once; each time it reapplies the culture from Language,
        /// rebuilds presets so their bounds are computed with that culture, and reapplies the
        /// dashboard style.
        /// </summary>
        private void SimpleTimeNavigator_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isDisposed)
            {
                // Reset sizeChangedSinceLoad so SizeChanged handler knows state has changed
                sizeChangedSinceLoad = false;

                if (!string.IsNullOrEmpty(Language))
                {
                    TimeNav.TimeContext.Culture = new CultureInfo(Language);
                    UpdateTimeRangePresets();
                }

                SetDashboardStyle();
            }
        }

        private void SimpleTimeNavigator_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Example: a width change from 300.2 to 300.7 gives dw 0.5 and dh 0, so no relayout
        /// happens; 300.2 to 301.4 gives dw 1.2 and triggers UpdateVisual.
        /// </summary>
        private void SimpleTimeNavigator_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!isDisposed)
            {
                sizeChangedSinceLoad = true;

                // compare double values carefully, as otherwise can get an infinite recursion
                var dw = Math.Abs(e.PreviousSize.Width - e.NewSize.Width);
                var dh = Math.Abs(e.PreviousSize.Height - e.NewSize.Height);

                if (dw >= 1 || dh >= 1)
                {
                    UpdateVisual();
                }
            }
        }

        /// <summary>
        /// Publishes the new selection first, then syncs tile check states: the tile whose Tag is
        /// the very Preset object stored under TimeNav.PresetValue is checked and every other tile
        /// unchecked, and with no preset value all tiles end unchecked. The reference comparison
        /// holds across rebuilds because GetOrCreatePreset reuses Preset objects by id.
        /// </summary>
        private void TimeNav_SelectedTimeRangeChanged(object sender, RoutedPropertyChangedEventArgs<ComponentArt.Win.DataVisualization.TimeNavigator.TimeRange> args)
        {
            UpdateDataProvider();

            // Visualize new time range towards time navigator
            var presetValue = TimeNav.PresetValue;
            var preset = !string.IsNullOrEmpty(presetValue) ? (Preset)TimeNav.Presets[presetValue] : null;

            foreach (var tile in presetTiles)
            {
                tile.IsChecked = (tile.Tag == preset);
            }
        }

        /// <summary>
        /// Only the first unit change after construction or after SetState publishes here; later
        /// units reach the outputs when UpdateDataProvider runs on a selection change.
        /// </summary>
        private void TimeNav_ItemTimeUnitChanged(object sender, RoutedPropertyChangedEventArgs<TimeUnit> args)
        {
            if (initialTimeUnitChanged)
            {
                initialTimeUnitChanged = false;
                UpdateDataProvider();
            }
        }

        private void PresetTile_Checked(object sender, RoutedEventArgs e)
        {
        }

        #endregion Event Handlers

        #region IDisposable Members

        private bool isDisposed;

        protected override bool IsDisposed
        {
            get
            {
                return base.IsDisposed && isDisposed;
            }
        }

        /// <summary>
        /// Cleans up only once: clears the microchart X-range bindings and the ItemTimeUnit
        /// binding, detaches the selection handler and drops TimeNav, which stays null afterwards,
        /// so code reached after disposal checks isDisposed or TimeNav first. The base Dispose runs
        /// on every call.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (!isDisposed)
            {
                isDisposed = true;

                if (isDisposing && TimeNav != null)
                {
                    var microSeries = TimeNav.Content as MicroGroupSeries;

                    if (microSeries != null)
                    {
                        microSeries.ClearValue(ChartCanvas.XRangeStartProperty);
                        microSeries.ClearValue(ChartCanvas.XRangeEndProperty);
                    }

                    this.ClearValue(ItemTimeUnitProperty);

                    TimeNav.SelectedTimeRangeChanged -= TimeNav_SelectedTimeRangeChanged;
                    TimeNav.Content = null;
                    TimeNav = null;
                }
            }

            base.Dispose(isDisposing);
        }

        #endregion IDisposable members

        #region Overrides of BaseElement

        /// <summary>
        /// Acts only while TimeNav exists; the new language helper gives rebuilt presets display
        /// names in the new language, and the culture is set before the rebuild so date bounds are
        /// computed with it.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            if (!isDisposed && !string.IsNullOrEmpty(Language))
            {
                if (TimeNav != null)
                {
                    languageHelper = new LanguageHelper(Language);
                    TimeNav.TimeContext.Culture = new CultureInfo(Language);
                    UpdateTimeRangePresets();
                }
            }
        }

        protected override void OnRuntimeModeChanged(RuntimeMode oldMode, RuntimeMode newMode)
        {
        }

        #endregion

        #region Serialize/Deserialize

        /// <summary>
        /// Schema items are created once and kept, because ConnectToDataProvider recognises the
        /// comparison item by reference; the schema list itself is rebuilt each time, with the main
        /// series always first and the comparison series added only while ShowComparisonDelta is
        /// on.
        /// </summary>
        public override void PopulateGESchema()
        {
            if (isDisposed)
            {
                return;
            }

            if (!schemaItemsCreated)
            {
                // Sum is the initial aggregation, and Input starts as the simulated time table
                // until SetUIDescriptor replaces it with a real descriptor.
                chartSeriesItem = new DashboardElementSchemaItem
                {
                    Id = "MainSeries",
                    UsesDateCoordinate = true,
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.AnyField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    Description = "Series for background chart",
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.All,
                    Input = SimulatedDataManager.SimulatedTimeTableValue
                };

                chartComparisonSeriesItem = new DashboardElementSchemaItem
                {
                    Id = "ComparisonSeries",
                    UsesDateCoordinate = true,
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.AnyField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    AggregationRule = AggregationKind.Sum,
                    AvailableAggregationRules = AggregationKind.All,
                    Description = "Comparison series for tiles data",

                    Input = SimulatedDataManager.SimulatedTimeComparisonTableValue
                };
                schemaItemsCreated = true;
            }

            Schema.Items.Clear();
            Schema.Add(chartSeriesItem);

            if (ShowComparisonDelta)
            {
                Schema.Add(chartComparisonSeriesItem);
            }
        }

        /// <summary>
        /// Drops saved state so the next data load chooses a default selection, then resets now:
        /// with presets, to the preset whose id equals the DefaultTimeRangePreset name, or else the
        /// first preset in build order; without presets, to the navigator's full data range for
        /// both selection and viewport.
        /// </summary>
        public override void ClearState()
        {
            state = null;

            if (presets.Count > 0)
            {
                var newPresetValue =
                    presets.Where(o => o.Id == DefaultTimeRangePreset.ToString()).Select(o => o.Id).
                        FirstOrDefault();

                if (string.IsNullOrEmpty(newPresetValue))
                {
                    newPresetValue = presets[0].Id;
                }

                // Ensure PresetValueProperty gets changed
                // Toggle value to null first if types match to ensure property is invalidated at native level
                if (TimeNav.PresetValue == newPresetValue)
                {
                    TimeNav.PresetValue = string.Empty;
                }

                TimeNav.PresetValue = newPresetValue;
            }
            else
            {
                // Without presets the whole data range becomes both selection and viewport; the
                // cached ViewportStartTime and ViewportEndTime outputs are updated inside a try,
                // so a conversion failure leaves them as they were.
                SetSelectedTimeRange(TimeNav.StartTime, TimeNav.EndTime);
                TimeNav.ViewportStartTime = TimeNav.StartTime;
                TimeNav.ViewportEndTime = TimeNav.EndTime;
                try
                {
                    this.ViewportStartTime = Convert.ToDateTime(TimeNav.StartTime);
                    this.ViewportEndTime = Convert.ToDateTime(TimeNav.EndTime);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes only when either bound differs, so repeated calls raise no selection change. Both
        /// arguments must hold DateTime values, since the casts run before the try. The
        /// SelectedStartTime and SelectedEndTime setters push the bounds to their output points.
        /// </summary>
        private void SetSelectedTimeRange(object start, object end)
        {
            if (TimeNav.SelectedStartTime != (DateTime)start || TimeNav.SelectedEndTime != (DateTime)end)
            {
                TimeNav.SelectedStartTime = (DateTime)start;
                TimeNav.SelectedEndTime = (DateTime)end;
                try
                {
                    this.SelectedStartTime = Convert.ToDateTime((DateTime)start);
                    this.SelectedEndTime = Convert.ToDateTime((DateTime)end);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Restores a saved view. If the saved selection matches a current preset on both bounds,
        /// that preset is reactivated; otherwise the preset is cleared, the viewport zoomed to the
        /// saved one, and the selection set and written straight to the range output and the global
        /// range. A saved TimeUnit that parses as a TimeUnit is applied last.
        /// </summary>
        public override void SetState(Dictionary<String, Object> state)
        {
            this.state = state;
            TimeRange viewPortRange = null;
            TimeRange selectedRange = null;
            Preset stateQualifyingPreset = null;

            if (state.ContainsKey("ViewportStartTime") && state.ContainsKey("ViewportEndTime"))
            {
                viewPortRange = new TimeRange
                {
                    Start = ConvertDateTimeFromState(state["ViewportStartTime"]),
                    End = ConvertDateTimeFromState(state["ViewportEndTime"])
                };
            }


            if (state.ContainsKey("SelectedStartTime") && state.ContainsKey("SelectedEndTime"))
            {
                selectedRange = new TimeRange
                {
                    Start = ConvertDateTimeFromState(state["SelectedStartTime"]),
                    End = ConvertDateTimeFromState(state["SelectedEndTime"])
                };
            }

            // find the preset matching the state
            if (selectedRange != null)
            {
                // Uses exact DateTime equality on both ends, so a saved selection that differs
                // from a preset's bounds by even one tick is restored as a custom range instead.
                stateQualifyingPreset =
                    this.presets.FirstOrDefault(o => o.StartTime.Value == selectedRange.Start && o.EndTime.Value == selectedRange.End);
            }

            if (stateQualifyingPreset != null)
            {
                // Ensure PresetValueProperty gets changed
                // Toggle value to null first if types match to ensure property is invalidated at native level
                if (TimeNav.PresetValue == stateQualifyingPreset.Id)
                {
                    TimeNav.PresetValue=string.Empty;
                }

                TimeNav.PresetValue = stateQualifyingPreset.Id;
            }
            else
            {
                TimeNav.PresetValue = null;

                if (viewPortRange != null)
                {
                    TimeNav.Zoom(viewPortRange.Start, viewPortRange.End);
                }

                if (selectedRange != null)
                {
                    // Force update on selection to update dependent elements
                    initialTimeUnitChanged = true;

                    this.SetSelectedTimeRange(selectedRange.Start, selectedRange.End);

                    // The range output is written here directly because SetSelectedTimeRange only
                    // sets the selected start and end, not TimeRange.
                    if (timeRangeCP != null)
                    {
                        timeRangeCP.Value = selectedRange;
                    }

                    if (this.DataProvider.ComputingEngine.GlobalTimeRangeCP != null)
                    {
                        this.DataProvider.ComputingEngine.GlobalTimeRangeCP.Value = selectedRange;
                    }
                }
            }

            object stateTimeUnitValue;
            TimeUnit stateTimeUnit;

            // The saved unit may be a TimeUnit value or its name; ToString followed by TryParse
            // accepts both, and an unparsable value leaves the unit untouched.
            if (state.TryGetValue("TimeUnit", out stateTimeUnitValue)
                && Enum.TryParse<TimeUnit>(stateTimeUnitValue.ToString(), out stateTimeUnit))
            {
                TimeUnit = stateTimeUnit;
                // MicrochartUnitCP goes through GetOrCreateInputPoint, so the point is created
                // here if it does not exist yet; the navigator's unit and the microchart input are
                // set together.
                if (this.MicrochartUnitCP() != null)
                {
                    TimeNav.SetTimeUnit(stateTimeUnit);
                    MicrochartUnitCP().Value = stateTimeUnit;
                }
            }
        }

        /// <summary>
        /// Accepts a DateTime as is, or a string parsed first by DateTime.TryParse in the current
        /// culture and then by fixed positions: characters 0-3 year, 5-6 month, 8-9 day and, when
        /// longer than 10 characters, 11-12 hours, 14-15 minutes and 17-18 seconds, with anything
        /// after that ignored. Any other input, or a string that fails both, yields
        /// default(DateTime).
        /// </summary>
        private DateTime ConvertDateTimeFromState(object o)
        {
            if (o is DateTime)
            {
                return (DateTime)o;
            }

            if (o is string)
            {
                string str = (string)o;
                DateTime stDt;
                if (DateTime.TryParse(str, out stDt))
                {
                    return stDt;
                }

                // ISO 8601

                try
                {
                    int year = int.Parse(str.Substring(0, 4));
                    int month = int.Parse(str.Substring(5, 2));
                    int day = int.Parse(str.Substring(8, 2));

                    int hours = 0, minutes = 0, seconds = 0;
                    if (str.Length > 10)
                    {
                        hours = int.Parse(str.Substring(11, 2));
                        minutes = int.Parse(str.Substring(14, 2));
                        seconds = int.Parse(str.Substring(17, 2));
                    }

                    return new DateTime(year, month, day, hours, minutes, seconds);
                }
                catch
                {
                }
            }

            return default(DateTime);
        }

        /// <summary>
        /// Has the presets define their inputs again after a rebuild; skipped until
        /// PopulateGESchema has created the main series item.
        /// </summary>
        private void ConnectComputationSchema()
        {
            if (chartSeriesItem == null)
            {
                return;
            }

            foreach (var preset in presets)
            {
                preset.DefineInputProperties();
            }
        }

        /// <summary>
        /// Always connects through the main series item; before PopulateGESchema both schema items
        /// are null, so the overload's reference check against the comparison item returns early.
        /// </summary>
        public override void ConnectToDataProvider()
        {
            if (isDisposed)
            {
                return;
            }

            ConnectToDataProvider(chartSeriesItem);
        }

        /// <summary>
        /// Connects the main series only; the comparison item returns at once. MicrochartDataSource
        /// is defined as an expression over the main series item whose range and unit come from two
        /// per-element input points, so writing MicrochartRangeCP or MicrochartUnitCP changes what
        /// that expression receives. MainSeries gets the filtered table, and presets then define
        /// their own inputs.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            if (isDisposed || DataProvider == null || (item == chartComparisonSeriesItem))
            {
                return;
            }

            PrepareMicrochartCP();

            var computingVE = chartSeriesItem.TimeVariablesValuesByTimeUnitVE(Velrania.Parts.ValueExpression.FromInputPoint(MicrochartRangeCP()), Velrania.Parts.ValueExpression.FromInputPoint(MicrochartUnitCP()));

            // Ensure Series StartTime/EndTime updated by time range of MainSeries
            DefineInputProperty("MicrochartDataSource", computingVE);
            DefineInputProperty("MainSeries", item.FilteredTableVE(false));

            foreach (var preset in presets)
            {
                preset.DefineInputProperties();
            }
        }

        /// <summary>
        /// Stores the new descriptor as the item's input and reconnects through
        /// HandleDesignTimeSchemaItemChange.
        /// </summary>
        protected override void SetUIDescriptor(DashboardElementSchemaItem item, string descriptor)
        {
            item.Input = descriptor;
            HandleDesignTimeSchemaItemChange(item);
        }

        /// <summary>
        /// Input point names are prefixed with the element Id so several navigators on one
        /// computing engine get separate range and unit points; the accessors below look the point
        /// up by name on every call instead of caching it.
        /// </summary>
        private string MicrochartRangeCPName
        {
            get { return Id + ":MicrochartRange"; }
        }

        private string MicrochartUnitCPName
        {
            get { return Id + ":MicrochartUnit"; }
        }

        private void PrepareMicrochartCP()
        {
            ComputingEngine.GetOrCreateInputPoint(MicrochartRangeCPName);
            ComputingEngine.GetOrCreateInputPoint(MicrochartUnitCPName);
        }

        private ConnectionPoint MicrochartRangeCP()
        {
            return ComputingEngine.GetOrCreateInputPoint(MicrochartRangeCPName);
        }

        private ConnectionPoint MicrochartUnitCP()
        {
            return ComputingEngine.GetOrCreateInputPoint(MicrochartUnitCPName);
        }

        #region ConsumingProperty Implementation

        /// <summary>
        /// Receives the computed background chart data; read by Evaluate and
        /// UpdateMicroSeriesDataSource.
        /// </summary>
        public object MicrochartDataSource { get; set; }

        private object mainSeries;
        /// <summary>
        /// Assigning a different object runs ProcessSeriesDataSource, which sets the navigator's
        /// range from the data and, on first arrival, the initial selection; assigning the same
        /// reference again does nothing.
        /// </summary>
        public object MainSeries
        {
            get
            {
                return mainSeries;
            }
            set
            {
                if (mainSeries != value)
                {
                    mainSeries = value;
                    ProcessSeriesDataSource(mainSeries as GenericTable);
                }

            }
        }
        #endregion ConsumingProperty Implementation
        #region ICanEvaluate implementation

        // whether evaluation was performed at least once
        private bool evaluatedOnce;

        // master table (table defined in schema)
        private GenericTable masterTable;

        // master time table
        private TimeDependentData masterTimeData;

        /// <summary>
        /// Requires both inputs to be connected; otherwise it returns before evaluatedOnce is set,
        /// so UpdateVisual keeps returning early and no tiles are laid out. The background chart
        /// data is refreshed only when both values are present, but the layout is queued either
        /// way.
        /// </summary>
        public void Evaluate()
        {
            if (!IsInputConnected("MicrochartDataSource") || !IsInputConnected("MainSeries"))
            {
                return;
            }

            evaluatedOnce = true;

            if (MicrochartDataSource != null && MainSeries != null)
            {
                ProcessMicrochartDataSource(MicrochartDataSource);
            }
            RefreshVisual();
        }

        #endregion

        /// <summary>
        /// Reconnects the element after a design-time schema change; any exception from the
        /// connection is swallowed.
        /// </summary>
        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            try
            {
                ConnectToDataProvider();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Publishes the navigator's current selection as TimeRange, which also writes the global
        /// range and the selected start and end outputs, then sets the global range again directly.
        /// Does nothing until the first MainSeries table has arrived. The unit published is the
        /// active preset's unit, or else TimeNav.ItemTimeUnit; Unspecified leaves TimeUnit
        /// unchanged.
        /// </summary>
        private void UpdateDataProvider()
        {
            if (this.DataProvider != null && this.timeOutputEnabled)
            {
                var selectedRange = new TimeRange(TimeNav.SelectedStartTime, TimeNav.SelectedEndTime);
                this.TimeRange = selectedRange;
                this.ComputingEngine.GlobalTimeRangeCP.Value = selectedRange;

                // Update unit based on selected time range as the ItemTimeUnit is set (indirectly) before range is updated
                TimeUnit unit = TimeNav.ItemTimeUnit;

                var presetValue = TimeNav.PresetValue;
                if (!string.IsNullOrEmpty(presetValue))
                {
                    var qualifyingPreset = TimeNav.Presets[presetValue] as Preset;

                    if (qualifyingPreset != null)
                    {
                        unit = qualifyingPreset.TimeUnit.Value;
                    }
                }

                if (unit != TimeUnit.Unspecified)
                {
                    TimeUnit = unit;
                }
            }
        }

        /// <summary>
        /// False until ProcessSeriesDataSource first runs, so selection events raised while the
        /// navigator is set up before any data arrives publish nothing.
        /// </summary>
        bool timeOutputEnabled = false;


        /// <summary>
        /// A filter change on the comparison item is ignored by the overload's guard; the main item
        /// is reconnected.
        /// </summary>
        public override void ProcessFiltersChange(DashboardElementSchemaItem schemaItem)
        {
            if (!isDisposed)
            {
                ConnectToDataProvider(schemaItem);
            }
        }

        /// <summary>
        /// Linear search by id through the current preset list; returns null when no preset has
        /// that id.
        /// </summary>
        private Preset GetPresetById(string id)
        {
            foreach (Preset preset in presets)
            {
                if (preset.Id == id)
                {
                    return preset;
                }
            }

            return null;
        }

        /// <summary>
        /// Ignores its argument; the series data is read from MicrochartDataSource.
        /// </summary>
        private void ProcessMicrochartDataSource(object value)
        {
            UpdateMicroSeriesDataSource();
        }

        /// <summary>
        /// Handles a new main series table: it opens output publishing, rebuilds time data for the
        /// master table only when that table object changes, sets the navigator's full range to the
        /// data's range, rebuilds presets and passes the range to the microchart. Then it sets the
        /// selection by one of three paths: first load without state, a selection lying outside the
        /// data, or a restore from saved state. Any exception is swallowed, leaving the navigator
        /// wherever it had got to.
        /// </summary>
        private void ProcessSeriesDataSource(GenericTable table)
        {
            try
            {
                timeOutputEnabled = true; // from now on, allow data to flow to visible controls

                // A repeated or null table returns before any processing, but timeOutputEnabled
                // has already been set by then.
                if (table == seriesInputTable || table == null)
                {
                    return;
                }

                seriesInputTable = table;

                var tableCollection = DataProvider.GenericTables;

                // The master table is looked up among the provider's tables by the main schema
                // item's TableName; null when none matches.
                var newMasterTable = tableCollection.FirstOrDefault(o => o.Id == chartSeriesItem.TableName);

                if (masterTable != newMasterTable)
                {
                    masterTable = newMasterTable;
                    masterTimeData = TimeDependentVariable.CreateFromGenerictable(newMasterTable, fieldName, TimeContext);
                }
                // Falls back to the incoming table when the master table gives no time data.
                var timeData = masterTimeData ?? TimeDependentVariable.CreateFromGenerictable(table, fieldName, TimeContext);

                if (timeData == null)
                {
                    // Input is not time based
                    return;
                }

                timeData.TimeContext = TimeContext;

                var inputRange = timeData.InputDataTimeRange;

                if (inputRange != null)
                {

                    var newStartDate = inputRange.Start;
                    var newEndDate = inputRange.End;

                    // Read before the range and presets change, so the path that keeps it can
                    // re-select the same preset at the end.
                    var presetValue = TimeNav.PresetValue;

                    TimeNav.EnableAnimation = false;
                    TimeNav.StartTime = newStartDate;
                    TimeNav.EndTime = newEndDate;

                    // Presets are rebuilt after StartTime and EndTime change because the All
                    // preset takes its bounds from them.
                    this.UpdateTimeRangePresets();

                    // The microchart range input gets the full data range, not the selection, so
                    // the background chart spans all data.
                    MicrochartRangeCP().Value = new TimeRange(TimeNav.StartTime, TimeNav.EndTime);

                    if (state == null)
                    {
                        if (initialDataSource)
                        {
                            initialDataSource = false;

                            if (this.presets.Count == 0)
                            {
                                presetValue = null;

                                // NOTE: For a detailed presentation, only show the last quarter...
                                var viewport = inputRange.Start + TimeSpan.FromDays((inputRange.End - inputRange.Start).TotalDays * 0.75d);

                                // Ensure time unit is set after time ranges and before time range
                                TimeNav.ItemTimeUnit = GetTimeUnit(viewport, inputRange.End, TimeUnit.Year);
                                // Worked example: for a 400-day input range the selection starts
                                // at day 300 (75%) and ends at the data end, while the viewport
                                // starts earlier at day 200 (50%), so the selection sits in the
                                // right half of the visible window.
                                TimeNav.ViewportStartTime = inputRange.Start + TimeSpan.FromDays((inputRange.End - inputRange.Start).TotalDays * 0.5d);
                                TimeNav.ViewportEndTime = inputRange.End;
                                SetSelectedTimeRange(viewport, TimeNav.ViewportEndTime);
                            }
                            else
                            {
                                // The default preset is found by comparing ids with the
                                // DefaultTimeRangePreset name, with the first built preset used
                                // when none matches; the viewport shows all data while the
                                // selection takes the preset's bounds.
                                var preset = presets.Where(o => o.Id == DefaultTimeRangePreset.ToString()).FirstOrDefault();
                                if (preset == null)
                                {
                                    preset = this.presets[0];
                                }
                                presetValue = preset.Id;

                                // Ensure time unit is set after time ranges and before time ranges
                                TimeNav.ItemTimeUnit = preset.TimeUnit.Value;
                                TimeNav.ViewportStartTime = newStartDate;
                                TimeNav.ViewportEndTime = newEndDate;
                                SetSelectedTimeRange(preset.StartTime.Value, preset.EndTime.Value);
                            }

                            // UpdateDataProvider reads TimeNav.ItemTimeUnit, or the preset's unit,
                            // before the next line resets the navigator's item unit to
                            // Unspecified, so the published unit is the one chosen above.
                            UpdateDataProvider();

                            TimeNav.ItemTimeUnit = TimeUnit.Unspecified;
                        }
                        else if (TimeNav.SelectedEndTime <= TimeNav.StartTime || TimeNav.SelectedStartTime >= TimeNav.EndTime)
                        {
                            // Later loads keep the existing selection unless it shares no time
                            // with the new data, meaning it ends at or before the data start or
                            // starts at or after the data end; in that case selection and viewport
                            // reset to the full range.
                            TimeNav.ViewportStartTime = TimeNav.StartTime;
                            TimeNav.ViewportEndTime = TimeNav.EndTime;
                            SetSelectedTimeRange(TimeNav.StartTime, TimeNav.EndTime);
                        }

                        // Re-applies the preset value: null when the first-load path chose a
                        // custom range, the default preset's id when it chose a preset, or
                        // otherwise the value read before the update.
                        TimeNav.PresetValue = presetValue;
                    }
                    else
                    {
                        // With saved state the viewport first shows all data, and SetState then
                        // overrides viewport, selection and unit.
                        initialDataSource = false;

                        TimeNav.ViewportStartTime = TimeNav.StartTime;
                        TimeNav.ViewportEndTime = TimeNav.EndTime;

                        SetState(state);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void ProcessComparisonSeriesDataSource(GenericTable table)
        {
            if (table == comparisonSeriesInputTable || table == null || table == GenericTable.Empty)
            {
                return;
            }
            comparisonSeriesInputTable = table;
        }

        /// <summary>
        /// Returns the same five parameter objects on every call, updating their owner name (Id, or
        /// Name when Id is empty), description (Title, or the owner name) and source before
        /// returning them.
        /// </summary>
        public override IEnumerable<DashboardParameter> GetDashboardParameters(bool includeInitiatorParameters)
        {
            var parameters = new[] { timeStart, timeEnd, wpStart, wpEnd, timeUnitPar };

            foreach (var parameter in parameters)
            {
                parameter.ObjectName = !string.IsNullOrEmpty(Id) ? Id : Name;
                parameter.ObjectDescription = Title ?? parameter.ObjectName;
                parameter.ParameterSource = this;
            }

            return parameters;
        }

        /// <summary>
        /// Answers by the parameter's Name: the selected bounds come from the cached
        /// selectedTimeRange set through TimeRange, the viewport straight from the inner navigator,
        /// and the unit from the ItemTimeUnit mirror rather than from the TimeUnit property.
        /// Unknown names give null.
        /// </summary>
        public override object GetDashboardParameterValue(DashboardParameter dp)
        {
            if (dp == null || timeStart == null)
            {
                return null;
            }

            if (dp.Name == timeStart.Name)
            {
                return selectedTimeRange != null ? (object)selectedTimeRange.Start : null;
            }

            if (dp.Name == timeEnd.Name)
            {
                return selectedTimeRange != null ? (object)selectedTimeRange.End : null;
            }

            if (dp.Name == wpStart.Name)
            {
                return TimeNav.ViewportStartTime;
            }

            if (dp.Name == wpEnd.Name)
            {
                return TimeNav.ViewportEndTime;
            }

            if (dp.Name == timeUnitPar.Name)
            {
                return ItemTimeUnit.ToString();
            }

            return null;
        }

        /// <summary>
        /// The data context plays no part, so the answer is the same for every context.
        /// </summary>
        public override object GetDashboardParameterValue(DashboardParameter dp, object dataContext)
        {
            return GetDashboardParameterValue(dp);
        }

        /// <summary>
        /// Writes settings in two forms: Title, levels, presets, default preset and visualization
        /// as child elements, the rest as attributes. Range stops are written with ToString in the
        /// invariant culture's number format, and DeserializeProperties reads them back with the
        /// invariant culture first and the current culture as a fallback.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (isDisposed)
            {
                return;
            }

            base.SerializeProperties(rootNode);

            var helper = GalleryElementHelper;
            helper.SerializeAsElement(rootNode, "Title", Title);
            helper.SerializeAsElement(rootNode, "TimeLevels", TimeLevels);
            helper.SerializeAsElement(rootNode, "TimeRangePresets", TimeRangePresets);
            helper.SerializeAsElement(rootNode, "DefaultTimeRangePreset", DefaultTimeRangePreset);
            helper.SerializeAsElement(rootNode, "TimeRangeVisualization", TimeRangeVisualization);
            helper.SerializeAsAttribute(rootNode, "Accent", Accent);
            helper.SerializeAsAttribute(rootNode, "NumberFormat", NumberFormat);
            helper.SerializeAsAttribute(rootNode, "ShowComparisonDelta", ShowComparisonDelta);
            helper.SerializeAsAttribute(rootNode, "ValueOrientation", ValueOrientation);
            // Written as the bool's string form (True or False), the form that bool.TryParse reads
            // back.
            rootNode.SetAttribute("AdjustYRangeToValues", AdjustYRangeToValues.ToString());

            var rangeStops = this.RangeStops;

            if (rangeStops != null)
            {
                helper.SerializeAsAttribute(rootNode, MinimumRangeStopAttribute, rangeStops.Minimum.ToString(CultureInfo.InvariantCulture));
                helper.SerializeAsAttribute(rootNode, MaximumRangeStopAttribute, rangeStops.Maximum.ToString(CultureInfo.InvariantCulture));
                helper.SerializeAsAttribute(rootNode, NeutralStartRangeStopAttribute, rangeStops.NeutralStart.ToString(CultureInfo.InvariantCulture));
                helper.SerializeAsAttribute(rootNode, NeutralEndRangeStopAttribute, rangeStops.NeutralEnd.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Reads each setting only when it is present, so missing ones keep their current values.
        /// TimeLevels is read before the preset settings and marks the context's levels as
        /// user-set. All reads share one try with an empty catch, so a value that Enum.Parse
        /// rejects ends the reading there and every later setting keeps its current value.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (isDisposed)
            {
                return;
            }

            base.DeserializeProperties(rootNode);

            try
            {
                XmlNodeList nodes = rootNode.GetElementsByTagName("Title");
                if (nodes.Count > 0)
                {
                    Title = GalleryElementHelper.DeserializeAsString(nodes[0].FirstChild);
                }

                nodes = rootNode.GetElementsByTagName("TimeLevels");
                if (nodes.Count > 0)
                {
                    TimeLevels = (TimeLevel)Enum.Parse(typeof(TimeLevel), XmlDocumentExt.NodeValue(nodes[0].FirstChild).ToString());

                    if (TimeContext != null)
                    {
                        TimeContext.LevelsAreSetByUser = true;
                    }
                }

                nodes = rootNode.GetElementsByTagName("DefaultTimeRangePreset");
                if (nodes.Count > 0)
                {
                    this.DefaultTimeRangePreset = (DefaultTimeRangePreset)Enum.Parse(typeof(DefaultTimeRangePreset), XmlDocumentExt.NodeValue(nodes[0].FirstChild).ToString());
                }

                nodes = rootNode.GetElementsByTagName("TimeRangePresets");
                if (nodes.Count > 0)
                {
                    TimeRangePresets = (TimeRangePreset)Enum.Parse(typeof(TimeRangePreset), XmlDocumentExt.NodeValue(nodes[0].FirstChild).ToString());
                }

                nodes = rootNode.GetElementsByTagName("TimeRangeVisualization");
                if (nodes.Count > 0)
                {
                    this.TimeRangeVisualization = (TimeRangeVisualization)Enum.Parse(typeof(TimeRangeVisualization), XmlDocumentExt.NodeValue(nodes[0].FirstChild).ToString());
                }

                bool accent;
                if (bool.TryParse(rootNode.GetAttribute("Accent"), out accent))
                {
                    Accent = accent;
                }

                NumberFormat numberFormat;
                if (Enum.TryParse<NumberFormat>(rootNode.GetAttribute("NumberFormat"), out numberFormat))
                {
                    NumberFormat = numberFormat;
                }

                bool showComparisonDelta;
                if (bool.TryParse(rootNode.GetAttribute("ShowComparisonDelta"), out showComparisonDelta))
                {
                    ShowComparisonDelta = showComparisonDelta;
                }

                ValueOrientation valueOrientation;
                if (Enum.TryParse<ValueOrientation>(rootNode.GetAttribute("ValueOrientation"), out valueOrientation))
                {
                    ValueOrientation = valueOrientation;
                }

                if (this.RangeStops == null)
                {
                    this.RangeStops = DefaultRangeStops;
                }

                var rangeStops = this.RangeStops;

                double minimum;
                if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(MinimumRangeStopAttribute), out minimum))
                {
                    rangeStops.Minimum = minimum;
                }

                double maximum;
                if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(MaximumRangeStopAttribute), out maximum))
                {
                    rangeStops.Maximum = maximum;
                }

                double neutralStart;
                if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(NeutralStartRangeStopAttribute), out neutralStart))
                {
                    rangeStops.NeutralStart = neutralStart;
                }

                double neutralEnd;
                if (ChartHelper.TryParseRangeStop(rootNode.GetAttribute(NeutralEndRangeStopAttribute), out neutralEnd))
                {
                    rangeStops.NeutralEnd = neutralEnd;
                }

                if (ViewModel != null)
                {
                    ViewModel.RangeStops = this.RangeStops;
                }

                bool adjustYRangeToValues;
                if (bool.TryParse(rootNode.GetAttribute("AdjustYRangeToValues"), out adjustYRangeToValues))
                {
                    AdjustYRangeToValues = adjustYRangeToValues;
                }
            }
            catch
            {
            }
        }

        private string fieldName;

        /// <summary>
        /// Saved view state from SetState, null after ClearState; ProcessSeriesDataSource replays
        /// it when present instead of choosing a default selection.
        /// </summary>
        private Dictionary<string, object> state;

        // Schema items
        private DashboardElementSchemaItem chartSeriesItem;
        private DashboardElementSchemaItem chartComparisonSeriesItem;

        // Input table for item
        private GenericTable seriesInputTable;
        private GenericTable comparisonSeriesInputTable;
        /// <summary>
        /// Makes UpdateMicroSeriesVisual set the X-range bindings only once.
        /// </summary>
        private bool rangeBindingDefined;

        private bool sizeChangedSinceLoad;

        private bool schemaItemsCreated;

        // group name shared by the preset tiles
        private string presetGroupName;

        /// <summary>
        /// Current presets in build order, which is also the left-to-right order of the tiles and
        /// the fallback order for defaults; UpdateTimeRangePresets replaces the whole list.
        /// </summary>
        private List<Preset> presets;

        // one tile for each preset
        private List<DashboardTile> presetTiles;

        private LanguageHelper languageHelper;

        #endregion Serialize/Deserialize


        #region Time Range and Viewport Inputs

        #region Implementation of ITimeRangeInput


        /// <summary>
        /// Last range set through TimeRange; read by GetDashboardParameterValue.
        /// </summary>
        private TimeRange selectedTimeRange;

        /// <summary>
        /// Backing field for TimeUnit, the unit published to the global time unit.
        /// </summary>
        private TimeUnit timeUnit;

        // Inputs
        private ConnectionPoint timeRangeCP;
        private ConnectionPoint timeUnitCP;
        private ConnectionPoint viewportStartTimeCP;
        private ConnectionPoint viewportEndTimeCP;
        private ConnectionPoint selectedStartTimeCP;
        private ConnectionPoint selectedEndTimeCP;

        /// <summary>
        /// Registers the six outputs. Only TimeRange and TimeUnit are wired here, to the global
        /// time data part's GlobalTimeRange and GlobalTimeUnit inputs, and this needs DataProvider
        /// to be set. Until this runs the output fields are null and the setters below only cache
        /// values.
        /// </summary>
        public override void RegisterConnections()
        {
            timeRangeCP = this.RegisterOutput("TimeRange");
            timeUnitCP = this.RegisterOutput("TimeUnit");

            this.viewportStartTimeCP = this.RegisterOutput("ViewportStartTime");
            this.viewportEndTimeCP = this.RegisterOutput("ViewportEndTime");

            this.selectedStartTimeCP = this.RegisterOutput("SelectedStartTime");
            this.selectedEndTimeCP = this.RegisterOutput("SelectedEndTime");

            timeRangeCP.ConnectToDestination(this.DataProvider.ComputingEngine, this.DataProvider.ComputingEngine.GlobalTimeDataPart.InputPoint("GlobalTimeRange"));
            timeUnitCP.ConnectToDestination(this.DataProvider.ComputingEngine, this.DataProvider.ComputingEngine.GlobalTimeDataPart.InputPoint("GlobalTimeUnit"));
        }

        /// <summary>
        /// Setting a different range caches it, writes the global range and the range output, and
        /// copies its bounds to SelectedStartTime and SelectedEndTime so their outputs follow; a
        /// null value is published but leaves the selected bounds unchanged.
        /// </summary>
        public TimeRange TimeRange
        {
            get { return selectedTimeRange; }
            set
            {
                if (selectedTimeRange != value)
                {
                    selectedTimeRange = value;

                    ComputingEngine.GlobalTimeRangeCP.Value = value;

                    if (timeRangeCP != null)
                    {
                        timeRangeCP.Value = value;
                    }

                    if (value != null)
                    {
                        this.SelectedStartTime = value.Start;
                        this.SelectedEndTime = value.End;
                    }
                }
            }
        }

        /// <summary>
        /// Publishes when the unit differs from the cache or when the registered output holds a
        /// different value, so assigning the cached unit again still resyncs an output that
        /// disagrees with it. Before RegisterConnections the value is only cached.
        /// </summary>
        public TimeUnit TimeUnit
        {
            get { return timeUnit; }
            set
            {
                if (timeUnit != value || (timeUnitCP != null && !object.Equals(timeUnitCP.Value, value)))
                {
                    timeUnit = value;

                    if (timeUnitCP != null)
                    {
                        ComputingEngine.GlobalTimeUnitCP.Value = value;
                        timeUnitCP.Value = value;
                    }
                }
            }
        }

        #endregion

        #region Implementation of ITimeViewportInput

        private DateTime viewportStartTime, viewportEndTime;
        private DateTime selectedStartTime, selectedEndTime;

        /// <summary>
        /// Each of these four setters caches the value and pushes it to its output point only when
        /// the value changes and the point has been registered.
        /// </summary>
        public DateTime ViewportStartTime
        {
            get { return viewportStartTime; }
            set
            {
                if (viewportStartTime != value)
                {
                    viewportStartTime = value;

                    if (viewportStartTimeCP != null)
                    {
                        viewportStartTimeCP.Value = value;
                    }
                }
            }
        }

        public DateTime ViewportEndTime
        {
            get { return viewportEndTime; }
            set
            {
                if (viewportEndTime != value)
                {
                    viewportEndTime = value;
                    if (viewportEndTimeCP != null)
                    {
                        viewportEndTimeCP.Value = value;
                    }
                }
            }
        }

        public DateTime SelectedStartTime
        {
            get { return selectedStartTime; }
            set
            {
                if (selectedStartTime != value)
                {
                    selectedStartTime = value;
                    if (selectedStartTimeCP != null)
                    {
                        selectedStartTimeCP.Value = value;
                    }
                }
            }
        }

        public DateTime SelectedEndTime
        {
            get { return selectedEndTime; }
            set
            {
                if (selectedEndTime != value)
                {
                    selectedEndTime = value;
                    if (selectedEndTimeCP != null)
                    {
                        selectedEndTimeCP.Value = value;
                    }
                }
            }
        }

        #endregion // time viewport

        #region Custom event delegates

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion


        #endregion




        #region UI Update

        /// <summary>
        /// Gives the background series the element's time context and its palette appearance with
        /// black markers, and, once only, binds its X range to the navigator's StartTime and
        /// EndTime so the chart's horizontal extent follows the full data range.
        /// </summary>
        private void UpdateMicroSeriesVisual()
        {
            if (TimeNav != null && TimeNav.Content != null)
            {
                var microSeries = TimeNav.Content as MicroGroupSeries;

                if (microSeries != null)
                {
                    microSeries.TimeContext = TimeContext;
                    microSeries.ChartPalette.Appearance.DefaultMarkerFillColor = Colors.Black;
                    microSeries.Appearance = microSeries.ChartPalette.Appearance;

                    if (!rangeBindingDefined)
                    {
                        rangeBindingDefined = true;

                        microSeries.SetBinding(ChartCanvas.XRangeStartProperty, new Binding()
                        {
                            Path = new PropertyPath("StartTime"),
                            Source = TimeNav,
                        });

                        microSeries.SetBinding(ChartCanvas.XRangeEndProperty, new Binding()
                        {
                            Path = new PropertyPath("EndTime"),
                            Source = TimeNav,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// updates the sub-series datasource with the new time range
        /// </summary>
        private void UpdateMicroSeriesDataSource()
        {
            // Filters the computed chart items to those overlapping the navigator's full range; a
            // null input is passed through unchanged, clearing the series data.
            if (TimeNav != null && TimeNav.Content != null)
            {
                var microSeries = TimeNav.Content as MicroGroupSeries;
                var input = MicrochartDataSource as System.Collections.IEnumerable;

                // Update visual hierarchy
                try
                {
                    microSeries.DataSource = input != null ? DataSourceInTimeRange(input, TimeNav.StartTime, TimeNav.EndTime) : input;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lazily yields each item whose TimeRange property overlaps the interval: an item counts
        /// only when it ends after start and begins before end. Example: with start at hour 10 and
        /// end at hour 20, an item covering hours 0 to 10 is left out and one covering hours 9 to
        /// 11 is kept. The filtering runs when the series enumerates the result, not when this
        /// method is called.
        /// </summary>
        System.Collections.IEnumerable DataSourceInTimeRange(System.Collections.IEnumerable input, DateTime start, DateTime end)
        {
            var trPI = new GenericPropertyInfo("TimeRange");
            foreach (var item in input)
            {
                TimeRange range = (TimeRange)trPI.GetValue(item);
                if (range.End > start && range.Start < end)
                {
                    yield return item;
                }
            }
        }
        #endregion






        #region Visual Layout and Presets

        /// <summary>
        /// Update GUI CHrome
        /// </summary>
        private void RefreshVisual()
        {
            // Defers UpdateVisual to the dispatcher queue, so it runs after the current work
            // rather than inside a property change.
            DispatcherQueue.Current.QueueMethod(UpdateVisual);
        }

        /// <summary>
        /// Lays out the element grid: one star row and column per grid cell the element spans, one
        /// preset tile per column up to the number of presets, and the navigator across the columns
        /// left over. Example: spanning 6 columns with 4 presets gives tiles in columns 0-3 and the
        /// navigator in column 4 spanning 2; spanning 3 columns with 4 presets gives 3 tiles and a
        /// hidden, non-clickable navigator in cell 0,0.
        /// </summary>
        private void UpdateVisual()
        {

            // Removes from the queue the same delegate that RefreshVisual queues before laying
            // out.
            DispatcherQueue.Current.RemoveMethod(UpdateVisual);


            // Nothing is laid out until Evaluate has run once.
            if (!evaluatedOnce)
            {
                return;
            }

            LayoutGrid.Opacity = 1;

            int rowSpan = Grid.GetRowSpan(this);
            int columnSpan = Grid.GetColumnSpan(this);
            int presetColumnSpan = Math.Min(presets.Count, columnSpan);

            var rowDefinitions = LayoutGrid.RowDefinitions;
            while (rowDefinitions.Count < rowSpan)
            {
                rowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }

            while (rowDefinitions.Count > rowSpan)
            {
                rowDefinitions.RemoveAt(rowDefinitions.Count - 1);
            }

            var columnDefinitions = LayoutGrid.ColumnDefinitions;
            while (columnDefinitions.Count < columnSpan)
            {
                columnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            while (columnDefinitions.Count > columnSpan)
            {
                columnDefinitions.RemoveAt(columnDefinitions.Count - 1);
            }

            var uiCollection = LayoutGrid.Children;
            // Outside edit time all tiles are discarded and rebuilt on each pass; removing from
            // index 0 until one child remains keeps the navigator, which always sits after the
            // tiles. At edit time the existing tiles are kept and reused.
            if (RuntimeMode != RuntimeMode.DesignSurfaceView)
            {
                presetTiles.Clear();

                while (uiCollection.Count > 1)
                {
                    uiCollection.RemoveAt(0);
                }
            }

            // Ensure enough preset dashboard tiles for all presets
            int index, count;

            // Each new tile is inserted at index count, right after the existing tiles and before
            // the navigator, so tile i is always child i.
            while ((count = presetTiles.Count) < presetColumnSpan)
            {
                DashboardTile presetTile = new DashboardTile();

                presetTile.GroupName = presetGroupName;

                presetTile.Checked += PresetTile_Checked;
                uiCollection.Insert(index = count, presetTile);
                presetTiles.Add(presetTile);

                presetTile.ApplyTemplate();

            }

            // Surplus tiles are removed from the end; after both loops count equals
            // presetColumnSpan, and the fill loop below relies on that value.
            while ((count = presetTiles.Count) > presetColumnSpan)
            {
                presetTiles.RemoveAt(count - 1);
                uiCollection.RemoveAt(count - 1);
            }

            // Adjust thickness if element is transparent
            var elementThickness = Margin;

            // The grid is pulled outward by the element's own margin, and each tile and the
            // navigator get that margin back, so the children line up with the element's outer
            // edges while keeping the margin as the gap between them.
            LayoutGrid.Margin = new Thickness(-1 * elementThickness.Left, -1 * elementThickness.Top, -1 * elementThickness.Right, -1 * elementThickness.Bottom);

            // The tile style follows the style's accent or plain panel variant, with Light used
            // when there is no style or the variant is Default; a Light variant, for example,
            // selects the resource DashboardTileStyle_Light.
            var variant = ThemeVariant.Light;

            var style = DashboardStyle;

            if (style != null)
            {
                variant = Accent ? style.AccentPanelVariant : style.PanelVariant;
            }

            if (variant == ThemeVariant.Default)
            {
                variant = ThemeVariant.Light;
            }

            Style presetTileStyle = Resources["DashboardTileStyle_" + variant.ToString()] as Style;
            DataTemplate presetTileTemplate = Resources[ShowComparisonDelta ? "PresetComparisonTemplate" : "PresetTemplate"] as DataTemplate;

            // Populate the preset tile view models
            if (columnSpan - presetColumnSpan > 0)
            {
                TimeNav.Opacity = 1d;
                TimeNav.IsHitTestVisible = true;
                TimeNav.Margin = elementThickness;
                Grid.SetRow(TimeNav, 0);
                Grid.SetColumn(TimeNav, presetColumnSpan);
                Grid.SetRowSpan(TimeNav, rowSpan);
                Grid.SetColumnSpan(TimeNav, columnSpan - presetColumnSpan);
            }
            else
            {
                TimeNav.Opacity = 0d;
                TimeNav.IsHitTestVisible = false;
                Grid.SetRow(TimeNav, 0);
                Grid.SetColumn(TimeNav, 0);
                Grid.SetRowSpan(TimeNav, 1);
                Grid.SetColumnSpan(TimeNav, 1);
            }

            // In the loop below, tile i gets preset i and is checked when that preset's id equals
            // the navigator's preset value; the preset's view model receives its display name and
            // bounds and becomes the tile's content.
            var presetValue = TimeNav.PresetValue;

            for (index = 0; index < count; ++index)
            {
                var preset = presets[index];
                var presetTile = presetTiles[index];

                presetTile.ContentTemplate = presetTileTemplate;
                presetTile.Style = presetTileStyle;
                presetTile.Tag = preset;
                presetTile.Margin = elementThickness;
                presetTile.IsChecked = preset.Id == presetValue;

                var viewModel = preset.ViewModel;
                viewModel.Title = preset.DisplayName;
                viewModel.StartTime = preset.StartTime.Value;
                viewModel.EndTime = preset.EndTime.Value;

                Grid.SetRow(presetTile, 0);
                Grid.SetRowSpan(presetTile, rowSpan);
                Grid.SetColumn(presetTile, index);
                Grid.SetColumnSpan(presetTile, 1);

                presetTile.Content = viewModel;

                SetDashboardStyle(presetTile);

            }

            (Resources["MicroGroupSeriesTemplate"] as Grid).Tag = GetVisualizationTemplate();
        }

        /// <summary>
        /// Maps the visualization type to a template resource; StepArea uses the block area
        /// template, and any other value gives null. UpdateVisual stores the result on the
        /// MicroGroupSeriesTemplate proxy grid's Tag.
        /// </summary>
        private DataTemplate GetVisualizationTemplate()
        {
            switch (TimeRangeVisualization)
            {
                case TimeRangeVisualization.Bar:
                    return Resources["MicroGroupSeriesBarTemplate"] as DataTemplate;
                case TimeRangeVisualization.Line:
                    return Resources["MicroGroupSeriesLineTemplate"] as DataTemplate;
                case TimeRangeVisualization.Area:
                    return Resources["MicroGroupSeriesAreaTemplate"] as DataTemplate;
                case TimeRangeVisualization.StepArea:
                    return Resources["MicroGroupSeriesBlockAreaTemplate"] as DataTemplate;
            }

            return null;
        }

        /// <summary>
        /// With no style nothing changes here; with one, the accent or plain panel background goes
        /// to the navigator, to the TimeNavItemProxy grid and to every dashboard panel in this
        /// element.
        /// </summary>
        private void SetDashboardStyle()
        {
            var style = DashboardStyle;

            if (style != null)
            {
                var background = Accent ? style.AccentPanelBackground : style.PanelBackground;

                this.TimeNav.Background = background;
                (Resources["TimeNavItemProxy"] as Grid).Background = background;
                SetDashboardStyle(this);
            }
        }

        /// <summary>
        /// Walks the visual tree under fe breadth-first and styles every DashboardPanel it finds:
        /// background and header template are set or cleared, the palette is resolved by name when
        /// the style holds a string, and a Default variant becomes Light. Without a style the local
        /// values are cleared, so the panels fall back to their defaults.
        /// </summary>
        private void SetDashboardStyle(FrameworkElement fe)
        {
            var style = DashboardStyle;

            var panels = (from it in fe.WalkVisualTreeBreadthFirst()
                          where it is DashboardPanel
                          select it as DashboardPanel).ToList();

            foreach (var panel in panels)
            {
                if (style != null)
                {
                    Brush background;
                    ThemeVariant variant;
                    DataTemplate headerTemplate;

                    if (Accent)
                    {
                        background = style.AccentPanelBackground;
                        variant = style.AccentPanelVariant;
                        headerTemplate = style.AccentPanelHeaderTemplate;
                    }
                    else
                    {
                        background = style.PanelBackground;
                        variant = style.PanelVariant;
                        headerTemplate = style.PanelHeaderTemplate;
                    }

                    if (background != null)
                    {
                        panel.Background = background;
                    }
                    else
                    {
                        panel.ClearValue(DashboardTile.BackgroundProperty);
                    }

                    if (headerTemplate != null)
                    {
                        panel.HeaderTemplate = headerTemplate;
                    }
                    else
                    {
                        panel.ClearValue(DashboardPanel.HeaderTemplateProperty);
                    }

                    panel.Palette = style.Palette is String ? Palette.GetPalette((string)style.Palette) : (Palette)style.Palette;
                    panel.Theme = style.Theme;
                    panel.ThemeVariant = variant != ThemeVariant.Default ? variant : ThemeVariant.Light;
                }
                else
                {
                    panel.ClearValue(DashboardTile.BackgroundProperty);
                    panel.ClearValue(DashboardPanel.HeaderTemplateProperty);
                    panel.ClearValue(DashboardPanel.PaletteProperty);
                    panel.ClearValue(DashboardPanel.ThemeProperty);
                    panel.ClearValue(DashboardPanel.ThemeVariantProperty);
                }
            }
        }

        /// <summary>
        /// Converts the TimeLevel flags to TimeUnit flags for TimeContext.Levels, with None giving
        /// Unspecified. Day is also added when Hours is set and the flags' numeric value is an
        /// exact power of two (its base-2 logarithm is whole); so if Hours is a single bit and set
        /// alone, the result is Day and Hour.
        /// </summary>
        private void UpdateTimeLevels()
        {
            var timeUnit = TimeUnit.Unspecified;
            var timeLevels = TimeLevels;

            if (timeLevels != TimeLevel.None)
            {
                var minimumScalar = Math.Log((int)timeLevels, 2);
                var reducedTimeUnit = minimumScalar == Math.Truncate(minimumScalar);

                if (timeLevels.HasFlag(TimeLevel.Years))
                {
                    timeUnit |= TimeUnit.Year;
                }

                if (timeLevels.HasFlag(TimeLevel.Quarters))
                {
                    timeUnit |= TimeUnit.Quarter;
                }

                if (timeLevels.HasFlag(TimeLevel.Months))
                {
                    timeUnit |= TimeUnit.Month;
                }

                if (timeLevels.HasFlag(TimeLevel.Weeks))
                {
                    timeUnit |= TimeUnit.Week;
                }

                if (timeLevels.HasFlag(TimeLevel.Days) || (reducedTimeUnit && timeLevels.HasFlag(TimeLevel.Hours)))
                {
                    timeUnit |= TimeUnit.Day;
                }

                if (timeLevels.HasFlag(TimeLevel.Hours))
                {
                    timeUnit |= TimeUnit.Hour;
                }
            }

            TimeContext.Levels = timeUnit;
        }

        /// <summary>
        /// Rebuilds the preset list from the TimeRangePresets flags in a fixed order, All first and
        /// Today last, which becomes the tile order. Bounds are relative to the context's
        /// EffectiveDate, or the current time when it has none, using calendar nodes from a root
        /// node built for the navigator's context on that day. It then installs the presets in the
        /// navigator keyed by id, reconnects preset inputs, checks the default and lays out again.
        /// </summary>
        private void UpdateTimeRangePresets()
        {
            ResourceDictionary presetResources = new ResourceDictionary();
            List<Preset> presetList = new List<Preset>();
            var timeRangePresets = TimeRangePresets;

            if (timeRangePresets != TimeRangePreset.None)
            {
                TimeContext effectiveContext = this.TimeNav.TimeContext;

                var effectiveDate = effectiveContext.EffectiveDate ?? DateTime.Now;
                var effectiveDay = effectiveDate.Date;
                // To-date presets and Today end at the current moment when Hours is a level, and
                // otherwise at the end of the effective day.
                var endTimeDefault = TimeLevels.HasFlag(TimeLevel.Hours) ? effectiveDate : DateTimeExtensions.EndOfDay(effectiveDay);
                var startTime = TimeNav.StartTime;
                var endTime = TimeNav.EndTime;

                // Before any data has set the navigator's range both bounds are default, so All
                // spans the whole DateTime range.
                if (startTime == default(DateTime) && endTime == default(DateTime))
                {
                    startTime = DateTime.MinValue;
                    endTime = DateTime.MaxValue;
                }

                var timeNodes = TimeNode.CreateRootNode(effectiveContext, effectiveDay, effectiveDay);

                if (timeRangePresets.HasFlag(TimeRangePreset.All))
                {
                    var id = TimeRangePreset.All.ToString();
                    var timeUnit = GetTimeUnit(startTime, endTime, TimeUnit.Year, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, startTime, endTime);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.LastYear))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Year, effectiveDay, effectiveDay)[0].GetPreviousSibling();
                    var id = TimeRangePreset.LastYear.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Year, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);
                    presetResources[id] = preset;

                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.ThisYear))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Year, effectiveDay, effectiveDay)[0];
                    var id = TimeRangePreset.ThisYear.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Year, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.YearToDate))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Year, effectiveDay, effectiveDay)[0];
                    var id = TimeRangePreset.YearToDate.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Year, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, endTimeDefault);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.Last6Months))
                {
                    // The range runs from the start of the month six months before the current one
                    // to the start of the current month, leaving the current month out; if the
                    // effective day falls in month 7, the range covers months 1 to 6.
                    var end = timeNodes.GetNodes(TimeUnit.Month, effectiveDay, effectiveDay)[0];
                    var endDate = end.Start;
                    for (int x = 6; x-- > 0; ) end = end.GetPreviousSibling();
                    var startDate = end.Start;

                    var id = TimeRangePreset.Last6Months.ToString();
                    var timeUnit = GetTimeUnit(startDate, endDate, TimeUnit.Month, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, startDate, endDate);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.Last3Months))
                {
                    var end = timeNodes.GetNodes(TimeUnit.Month, effectiveDay, effectiveDay)[0];
                    var endDate = end.Start;
                    for (int x = 3; x-- > 0; ) end = end.GetPreviousSibling();
                    var startDate = end.Start;

                    var id = TimeRangePreset.Last3Months.ToString();
                    var timeUnit = GetTimeUnit(startDate, endDate, TimeUnit.Month, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, startDate, endDate);
                    presetResources[id] = preset;

                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.LastQuarter))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Quarter, effectiveDay, effectiveDay).Last().GetPreviousSibling();
                    var id = TimeRangePreset.LastQuarter.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Quarter, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.ThisQuarter))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Quarter, effectiveDay, effectiveDay).Last();
                    var id = TimeRangePreset.ThisQuarter.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Quarter, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.QuarterToDate))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Quarter, effectiveDay, effectiveDay).Last();
                    var id = TimeRangePreset.QuarterToDate.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, endTimeDefault, TimeUnit.Quarter, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, endTimeDefault);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.Last30Days))
                {
                    var id = TimeRangePreset.Last30Days.ToString();

                    // Runs from midnight 30 days before the effective day to midnight of the
                    // effective day, so the effective day itself is outside the range.
                    var timeUnit = GetTimeUnit(effectiveDay.AddDays(-30), effectiveDay, TimeUnit.Day, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, effectiveDay.AddDays(-30), effectiveDay);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.LastMonth))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Month, effectiveDay, effectiveDay)[0].GetPreviousSibling();
                    var id = TimeRangePreset.LastMonth.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Month, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.ThisMonth))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Month, effectiveDay, effectiveDay)[0];
                    var id = TimeRangePreset.ThisMonth.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Month, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.MonthToDate))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Month, effectiveDay, effectiveDay)[0];
                    var id = TimeRangePreset.MonthToDate.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, endTimeDefault, TimeUnit.Month, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, endTimeDefault);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.Last7Days))
                {
                    var id = TimeRangePreset.Last7Days.ToString();
                    var timeUnit = GetTimeUnit(effectiveDay.AddDays(-7), effectiveDay, TimeUnit.Day, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, effectiveDay.AddDays(-7), effectiveDay);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.LastWeek))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Week, effectiveDay, effectiveDay)[0].GetPreviousSibling();
                    var id = TimeRangePreset.LastWeek.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Week, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.ThisWeek))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Week, effectiveDay, effectiveDay)[0];
                    var id = TimeRangePreset.ThisWeek.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, timeNode.End, TimeUnit.Week, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, timeNode.End);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.WeekToDate))
                {
                    var timeNode = timeNodes.GetNodes(TimeUnit.Week, effectiveDay, effectiveDay)[0];
                    var id = TimeRangePreset.WeekToDate.ToString();
                    var timeUnit = GetTimeUnit(timeNode.Start, endTimeDefault, TimeUnit.Week, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, timeNode.Start, endTimeDefault);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.Yesterday))
                {
                    var id = TimeRangePreset.Yesterday.ToString();
                    var timeUnit = GetTimeUnit(effectiveDay.StartOfPreviousDay(), effectiveDay, TimeUnit.Day, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, effectiveDay.StartOfPreviousDay(), effectiveDay);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }

                if (timeRangePresets.HasFlag(TimeRangePreset.Today))
                {
                    var id = TimeRangePreset.Today.ToString();
                    var timeUnit = GetTimeUnit(effectiveDay, endTimeDefault, TimeUnit.Day, timeNodes);
                    var preset = GetOrCreatePreset(id, timeUnit, effectiveDay, endTimeDefault);

                    presetResources[id] = preset;
                    presetList.Add(preset);
                }
            }

            // The navigator looks presets up by id in this dictionary, and TimeNav.PresetValue
            // names the key of the active one.
            TimeNav.Presets = presetResources;
            presets = presetList;

            ConnectComputationSchema();

            UpdateDefaultTimeRangePreset();
            UpdateVisual();
        }

        /// <summary>
        /// If the default preset's flag is not among the enabled presets, the default moves to the
        /// first built preset, parsed by its id into DefaultTimeRangePreset, or to None when no
        /// presets are enabled; this needs DefaultTimeRangePreset to share names and values with
        /// TimeRangePreset.
        /// </summary>
        private void UpdateDefaultTimeRangePreset()
        {
            var timeRangePresets = TimeRangePresets;

            if (!timeRangePresets.HasFlag((TimeRangePreset)DefaultTimeRangePreset))
            {
                this.DefaultTimeRangePreset = timeRangePresets != TimeRangePreset.None ? (DefaultTimeRangePreset)Enum.Parse(typeof(DefaultTimeRangePreset), presets.First().Id) : DefaultTimeRangePreset.None;
            }
        }

        /// <summary>
        /// Reuses the Preset with this id from the current list when there is one, so its view
        /// model and any tile holding it survive the rebuild; otherwise it creates one owned by
        /// this element. Name, unit and bounds are overwritten every time.
        /// </summary>
        private Preset GetOrCreatePreset(string id, TimeUnit timeUnit, DateTime startTime, DateTime endTime)
        {
            var preset = GetPresetById(id);

            // Missing preset?
            if (preset == null)
            {
                preset = new Preset(this);
            }

            preset.Id = id;
            preset.DisplayName = languageHelper.GetString(id);
            preset.TimeUnit = timeUnit;
            preset.StartTime = startTime;
            preset.EndTime = endTime;

            return preset;
        }

        /// <summary>
        /// Walks down the time tree from rootNode: at each level it takes the child nodes returned
        /// for start and end, records the unit of the first, and descends into that first child. It
        /// stops when there are no more children, or when more than one node is returned and the
        /// unit is numerically at or above maxUnit. The result is the last recorded unit, or Month
        /// when start or end is default.
        /// </summary>
        private TimeUnit GetTimeUnit(DateTime start, DateTime end, TimeUnit maxUnit = TimeUnit.Year, TimeNode rootNode = null)
        {
            // Ensure TimeNav's RootNode is updated (no sure how to do this without resetting TimeContext AND updating it's EffectiveDate to force cache update)
            if (rootNode == null)
            {
                rootNode = TimeNode.CreateRootNode(TimeContext, start, end);
            }

            TimeNode[] selectedNodes = new[] { rootNode };
            TimeUnit timeUnit = TimeUnit.Month; // default

            if (start != default(DateTime) && end != default(DateTime))
            {
                while ((selectedNodes = selectedNodes[0].GetChildNodes(start, end)) != null)
                {
                    timeUnit = selectedNodes[0].TimeUnit;

                    if (selectedNodes.Length > 1 && timeUnit >= maxUnit)
                    {
                        break;
                    }
                }
            }

            return timeUnit;
        }

        #endregion


    }
}
