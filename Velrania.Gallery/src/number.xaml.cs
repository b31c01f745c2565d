/*
 * Shows one key measure: raw input from the data provider arrives through ValueRaw, and only
 * double values are copied into Value. Evaluate then either reveals the number control and pushes
 * Value into the view model, or hides the control and sets the view model's value to zero. The
 * view model is built from the control's Title, SubTitle, Value and NumberFormat, and later
 * NumberFormat changes are forwarded to it. The tile stays transparent until the first Evaluate.
 * NumberFormat is saved as an XML attribute and restored when it parses, and the schema holds a
 * single "Value" measure.
 */
namespace Velrania.Gallery
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Xml;
    using System.Diagnostics.CodeAnalysis;
    using System.ComponentModel;
    using ComponentArt.Win.DataVisualization.Charting;
    using ComponentArt.Win.DataVisualization.Common;
    using ComponentArt.Win.DataVisualization.DataGrids;
    using ComponentArt.Win.DataVisualization.Gauges;
    using ComponentArt.Win.DataVisualization.Mapping;
    using ComponentArt.Win.DataVisualization.Utils;
    using Velrania.Runtime;

    /// <summary>
    /// Interaction logic for Number.xaml
    /// </summary>
    public sealed partial class Number : DrillThroughElement, global::Parts.ICanEvaluate
    {
        /// <summary>
        /// Defaults to 1590.0. The change callback does nothing, so the view model receives Value
        /// in CreateViewModel and Evaluate, not here.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof(double),
            typeof(Number),
            new PropertyMetadata(1590.0, OnValueChanged));

        /// <summary>
        /// Defaults to AutoDetected. Changes are forwarded to an existing view model.
        /// </summary>
        public static readonly DependencyProperty NumberFormatProperty = DependencyProperty.Register(
            "NumberFormat",
            typeof(ComponentArt.Win.DataVisualization.Utils.NumberFormat),
            typeof(Number),
            new PropertyMetadata(ComponentArt.Win.DataVisualization.Utils.NumberFormat.AutoDetected, OnNumberFormatChanged));

        /// <summary>
        /// Whatever object the provider last delivered. Only doubles are copied into Value.
        /// </summary>
        private object valueRaw;

        /// <summary>
        /// Set once a double has been evaluated and never cleared. It decides whether the NoData
        /// message appears when data later goes missing.
        /// </summary>
        private bool inputEverDefined;

        public Number()
        {
            // The tile stays invisible until Evaluate first sets Opacity to 1.
            this.Opacity = 0;

            this.InitializeComponent();
        }

        /// <summary>
        /// Null while DataContext is not a NumberViewModel.
        /// </summary>
        private NumberViewModel ViewModel {
            get {
                return this.DataContext as NumberViewModel;
            }
        }

        /// <summary>
        /// Copies the current property values into the new view model.
        /// </summary>
        protected override GalleryElementBaseViewModel CreateViewModel()
        {
            return new NumberViewModel
            {
                Title = this.Title,
                SubTitle = this.SubTitle,
                Value = this.Value,
                NumberFormat = this.NumberFormat,
            };
        }
        public double Value
        {
            get
            {
                return (double)this.GetValue(ValueProperty);
            }
            set
            {
                this.SetValue(ValueProperty, value);
            }
        }

        private static void OnValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }

        [UIProperty("Number Format")]
        public ComponentArt.Win.DataVisualization.Utils.NumberFormat NumberFormat
        {
            get
            {
                return (ComponentArt.Win.DataVisualization.Utils.NumberFormat)this.GetValue(NumberFormatProperty);
            }

            set
            {
                this.SetValue(NumberFormatProperty, value);
            }
        }

        private static void OnNumberFormatChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only with owner type Number, so this cast holds.
            Number that = (Number)o;
            that.OnNumberFormatChanged((ComponentArt.Win.DataVisualization.Utils.NumberFormat)e.OldValue, (ComponentArt.Win.DataVisualization.Utils.NumberFormat)e.NewValue);
        }

        private void OnNumberFormatChanged(ComponentArt.Win.DataVisualization.Utils.NumberFormat oldValue, ComponentArt.Win.DataVisualization.Utils.NumberFormat newValue)
        {
            // Nothing is forwarded after disposal or before a view model exists. In that case the
            // value stays on the property and CreateViewModel picks it up.
            if (!this.IsDisposed)
            {
                var viewModel = this.ViewModel;
                if (viewModel != null)
                {
                    viewModel.NumberFormat = newValue;
                }
            }
        }

        protected override void OnLanguageChanged()
        {
            // Gives the FN element the control's language so the number is formatted for that
            // culture.
            FrameworkElement formattedNumber = this.FindName("FN") as FrameworkElement;
            if (formattedNumber != null)
            {
                formattedNumber.Language = XmlLanguage.GetLanguage(this.Language);
            }

            if (this.ViewModel != null)
            {
                // '*2 +1' then '-1 /2' forces XAML to update the FormattedNumber string
                this.ViewModel.Value = (2 * this.ViewModel.Value) + 1;
                // Example: 10 becomes 21, then (21 - 1) / 2 = 10, so the value ends where it started.
                this.ViewModel.Value = (this.ViewModel.Value - 1) / 2;
            }
        }

        protected override void ConnectToDataProvider(DashboardElementSchemaItem item)
        {
            if (!this.IsDisposed)
            {
                // "ValueRaw" names the property below, so provider data arrives through its
                // setter.
                this.DefineInputProperty("ValueRaw", item.NumericVE());
            }
        }

        public object ValueRaw 
        {
            get { return this.valueRaw; }
            set 
            {
                // This is a reference comparison on object, so a freshly boxed double with the
                // same number still counts as a change.
                if (this.valueRaw != value)
                {
                    this.valueRaw = value;
                    // A non-double leaves Value at its last number. Evaluate then hides the
                    // control because ValueRaw is not a double.
                    if (value is double)
                    {
                        this.Value = (double)value;
                    }
                }
            }
        }

        public override void ConnectToDataProvider()
        {
            if (!this.IsDisposed)
            {
                // Uses the "Value" item that PopulateGESchema adds.
                this.DefineInputProperty("ValueRaw", this.Schema["Value"].NumericVE());
            }
        }

        public void Evaluate()
        {
            // The first evaluation reveals the tile.
            this.Opacity = 1;
            
            if (this.ViewModel != null)
            {
                // Tests ValueRaw rather than Value, because Value keeps the last double even when
                // the data is gone.
                if (this.ValueRaw is double)
                {
                    this.inputEverDefined = true;
                    this.MakeVisible("MyMFFCC");
                    this.HideControl(false);
                    this.ViewModel.Value = this.Value;
                }
                else
                {
                    this.HideControl(true);                    
                    // With no data, the view model shows zero behind the hidden control.
                    this.ViewModel.Value = 0;
                }
            }
        }

        private void MakeVisible(string controlName)
        {
            FrameworkElement elementToMakeVisible = this.FindName(controlName) as FrameworkElement;
            if (elementToMakeVisible != null)
            {
                elementToMakeVisible.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void HideControl(bool toHide)
        {
            var control = this.FindName("MyMFFCC") as Control;
            if (toHide)
            {
                // On first load without data NoData stays collapsed. After a real value has been
                // seen, missing data shows NoData.
                this.NoData.Visibility = this.inputEverDefined ? Visibility.Visible : Visibility.Collapsed;
                control.IsEnabled = false;
                // The control is faded and disabled rather than collapsed, so it keeps its layout
                // space.
                control.Opacity = 0.0; 
            }
            else
            {
                // Hidden rather than Collapsed, so NoData keeps its space and the layout does not
                // shift.
                this.NoData.Visibility = Visibility.Hidden;
                control.IsEnabled = true;
                control.Opacity = 1.0;                
            }
        }

        public override void HandleDesignTimeSchemaItemChange(DashboardElementSchemaItem item)
        {
            // Reconnects the input to the newly chosen schema item.
            this.ConnectToDataProvider(item);
        }

        protected override void SerializeProperties(XmlElement rootNode)
        {
            if (!this.IsDisposed)
            {
                base.SerializeProperties(rootNode);
                // Writes the enum name, for example "AutoDetected", which DeserializeProperties
                // parses back.
                rootNode.SetAttribute("NumberFormat", this.NumberFormat.ToString());
            }
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            if (!this.IsDisposed)
            {
                base.DeserializeProperties(rootNode);
                ComponentArt.Win.DataVisualization.Utils.NumberFormat numberFormat;
                // A missing attribute or unknown name leaves the current format unchanged.
                if (Enum.TryParse<ComponentArt.Win.DataVisualization.Utils.NumberFormat>(rootNode.GetAttribute("NumberFormat"), out numberFormat))
                {
                    this.NumberFormat = numberFormat;
                } 
            }
        }

        public override void PopulateGESchema()
        {
            // Without a provider the existing schema is left as it is.
            if (this.IsDisposed || this.DataProvider == null)
            {
                return;
            }

            // Clearing first keeps a single "Value" item across repeated calls.
            this.Schema.Items.Clear();
            // The one measure defaults to First aggregation, and its Input is the simulated
            // time-table value.
            this.Schema.Add(new DashboardElementSchemaItem
            {
                Id = "Value",
                InputTableType = InputTableKind.AnyTable,
                InputFieldType = InputColumnKind.NumericField,
                InputColumnCollectionKind = InputColumnCollectionKind.MultipleColumn,
                Description = "Main Value",
                AvailableAggregationRules = AggregationKind.All,
                AggregationRule = AggregationKind.First,
                Input = base.SimulatedDataManager.SimulatedTimeTableValue
            });
        }
    }
}
