/*
 * Number-with-delta tile whose Visualization setting can turn the whole dashboard panel into a
 * coloured background. It remembers the theme variant, header template and background that the
 * current dashboard style gives MainPanel. UpdateDashboardPanel either swaps in the "Default"
 * style's panel look with a background bound to the delta indicator's ValueBrush, or puts the
 * remembered look back. It runs on Loaded, on every Visualization change and after every dashboard
 * style change, so the panel follows whichever of these happened last.
 */
using System;
using System.Windows;
using System.Windows.Data;
using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Common;
using Velrania.Runtime;
using Velrania.Data;
using System.Windows.Media;
using System.Xml;
using DeltaIndicatorControl = global::ComponentArt.Win.DataVisualization.Common.DeltaIndicator;
using System.Windows.Controls;

namespace Velrania.Gallery
{
    public sealed partial class NumberWithDelta : TargetValueRangeStopElement
    {
        /// <summary>
        /// Defaults to NumberWithDeltaVisualization.Default, and every change runs
        /// UpdateDashboardPanel through OnVisualizationChanged.
        /// </summary>
        public static readonly DependencyProperty VisualizationProperty = DependencyProperty.Register(
            "Visualization"
            , typeof(NumberWithDeltaVisualization)
            , typeof(NumberWithDelta)
            , new PropertyMetadata(NumberWithDeltaVisualization.Default, OnVisualizationChanged));
        /// <summary>
        /// These three fields hold the panel look from the last dashboard style, which the
        /// non-full-background branch puts back.
        /// </summary>
        private ThemeVariant styleVariant;
        private DataTemplate styleHeader;
        private Brush styleBackground;

        public NumberWithDelta()
        {
            this.InitializeComponent();
            this.DeltaFormat = DeltaFormat.ValueAndPercentageFromTarget;
            // Applies the visualization once the element is loaded.
            this.Loaded += this.NumberWithDelta_Loaded;
        }

        private void NumberWithDelta_Loaded(object sender, RoutedEventArgs e)
        {
            this.UpdateDashboardPanel();
        }

        /// <summary>
        /// The range runs from 0 to 2 with a neutral band that has shrunk to the single point 1.
        /// </summary>
        protected override RangeStops DefaultRangeStops
        {
            get
            {
                return new RangeStops { Minimum = 0, Maximum = 2, NeutralStart = 1, NeutralEnd = 1, ValueOrientation = ValueOrientation.Standard };
            }
        }

        [UIProperty("Visualization Type")]
        public NumberWithDeltaVisualization Visualization
        {
            get { return (NumberWithDeltaVisualization)this.GetValue(VisualizationProperty); }
            set 
            { 
                this.SetValue(VisualizationProperty, value); 
            }
        }

        private static void OnVisualizationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            NumberWithDelta target = (NumberWithDelta)o;
            target.OnVisualizationChanged((NumberWithDeltaVisualization)e.OldValue, (NumberWithDeltaVisualization)e.NewValue);
        }

        private void OnVisualizationChanged(NumberWithDeltaVisualization oldValue, NumberWithDeltaVisualization newValue)
        {
            this.UpdateDashboardPanel();
        }

        protected override void SerializeProperties(XmlElement rootNode)
        {
            base.SerializeProperties(rootNode);

            this.GalleryElementHelper.SerializeAsAttribute(rootNode, "Visualization", this.Visualization);
        }

        protected override void DeserializeProperties(XmlElement rootNode)
        {
            base.DeserializeProperties(rootNode);

            NumberWithDeltaVisualization visualization;
            // A missing or unknown name leaves the current visualization as it is.
            if (Enum.TryParse(this.GalleryElementHelper.DeserializeAsString(rootNode, "Visualization"), out visualization))
            {
                this.Visualization = visualization;
            }
        }

        /// <summary>
        /// The panel values are read after the base has applied the style and before
        /// UpdateDashboardPanel may replace them, so the fields hold the style's own look.
        /// </summary>
        protected override void OnDashboardStyleChanged()
        {
            base.OnDashboardStyleChanged();

            var dashboardPanel = this.MainPanel;

            this.styleVariant = dashboardPanel.ThemeVariant;
            this.styleHeader = dashboardPanel.HeaderTemplate;
            this.styleBackground = dashboardPanel.Background;

            this.UpdateDashboardPanel();
        }

        /// <summary>
        /// Until a dashboard style has been applied, the three saved fields are null and the else
        /// branch writes those nulls onto the panel.
        /// </summary>
        private void UpdateDashboardPanel()
        {
            var dashboardPanel = this.MainPanel;

            if (this.Visualization == NumberWithDeltaVisualization.FullBackground)
            {
                // The full background always uses the "Default" style's variant and header,
                // whatever the dashboard style is.
                var style = DashboardStyle.LoadStyle("Default");

                dashboardPanel.ThemeVariant = style.PanelVariant;
                dashboardPanel.HeaderTemplate = style.PanelHeaderTemplate;
                // The binding makes the panel background follow the brush the DI control picks for
                // the current value, so it changes colour along with the range stops.
                dashboardPanel.SetBinding(Control.BackgroundProperty, new Binding { Path = new PropertyPath("ValueBrush"), Source = this.DI });
            }
            else
            {
                dashboardPanel.ThemeVariant = this.styleVariant;
                dashboardPanel.HeaderTemplate = this.styleHeader;
                dashboardPanel.Background = this.styleBackground;
            }
        }
    }
}
