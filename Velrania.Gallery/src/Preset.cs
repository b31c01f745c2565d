/*
 * Links one time-navigator preset range to a computation proxy and a tile view model. The
 * constructor keeps the owning navigator and creates an empty PresetTileViewModel.
 * DefineInputProperties reads the navigator's schema items for the main and comparison series,
 * bounds the preset's range, and defines four named inputs on the proxy part; the first access to
 * ProxyPart creates it and registers it with the navigator's computing engine. Evaluate then
 * passes whichever of the four result properties hold values through SetVMValue, which places the
 * value series, the value and the comparison number on the tile.
 */
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Runtime;
using Parts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Velrania.Gallery
{
    /// <summary>
    /// A preset (and a selection) on the time navigator
    /// </summary>
    public class Preset : ComponentArt.Win.DataVisualization.Common.TimeRangePreset, ICanEvaluate
    {
        /// <summary>
        /// The owning navigator; it supplies the schema and the computing engine the proxy part is
        /// registered with. ProxyPart and Schema both dereference it.
        /// </summary>
        private SimpleTimeNavigator timeNavigator;

        /// <summary>
        /// Creates a new time navigatation preset
        /// </summary>
        /// <param name="timeNavigator">The parent time navigator</param>
        public Preset(SimpleTimeNavigator timeNavigator)
        {
            this.timeNavigator = timeNavigator;
            // Each preset starts with its own empty tile view model, so SetVMValue has a target
            // before any result arrives.
            viewModel = new PresetTileViewModel();
        }

        /// <summary>
        /// ID of the preset - in use by the Velrania actions
        /// </summary>
        public string Id { get; set; }

        private Velrania.Parts.ProxyPart proxyPart;

        /// <summary>
        /// A static counter shared by all presets; it is incremented after each proxy is created,
        /// so names differ even when Ids repeat. For example, two presets with Id "ytd" get
        /// "TimeNavigationPreset0_ytd" and "TimeNavigationPreset1_ytd", and a null Id gives
        /// "TimeNavigationPreset0_".
        /// </summary>
        private static int count = 0;
        /// <summary>
        /// Gets or creates the corresponding computation proxy part for this preset
        /// </summary>
        public Velrania.Parts.ProxyPart ProxyPart
        {
            get
            {
                // Created lazily, so creation and engine registration happen once, on the first
                // read. Id is captured at that moment, so setting Id afterwards does not rename
                // the part. The navigator's DataProvider must already be available by then.
                if (proxyPart == null)
                {
                    proxyPart = new Velrania.Parts.ProxyPart(this, "TimeNavigationPreset" + count + "_" + Id);
                    count++;
                    timeNavigator.DataProvider.ComputingEngine.Add(proxyPart);
                }

                return proxyPart;
            }
        }

        /// <summary>
        /// Pushes the computed values to the <see cref="ViewModel"/>
        /// </summary>
        public void Evaluate()
        {
            // Each result is passed on only when it is non-null, so a result that is not yet
            // computed leaves the matching tile property at its previous value.
            if (Value != null)
                SetVMValue("Value", Value);
            if (ValueInRange != null)
                SetVMValue("ValueInRange", ValueInRange);
            if (Comparison != null)
                SetVMValue("Comparison", Comparison);
            if (ComparisonInRange != null)
                SetVMValue("ComparisonInRange", ComparisonInRange);
        }


        /// <summary>
        /// Main series
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Main value
        /// </summary>
        public object ValueInRange { get; set; }

        /// <summary>
        /// Comparison series
        /// </summary>
        public object Comparison { get; set; }

        /// <summary>
        /// Cmoparison value
        /// </summary>
        public object ComparisonInRange { get; set; }

        /// <summary>
        /// Reads through to the navigator on every access, so it follows whatever schema the
        /// navigator currently holds.
        /// </summary>
        DashboardElementSchema Schema { get { return timeNavigator.Schema; } }

        private PresetTileViewModel viewModel;

        /// <summary>
        /// View model
        /// </summary>
        public PresetTileViewModel ViewModel
        {
            get { return viewModel; }
            set { viewModel = value; }
        }

        internal void DefineInputProperties()
        {
            // Any exception ends the method silently, and inputs defined before the failure stay
            // on the proxy part.
            try
            {
                var piMain = Schema["MainSeries"];
                var piComparison = Schema["ComparisonSeries"];

                // The bounds are read at call time, so the inputs capture the preset's range as it
                // is during this call.
                var startTime = StartTime.Value;
                var endTime = EndTime.Value;

                // Open-ended bounds are moved 10 ticks inward; for example, DateTime.MaxValue
                // becomes MaxValue minus 10 ticks. This keeps the TimeRange off DateTime's extreme
                // values.
                if (startTime == DateTime.MinValue)
                    startTime = startTime.AddTicks(10);

                if (endTime == DateTime.MaxValue)
                    endTime = endTime.AddTicks(-10);

                var maxRange = new TimeRange(startTime, endTime);
                var timeUnit = TimeUnit.Value;

                var targetItem = piMain;

                // Value receives the main item's values broken down by the preset's time unit over
                // the range, and ValueInRange receives the main item's numeric value over the same
                // range. Both names match branches in SetVMValue.
                ProxyPart.DefineInput("Value", targetItem.TimeVariablesValuesByTimeUnitVE(maxRange, timeUnit));
                ProxyPart.DefineInput("ValueInRange", targetItem.NumericVE(maxRange, true));

                targetItem = piComparison;

                // The comparison inputs are defined only when the comparison lookup gives an item
                // that is still in Schema.Items. Otherwise Comparison and ComparisonInRange are
                // never defined, and Evaluate skips them while they stay null.
                if (targetItem != null && Schema.Items.Contains(targetItem))
                {
                    ProxyPart.DefineInput("Comparison", targetItem.TimeVariablesValuesByTimeUnitVE(maxRange, timeUnit));
                    ProxyPart.DefineInput("ComparisonInRange", targetItem.NumericVE(maxRange, true));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends one computed result to the tile by field name. Names other than Value,
        /// ValueInRange and ComparisonInRange leave the view model unchanged, and any exception
        /// during conversion or assignment is swallowed.
        /// </summary>
        internal void SetVMValue(string fieldName, object value)
        {
            // Can assume target and value are simple objects here
            try
            {
                if (fieldName == "Value")
                {
                    var timeRangeEnumerable = value as IEnumerable;

                    // The series is assigned only when it is an IEnumerable that yields at least
                    // one element. An empty or non-enumerable result keeps the previous series,
                    // and the probe enumerates separately from any later use by bindings.
                    if (timeRangeEnumerable != null && timeRangeEnumerable.GetEnumerator().MoveNext())
                        this.ViewModel.ValueSeries = timeRangeEnumerable;
                }
                else if (fieldName == "ValueInRange")
                {
                    this.ViewModel.Value = Convert.ToDouble(value);
                }
                else if (fieldName == "ComparisonInRange")
                {
                    // The comparison's in-range number becomes the tile's Target, the figure the
                    // tile's Value is set against.
                    this.ViewModel.Target = Convert.ToDouble(value);
                }
            }
            catch (Exception)
            {

            }
        }
    }

    /// <summary>
    /// Data for displaying a <see cref="Preset"/> on a tile
    /// </summary>
    public class PresetTileViewModel : GalleryElementBaseViewModel
    {
        /// <summary>
        /// Every setter in this view model raises a change only when object.Equals reports a
        /// difference. For doubles, NaN equals NaN here, so setting NaN twice notifies once.
        /// </summary>
        private string title;

        /// <summary>
        /// Title
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                if (!object.Equals(title, value))
                {
                    title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        private double value;

        /// <summary>
        /// Value
        /// </summary>
        public double Value
        {
            get { return value; }
            set
            {
                if (!object.Equals(this.value, value))
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        private double target;

        /// <summary>
        /// Target
        /// </summary>
        public double Target
        {
            get { return target; }
            set
            {
                if (!object.Equals(target, value))
                {
                    target = value;
                    OnPropertyChanged("Target");
                }
            }
        }

        /// <summary>
        /// For a series type that does not override Equals, this is reference equality: assigning a
        /// new instance raises ValueSeries, while mutating the current one does not.
        /// </summary>
        private object valueSeries;

        /// <summary>
        /// Series of the <see cref="Value"/>
        /// </summary>
        public object ValueSeries
        {
            get { return valueSeries; }
            set
            {
                if (!object.Equals(valueSeries, value))
                {
                    valueSeries = value;
                    OnPropertyChanged("ValueSeries");
                }
            }
        }

        /// <summary>
        /// DateTime equality compares ticks only, so assigning the same instant with a different
        /// Kind raises no change.
        /// </summary>
        DateTime startTime;

        /// <summary>
        /// Start time of this preset
        /// </summary>
        public DateTime StartTime
        {
            get { return startTime; }
            set
            {
                if (!object.Equals(startTime, value))
                {
                    startTime = value;
                    OnPropertyChanged("StartTime");
                }
            }
        }

        DateTime endTime;

        /// <summary>
        /// End time of this preset
        /// </summary>
        public DateTime EndTime
        {
            get { return endTime; }
            set
            {
                if (!object.Equals(endTime, value))
                {
                    endTime = value;
                    OnPropertyChanged("EndTime");
                }
            }
        }
    }
}
