/*
 * Debounces changes coming from a time navigator and a date-time data hierarchy, then publishes
 * them together as one snapshot. SetupBindings ties the internal inputs XRangeStart, XRangeEnd and
 * TimeUnit to the navigator, and ties DataSource to the hierarchy's OutputDataSet. Every input
 * change calls InvalidateOutputs, which arms a one-shot timer unless one is already pending. The
 * timer callback posts to the dispatcher, where SetOutputs copies the inputs into the public
 * ViewportStartTime, ViewportEndTime and OutputDataSet and passes the time unit to the hierarchy.
 * Nothing is bound until both TimeNavigator and DataHierarchy are set.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ComponentArt.Win.DataVisualization.Common;
using System.Threading;
using ComponentArt.Win.DataVisualization;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    public class TimeNavigatorDataManager : FrameworkElement
    {

        /// <summary>
        /// The timer is created without a due time, so it stays idle until InvalidateOutputs arms
        /// it.
        /// </summary>
        public TimeNavigatorDataManager() {
            timer = new Timer(TimerCallback);
        }

        // Navigator
        public static readonly DependencyProperty TimeNavigatorProperty =
            DependencyProperty.Register("TimeNavigator", typeof(TimeNavigator), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnTimeNavigatorChanged));
        public TimeNavigator TimeNavigator
        {
            get { return (TimeNavigator)GetValue(TimeNavigatorProperty); }
            set { SetValue(TimeNavigatorProperty, value); }
        }
        /// <summary>
        /// Rebinds whenever the navigator is replaced; SetupBindings does nothing until
        /// DataHierarchy is also set.
        /// </summary>
        static void OnTimeNavigatorChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager manager = ((TimeNavigatorDataManager)o);
            manager.SetupBindings();
        }


        // Hierarchy
        public static readonly DependencyProperty DataHierarchyProperty =
            DependencyProperty.Register("DataHierarchy", typeof(DataHierarchyDateTime), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnDataHierarchyChanged));
        public DataHierarchyDateTime DataHierarchy
        {
            get { return (DataHierarchyDateTime)GetValue(DataHierarchyProperty); }
            set { SetValue(DataHierarchyProperty, value); }
        }
        static void OnDataHierarchyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager manager = ((TimeNavigatorDataManager)o);
            manager.SetupBindings();
        }

        // RefreshDelay
        public static readonly DependencyProperty RefreshDelayProperty =
            DependencyProperty.Register("RefreshDelay", typeof(int), typeof(TimeNavigatorDataManager), new PropertyMetadata(100, OnRefreshDelayChanged));
        /// <summary>
        /// Milliseconds to wait after the first input change before publishing; it is read only
        /// when the timer is armed, so a new value applies from the next arming.
        /// </summary>
        public int RefreshDelay
        {
            get { return (int)GetValue(RefreshDelayProperty); }
            set { SetValue(RefreshDelayProperty, value); }
        }
        static void OnRefreshDelayChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager timeNavigatorDataView = ((TimeNavigatorDataManager)o);
        }


        // ViewportStartTime
        public static readonly DependencyProperty ViewportStartTimeProperty =
            DependencyProperty.Register("ViewportStartTime", typeof(DateTime), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnViewportStartTimeChanged));
        /// <summary>
        /// Published copy of XRangeStart, written only by SetOutputs, so it trails the navigator by
        /// the refresh delay.
        /// </summary>
        public DateTime ViewportStartTime
        {
            get { return (DateTime)GetValue(ViewportStartTimeProperty); }
            set { SetValue(ViewportStartTimeProperty, value); }
        }
        static void OnViewportStartTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager manager = ((TimeNavigatorDataManager)o);
        }

          
        // ViewportEndTime
        public static readonly DependencyProperty ViewportEndTimeProperty =
            DependencyProperty.Register("ViewportEndTime", typeof(DateTime), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnViewportEndTimeChanged));
        public DateTime ViewportEndTime
        {
            get { return (DateTime)GetValue(ViewportEndTimeProperty); }
            set { SetValue(ViewportEndTimeProperty, value); }
        }
        static void OnViewportEndTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager manager = ((TimeNavigatorDataManager)o);
        }


        // OutputDataSet
        public static readonly DependencyProperty OutputDataSetProperty =
            DependencyProperty.Register("OutputDataSet", typeof(object), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnOutputDataSetChanged));
        /// <summary>
        /// Published copy of DataSource, written in the same step as the viewport bounds so that
        /// consumers see a range and data that match.
        /// </summary>
        public object OutputDataSet
        {
            get { return GetValue(OutputDataSetProperty); }
            set { SetValue(OutputDataSetProperty, value); }
        }
        static void OnOutputDataSetChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager manager = ((TimeNavigatorDataManager)o);
        }


        /// <summary>
        /// Bound to the navigator's ViewportStartTime by SetupBindings; a change schedules a
        /// refresh instead of updating the outputs directly.
        /// </summary>
        internal static readonly DependencyProperty XRangeStartProperty =
        DependencyProperty.Register("XRangeStart", typeof(DateTime), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnXRangeStartChanged));

        internal DateTime XRangeStart
        {
            get { return (DateTime)GetValue(XRangeStartProperty); }
            set { SetValue(XRangeStartProperty, value); }
        }
        private static void OnXRangeStartChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager p = (TimeNavigatorDataManager)o;
            p.InvalidateOutputs("XRangeStart");
        }

        internal static readonly DependencyProperty XRangeEndProperty =
        DependencyProperty.Register("XRangeEnd", typeof(DateTime), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnXRangeEndChanged));

        internal DateTime XRangeEnd
        {
            get { return (DateTime)GetValue(XRangeEndProperty); }
            set { SetValue(XRangeEndProperty, value); }
        }
        private static void OnXRangeEndChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager p = (TimeNavigatorDataManager)o;
            p.InvalidateOutputs("XRangeEnd");
        }

        /// <summary>
        /// Mirrors the hierarchy's OutputDataSet; SetOutputs compares it by reference with
        /// previousDataSource to tell whether new data has arrived.
        /// </summary>
        internal static readonly DependencyProperty DataSourceProperty =
          DependencyProperty.Register("DataSource", typeof(object), typeof(TimeNavigatorDataManager), new PropertyMetadata(null, OnDataSourceChanged));

        internal object DataSource
        {
            get { return GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }
        private static void OnDataSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager p = (TimeNavigatorDataManager)o;
            p.InvalidateOutputs("DataSource");
        }


        internal static readonly DependencyProperty TimeUnitProperty =
          DependencyProperty.Register("TimeUnit", typeof(TimeUnit), typeof(TimeNavigatorDataManager), new PropertyMetadata(OnTimeUnitChanged));
        internal TimeUnit TimeUnit
        {
            get { return (TimeUnit)GetValue(TimeUnitProperty); }
            set { SetValue(TimeUnitProperty, value); }
        }
        private static void OnTimeUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorDataManager p = (TimeNavigatorDataManager)o;
            p.InvalidateOutputs("TimeUnit");
        }

        /// <summary>
        /// Returns early until both sources exist; SetBinding on an already bound property replaces
        /// the old binding, so a second call after either source changes retargets all four inputs.
        /// </summary>
        private void SetupBindings()
        {
            if (TimeNavigator == null || DataHierarchy == null) return;
            Binding b2 = new Binding
            {
                Path = new PropertyPath("ViewportStartTime"),
                Source = TimeNavigator,
            };
            BindingOperations.SetBinding(this, XRangeStartProperty, b2);
            Binding b3 = new Binding
            {
                Path = new PropertyPath("ViewportEndTime"),
                Source = TimeNavigator,
            };
            BindingOperations.SetBinding(this, XRangeEndProperty, b3);
            Binding b5 = new Binding
            {
                Path = new PropertyPath("ItemTimeUnit"),
                Source = TimeNavigator,
            };
            BindingOperations.SetBinding(this, TimeUnitProperty, b5);
            Binding b6 = new Binding
            {
                Path = new PropertyPath("OutputDataSet"),
                Source = DataHierarchy,
            };
            BindingOperations.SetBinding(this, DataSourceProperty, b6);
        }

        /// <summary>
        /// While isTimerActive is set, later changes are absorbed, so the delay counts from the
        /// first change in a burst rather than the last: with the default of 100, changes at 0 and
        /// 60 ms are published together at about 100 ms. The due time is clamped to at least 10 ms,
        /// and a period of 0 makes the timer fire only once.
        /// </summary>
        private void InvalidateOutputs(string cause)
        {
            if (!isTimerActive)
            {
                timer.Change(Math.Max(10, RefreshDelay), 0);
                isTimerActive = true;
            }
        }

      
        /// <summary>
        /// Runs on a thread-pool thread, so the work is posted to this element's dispatcher;
        /// dependency properties can only be read and written on the thread that owns them.
        /// </summary>
        void TimerCallback(object status)
        {
            Dispatcher.BeginInvoke(new Action(() => SetOutputs()));
        }

        Timer timer;
        /// <summary>
        /// Values from the last full publish, used by SetOutputs to detect a change in the time
        /// unit alone.
        /// </summary>
        object previousDataSource;
        TimeUnit previousTimeUnit;
        /// <summary>
        /// True from arming the timer until SetOutputs runs; it is read and written only on the
        /// dispatcher thread.
        /// </summary>
        bool isTimerActive;
        void SetOutputs()
        {
            // Cleared first so that the InvalidateOutputs call in the branch below can arm the
            // timer again.
            isTimerActive = false;
            // When only the unit changed, DataSource still holds data for the old unit, and
            // publishing now would pair the new range with stale data. Instead the hierarchy is
            // given the new unit and another tick is scheduled. On that tick previousTimeUnit
            // already matches, so the full publish runs whether or not new data arrived in
            // between.
            if (TimeUnit != previousTimeUnit && DataSource == previousDataSource)
            {
                // just the timeunit changed 
                InvalidateOutputs("Waiting for Data");
                if (DataHierarchy != null) DataHierarchy.TimeUnit = TimeUnit;
                previousTimeUnit = TimeUnit;
                return;
            }
            ViewportStartTime = XRangeStart;
            ViewportEndTime = XRangeEnd;
            OutputDataSet = DataSource;
            // Needed when the unit and the data changed in the same burst, because the branch
            // above is skipped in that case.
            if (DataHierarchy != null) DataHierarchy.TimeUnit = TimeUnit;
            previousDataSource = DataSource;
            previousTimeUnit = TimeUnit;
            // A due time of -1 (Timeout.Infinite) leaves the timer idle until the next
            // InvalidateOutputs.
            timer.Change(-1, 0);
        }
    }
}
