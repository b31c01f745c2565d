/*
 * Builds the dashboard subtitle from a list of watched connection points. PopulateGESchema gathers
 * the engine's global time range point when a default time navigator exists, then the
 * "SelectedLabel" output of every dashboard element, and subscribes to each one's ValueChanged.
 * Any change re-runs Evaluate, which joins the non-empty values into dashboard.Subtitle. Explicit
 * disposal unsubscribes from every collected point.
 */
using Velrania.Data;
using System;
using System.Xml.Schema;
using System.Windows.Controls;
using Velrania.ComputationParts;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Data;
using Velrania.Parts;
using ComponentArt.Win.DataVisualization;
using System.Windows;
using System.Collections.ObjectModel;

namespace Velrania.Runtime
{
    public class SubtitleBuilder: GalleryElementBase, global::Parts.ICanEvaluate
    {
        private VelraniaDashboard dashboard;
        private Collection<global::Parts.ConnectionPoint> filterOutputs;

        public SubtitleBuilder(VelraniaDashboard dashboard)
        {
            this.dashboard = dashboard;
        }

        ~SubtitleBuilder()
        {
            dashboard = null;
            Dispose(false);
        }

        protected override void Dispose(bool isDisposing)
        {
            // Handlers are removed only on explicit disposal; the finalizer path skips this
            // because it passes false.
            if (isDisposing && filterOutputs != null)
            {
                foreach (var item in filterOutputs)
                    item.ValueChanged -= GlobalTimeRangeCP_ValueChanged;
            }
            base.Dispose(isDisposing);
        }

        public override void PopulateGESchema()
        {
            Schema.Items.Clear();

            var dashboardProvider = dashboard.DataProvider;
            // The base DataProvider setter calls PopulateGESchema, so the equality check keeps
            // that nested call from assigning the provider again.
            if (DataProvider != dashboardProvider)
                DataProvider = dashboardProvider;

            var computingEngine = dashboardProvider.ComputingEngine;
            if (filterOutputs != null)
            {
                foreach (var oldCp in filterOutputs)
                    oldCp.ValueChanged -= GlobalTimeRangeCP_ValueChanged;
            }
            filterOutputs = new Collection<global::Parts.ConnectionPoint>();

            // The time range point is added first, so when it is present it always leads the
            // subtitle.
            if (dashboard.DataProvider.DefaultTimeNavGE != null)
            {
                filterOutputs.Add(computingEngine.GlobalTimeRangeCP);
                computingEngine.GlobalTimeRangeCP.ValueChanged += GlobalTimeRangeCP_ValueChanged;
            }

            global::Parts.ConnectionPoint cp;
            foreach (var item in dashboard.Elements)
            {
                if (item is GalleryElementBase)
                {
                    cp = (item as GalleryElementBase).ProxyPart.OutputPoint("SelectedLabel");
                    // Elements whose proxy part has no SelectedLabel output contribute nothing.
                    if (cp != null)
                    {
                        cp.ValueChanged += GlobalTimeRangeCP_ValueChanged;
                        filterOutputs.Add(cp);
                    }
                }
            }
        }

        private void GlobalTimeRangeCP_ValueChanged(object sender, EventArgs e)
        {
            Evaluate();
        }

        public void Evaluate()
        {
            // The dashboard's language tag selects the formatting culture, falling back to the
            // thread's current culture when no language is set.
            var culture = dashboard.Language == null ? System.Globalization.CultureInfo.CurrentCulture : new System.Globalization.CultureInfo(dashboard.Language.IetfLanguageTag);
            string text = "";
            foreach (var item in filterOutputs)
            {
                // Null and empty values are skipped so no stray separators appear; for example,
                // values "North", null and "Retail" give "North, Retail".
                if (item.Value != null && item.Value.ToString() != "")
                {
                    if (text != "")
                    {
                        text += ", ";
                    }
                    if (item.Value is TimeRange)
                    {
                        // A time range is formatted with the chosen culture and the dashboard's
                        // time context, while other values use their own ToString.
                        text += (item.Value as TimeRange).ToString(true, culture, dashboard.TimeContext);
                    }
                    else
                    {
                        text += item.Value.ToString();
                    }
                }
            }
            dashboard.Subtitle = text;
        }
    }
}
