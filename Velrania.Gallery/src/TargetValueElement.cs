/*
 * Base for KPI elements that compare a main value with a target and show the difference through
 * DeltaIndicator controls. PopulateGESchema declares two numeric lookup inputs,
 * ConnectToDataProvider binds them by name to ValueRaw and TargetRaw, and Evaluate later copies
 * those raw doubles into Value, Target and the view model, switching between the named MyMFFCC
 * control and the NoData panel. NumberFormat, ValueOrientation and DeltaFormat are pushed into the
 * view model when set, and the format settings also restyle every DeltaIndicator found in the
 * visual tree. The three settings are saved to and read back from XML attributes.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Xml;

    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Runtime;

    public abstract class TargetValueElement : DrillThroughElement, ITargetValueControl, global::Parts.ICanEvaluate
    {
        /// <summary>
        /// Defaults to PositiveNegativePercentageTwoDecimals; a change reaches the view model and
        /// restyles the delta indicators.
        /// </summary>
        public static readonly DependencyProperty NumberFormatProperty
            = DependencyProperty.Register("NumberFormat", typeof(NumberFormat), typeof(TargetValueElement),
                                          new PropertyMetadata(NumberFormat.PositiveNegativePercentageTwoDecimals, OnNumberFormatChanged));

        /// <summary>
        /// Defaults to AlignEnd; a change is passed to the view model only and does not touch the
        /// indicators.
        /// </summary>
        public static readonly DependencyProperty ValueOrientationProperty
            = DependencyProperty.Register("ValueOrientation", typeof(ValueOrientation), typeof(TargetValueElement),
                                          new PropertyMetadata(ValueOrientation.Standard, OnValueOrientationChanged));

        /// <summary>
        /// Three-section .NET formats for positive, negative and zero values. With this one 0.125
        /// gives " (13%)", -0.125 gives the same text without a sign, and 0 gives " (0%)".
        /// </summary>
        protected const string PercentFormatWithValueLabel = "{0: (#%); (#%); (0%)}";
        /// <summary>
        /// One decimal place: 0.125 shows as 12.5% and -0.125 also as 12.5%, because the negative
        /// section has no minus sign.
        /// </summary>
        protected const string PercentFormatNoValueLabel = "{0:#.#%;#.#%;0%}";
        /// <summary>
        /// Same as above but keeps the sign, so -0.125 shows as -12.5%.
        /// </summary>
        protected const string PercentFormatNoValueLabelPosNeg = "{0:#.#%;-#.#%;0%}";

        /// <summary>
        /// Plain field rather than a dependency property; its setter does the view model and
        /// indicator updates itself.
        /// </summary>
        private DeltaFormat deltaFormat;
        /// <summary>
        /// Becomes true once Evaluate has seen two numeric inputs and is never reset; it decides
        /// whether missing data later shows the NoData panel or leaves both parts hidden.
        /// </summary>
        private bool inputEverDefined;
        /// <summary>
        /// Both items are created once and kept, because ConnectToDataProvider tells them apart by
        /// reference.
        /// </summary>
        private DashboardElementSchemaItem valueItem;
        private DashboardElementSchemaItem comparisonItem;

        public TargetValueElement()
        {
            // Stays invisible until Evaluate runs for the first time and sets Opacity to 1.
            Opacity = 0;
            Loaded += TargetValueElement_Loaded;
        }

        public double Value { get; set; }

        public double Target { get; set; }
        
        /// <summary>
        /// Filled through DefineInputProperty using the names "ValueRaw" and "TargetRaw" built from
        /// strings, so these property names must match what ConnectToDataProvider builds.
        /// </summary>
        public object ValueRaw { get; set; }

        public object TargetRaw { get; set; }

        [UIProperty("Number Format")]
        public NumberFormat NumberFormat
        {
            get { return (NumberFormat)GetValue(NumberFormatProperty); }
            set { SetValue(NumberFormatProperty, value); }
        }

        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TargetValueElement _this = (TargetValueElement)o;
            _this.OnNumberFormatChanged((NumberFormat)e.OldValue, (NumberFormat)e.NewValue);
        }

        /// <summary>
        /// The view model is optional here; when DataContext is not a TargetValueElementViewModel
        /// only the indicators are restyled.
        /// </summary>
        private void OnNumberFormatChanged(NumberFormat oldValue, NumberFormat newValue)
        {
            if (!IsDisposed)
            {
                var vm = ViewModel;
                if (vm != null)
                {
                    vm.NumberFormat = newValue;
                }
                UpdateDeltaIndicatorControls();
            }
        }

        [UIProperty("Value Direction")]
        public ValueOrientation ValueOrientation
        {
            get { return (ValueOrientation)GetValue(ValueOrientationProperty); }
            set { SetValue(ValueOrientationProperty, value); }
        }

        private static void OnValueOrientationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TargetValueElement _this = (TargetValueElement)o;
            _this.OnValueOrientationChanged((ValueOrientation)e.OldValue, (ValueOrientation)e.NewValue);
        }

        protected virtual void OnValueOrientationChanged(ValueOrientation oldValue, ValueOrientation newValue)
        {
            if (!IsDisposed)
            {
                var vm = ViewModel;
                if (vm != null)
                {
                    vm.ValueOrientation = newValue;
                }
            }
        }

        [UIProperty("Delta Label")]
        public DeltaFormat DeltaFormat
        {
            get
            {
                return deltaFormat;
            }
            set
            {
                deltaFormat = value;

                if (!IsDisposed)
                {
                    var vm = ViewModel;
                    if (vm != null)
                    {
                        vm.DeltaFormat = value;
                    }

                    UpdateDeltaIndicatorControls();
                }
            }
        }

        /// <summary>
        /// Null whenever DataContext holds anything other than a TargetValueElementViewModel, which
        /// is why every caller checks it.
        /// </summary>
        private TargetValueElementViewModel ViewModel
        {
            get
            {
                return DataContext as TargetValueElementViewModel;
            }
        }

        /// <summary>
        /// Snapshots the current title, values and format settings into a new view model.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            return new TargetValueElementViewModel
            {
                Title = Title,
                SubTitle = SubTitle,
                Value = Value,
                Target = Target,
                NumberFormat = NumberFormat,
                ValueOrientation = ValueOrientation
            };
        }
        
        /// <summary>
        /// Setting DataContext to null and back makes bindings evaluate again, so text formatted
        /// for the old language is redone; this is done only when the element has a visual parent.
        /// </summary>
        protected override void OnLanguageChanged()
        {
            if (!IsDisposed)
            {
                var p = VisualTreeHelper.GetParent(this);

                if (p != null)
                {
                    var dataContext = DataContext;
                    DataContext = null;
                    DataContext = dataContext;
                }
            }
        }

        /// <summary>
        /// Walks down through wrapper elements to the one that holds real content: a
        /// MultiFormFactorContentControl becomes its current form factor, a single-child host
        /// becomes its first visual child, and a Viewbox becomes its Child. For example a
        /// ContentPresenter holding a Viewbox around a Grid resolves to the Grid. Recursion stops
        /// at the first element that is none of these or has no child.
        /// </summary>
        private static void ResolveChildElement(ref UIElement e)
        {
            DependencyObject newChild = null;

            // if e is MFFCC then replace with the current form 
            // factor element.
            if (e is MultiFormFactorContentControl)
            {
                newChild = ((MultiFormFactorContentControl)e).CurrentFormFactor;
            }
            else if (e is ContentControl
                || e is ItemsControl
                || e is ContentPresenter)
            {
                // if e is a contentpresenter or other element that hosts
                // a single child, then replace with that child.
                if (VisualTreeHelper.GetChildrenCount(e) != 0)
                {
                    // Only the first visual child is followed, so further children of an
                    // ItemsControl are not searched from here.
                    newChild = VisualTreeHelper.GetChild(e, 0);
                }
            }
            // if e is a viewbox grab its child
            else if (e is Viewbox)
            {
                newChild = ((Viewbox)e).Child;
            }

            if (newChild != null && newChild is UIElement)
            {
                e = (UIElement)newChild;
                ResolveChildElement(ref e);
            }
        }

        private void UpdateDeltaIndicatorControls()
        {
            // A null Content yields no indicators, so nothing is changed.
            var deltaIndicators = GetChildElements<ComponentArt.Win.DataVisualization.Common.DeltaIndicator>((UIElement)Content);
                
            foreach (var deltaIndicator in deltaIndicators)
            {
                UpdateDeltaIndicatorControl(deltaIndicator);
            }
        }

        /// <summary>
        /// Maps DeltaFormat onto the indicator's visibility flags and percent format.
        /// PercentageOfTarget shows the signed percent with IndicatorVisibility collapsed, while
        /// Value clears FormatPercent and leaves PercentageFormat as it was. Any value not listed
        /// leaves the indicator unchanged.
        /// </summary>
        protected virtual void UpdateDeltaIndicatorControl(ComponentArt.Win.DataVisualization.Common.DeltaIndicator deltaIndicator)
        {
            switch (DeltaFormat)
            {
                case DeltaFormat.None:
                    deltaIndicator.Visibility = System.Windows.Visibility.Collapsed;
                    break;

                case DeltaFormat.PercentageFromTarget:
                    deltaIndicator.Visibility = System.Windows.Visibility.Visible;
                    deltaIndicator.ValueVisibility = System.Windows.Visibility.Collapsed;
                    deltaIndicator.PercentVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.IndicatorVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.FormatPercent = PercentFormatNoValueLabel;
                    deltaIndicator.PercentageFormat = PercentageFormat.FromTarget;
                    break;

                case DeltaFormat.PercentageOfTarget:
                    deltaIndicator.Visibility = System.Windows.Visibility.Visible;
                    deltaIndicator.ValueVisibility = System.Windows.Visibility.Collapsed;
                    deltaIndicator.PercentVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.IndicatorVisibility = System.Windows.Visibility.Collapsed;
                    deltaIndicator.FormatPercent = PercentFormatNoValueLabelPosNeg;
                    deltaIndicator.PercentageFormat = PercentageFormat.OfTarget;
                    break;

                case DeltaFormat.Value:
                    deltaIndicator.Visibility = System.Windows.Visibility.Visible;
                    deltaIndicator.ValueVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.PercentVisibility = System.Windows.Visibility.Collapsed;
                    deltaIndicator.IndicatorVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.FormatPercent = String.Empty;
                    break;

                case DeltaFormat.ValueAndPercentageFromTarget:
                    deltaIndicator.Visibility = System.Windows.Visibility.Visible;
                    deltaIndicator.ValueVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.PercentVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.IndicatorVisibility = System.Windows.Visibility.Visible;
                    deltaIndicator.FormatPercent = PercentFormatWithValueLabel;
                    deltaIndicator.PercentageFormat = PercentageFormat.FromTarget;
                    break;
            }
        }

        /// <summary>
        /// Lazy depth-first search that yields the parent itself when it is a T and then each
        /// resolved child subtree in visual order. Because each child is first passed through
        /// ResolveChildElement, the search looks inside the current form factor or host content
        /// rather than the wrapper's own visual children.
        /// </summary>
        private static IEnumerable<T> GetChildElements<T>(UIElement parent) where T : UIElement
        {
            if (parent != null)
            {
                if (parent is T)
                    yield return (T)parent;
                var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childrenCount; ++i)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is UIElement)
                    {
                        var uiChild = (UIElement) child;
                        ResolveChildElement(ref uiChild);
                      
                        foreach (var descendant in GetChildElements<T>(uiChild))
                            yield return descendant;
                    }
                }
            }
            
        }

        /// <summary>
        /// Removing the handler before adding it keeps a repeated Loaded event from subscribing
        /// twice, which would restyle the indicators twice per change.
        /// </summary>
        private void TargetValueElement_Loaded(object sender, RoutedEventArgs e)
        {
            var mffc = FindName("MyMFFCC") as MultiFormFactorContentControl;
            if (mffc != null)
            {
                mffc.FormFactorChanged -= MFFCC_FormFactorChanged;
                mffc.FormFactorChanged += MFFCC_FormFactorChanged;
            }
            UpdateDeltaIndicatorControls();
        }
        
        /// <summary>
        /// UpdateLayout builds the new form factor's visual tree so the search that follows can
        /// find its indicators; any error from the layout pass is ignored and the restyle still
        /// runs.
        /// </summary>
        private void MFFCC_FormFactorChanged(object sender, EventArgs e)
        {
            try
            {
                var mffc = (MultiFormFactorContentControl)sender;
                mffc.UpdateLayout();
            }
            catch
            {
            }
            UpdateDeltaIndicatorControls();
        }

        /// <summary>
        /// Any item that is not the cached valueItem, including ComparisonValue, is bound to
        /// TargetRaw; valueItem goes to ValueRaw.
        /// </summary>
        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            var prefix = (item == valueItem) ? "Value" : "Target";
            base.DefineInputProperty(String.Concat(prefix, "Raw"), item.NumericVE());
        }

        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
             ConnectToDataProvider(item);
        }

        /// <summary>
        /// Copies the raw inputs into Value, Target and the view model only when both are boxed
        /// doubles, so a boxed int or decimal counts as missing. For example ValueRaw 120.0 and
        /// TargetRaw 100.0 set Value 120 and Target 100 and show the control. If a later evaluation
        /// gets a null, the NoData panel appears and both values drop to 0; if no valid pair was
        /// ever seen, both control and panel stay hidden.
        /// </summary>
        public void Evaluate()
        {
            // Set before the view model check, so the element becomes visible even when no view
            // model is attached.
            Opacity = 1;

            if (ViewModel != null)
            {
                if (ValueRaw is double && TargetRaw is double)
                {
                    Value = (double)ValueRaw;
                    Target = (double)TargetRaw;
                    ViewModel.Value = (double)ValueRaw;
                    ViewModel.Target = (double)TargetRaw;
                    HideControl(false);
                    inputEverDefined = true;
                }
                else
                {
                    if (inputEverDefined)
                    {
                        HideControl(true);
                        Value = 0;
                        Target = 0;
                        ViewModel.Value = 0;
                        ViewModel.Target = 0;
                    }
                    else
                    {
                        ShowContents(false, false);
                    }
                }
            }
        }

        private void HideControl(bool toHide)
        {
            if (toHide)
            {
                ShowContents(false, true);
            }
            else
            {
                ShowContents(true, false);
            }
        }

        /// <summary>
        /// Showing the control takes priority: if both flags are true the NoData panel stays
        /// hidden. A missing MyMFFCC or NoData element throws inside the try and the exception is
        /// swallowed.
        /// </summary>
        private void ShowContents(bool showControl, bool showNoData)
        {
            try
            {
                var control = FindName("MyMFFCC") as Control;
                var noData = FindName("NoData") as FrameworkElement;

                if (showControl)
                {
                    showNoData = false;
                }
                else if (showNoData)
                {
                    showControl = false;
                }

                if (showControl)
                {
                    control.Visibility = Visibility.Visible;
                    control.IsEnabled = true;
                    control.Opacity = 1;
                    noData.Visibility = Visibility.Collapsed;

                    // Layout runs before restyling so indicators inside a newly shown form factor
                    // exist in the visual tree.
                    control.UpdateLayout();
                    UpdateDeltaIndicatorControls();
                }
                else
                {
                    // In Render mode the hidden states change nothing, so the control keeps
                    // whatever it showed before.
                    if (this.RuntimeMode == RuntimeMode.Running)
                    {
                        return;
                    }
                    control.IsEnabled = false;
                    control.Opacity = 0;
                    noData.Visibility = showNoData ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the three settings as enum names after the base attributes; nothing is written
        /// once disposed.
        /// </summary>
        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;
            
            base.SerializeProperties(rootNode);
            rootNode.SetAttribute("ValueOrientation", ValueOrientation.ToString());
            rootNode.SetAttribute("NumberFormat", NumberFormat.ToString());
            rootNode.SetAttribute("DeltaFormat", DeltaFormat.ToString());
        }

        /// <summary>
        /// A missing or unparsable ValueOrientation or NumberFormat attribute keeps the current
        /// value, but a missing or bad DeltaFormat falls back to ValueAndPercentageFromTarget, so
        /// XML without that attribute still shows both value and percentage.
        /// </summary>
        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (IsDisposed)
                return;
            
            base.DeserializeProperties(rootNode);

            ValueOrientation valueOrientation;
            if (Enum.TryParse(rootNode.GetAttribute("ValueOrientation"), out valueOrientation))
                ValueOrientation = valueOrientation;

            NumberFormat numberFormat;
            if (Enum.TryParse(rootNode.GetAttribute("NumberFormat"), out numberFormat))
                NumberFormat = numberFormat;

            DeltaFormat deltaFormat;
            if (Enum.TryParse(rootNode.GetAttribute("DeltaFormat"), out deltaFormat))
                DeltaFormat = deltaFormat;
            else
                DeltaFormat = DeltaFormat.ValueAndPercentageFromTarget;
            
        }

        /// <summary>
        /// Items are created on the first call and reused, so the reference check in
        /// ConnectToDataProvider keeps working; the schema is then cleared and refilled in the
        /// order Value, ComparisonValue. Nothing happens once disposed or before a data provider
        /// exists.
        /// </summary>
        public override void PopulateGESchema()
        {
            if (IsDisposed || DataProvider == null)
                return;

            if (valueItem == null)
            {
                valueItem = new DashboardElementSchemaItem
                {
                    Id = "Value",
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    Input = SimulatedDataManager.SimulatedTimeTableValue,
                    AvailableAggregationRules = AggregationKind.All,
                    AggregationRule = AggregationKind.Sum,
                    Description = "Main Value"
                };
                comparisonItem = new DashboardElementSchemaItem
                {
                    Id = "ComparisonValue",
                    InputTableType = InputTableKind.AnyTable,
                    InputFieldType = InputColumnKind.NumericField,
                    InputColumnCollectionKind = InputColumnCollectionKind.SingleColumn,
                    Input = SimulatedDataManager.SimulatedTimeComparisonTableValue,
                    AvailableAggregationRules = AggregationKind.All,
                    AggregationRule = AggregationKind.Sum,
                    Description = "Comparison Value"
                };
            }


            Schema.Items.Clear();
            Schema.Add(valueItem);
            Schema.Add(comparisonItem);
        }
        
    }
}
