/*
 * Static helpers for the viewer's WPF side. IsNullOrEmpty tests for no data. DateTimeRegex matches
 * ISO-style date strings. LoadFromEmbeddedResources turns a XAML manifest resource into an object.
 * GetFirstDescendantOfType searches the visual tree. SetSeriesNumberFormat pushes one popup number
 * format down into every chart series, including the nested sub-series of composite series.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Collections;
using ComponentArt.Win.DataVisualization.Charting;
using ComponentArt.Win.DataVisualization.Utils;
using ComponentArt.Win.DataVisualization.Data;

namespace Velrania.Runtime
{
    public static class Utils
    {
        /// <summary>
        /// Checks whether the passed in object is null or has no data
        /// </summary>
        /// <param name="obj">object to be used for null check</param>
        /// <returns>True if null, false otherwise</returns>
        public static bool IsNullOrEmpty(object obj)
        {
            // Any enumerable that yields no first item counts as empty, so an empty string is also
            // true. GenericTable.Empty is compared by reference, so only that shared instance
            // matches, not another table with no rows.
            return obj == null 
                || (obj is IEnumerable && !(obj as IEnumerable).GetEnumerator().MoveNext())
                || obj == GenericTable.Empty;
        }

        #region Date-time Support methods

        /// <summary>
        /// Matches four-two-two digit groups joined by hyphens, optionally followed by 'T' or
        /// whitespace, two-digit hours, minutes and seconds, and an optional trailing Z. Groups 1–3
        /// hold the date parts, group 4 the whole time suffix, and groups 6–8 the time parts.
        /// </summary>
        public static readonly Regex DateTimeRegex = new Regex(@"^(\d{4})-(\d{2})-(\d{2})((T|\s+)(\d{2}):(\d{2}):(\d{2})Z?)?$");

        #endregion

        /// <summary>
        /// Loads a control from a xaml resource file in the calling assembly.
        /// The XAML resource must end with control name suffixed with ".xaml"
        /// </summary>
        /// <param name="assemblySelectionType">Type that is used to selct the assembly</param>
        /// <param name="resourceName">Name of resource xaml</param>
        public static Object LoadFromEmbeddedResources(Type assemblySelectionType, string resourceName)
        {
            // The check ignores case and looks for "xaml" without a dot, so a name such as
            // "Panelxaml" gets no extension added.
            if (!resourceName.ToLower().EndsWith("xaml"))
            {
                resourceName += ".xaml";
            }
            try
            {
                Assembly assembly = assemblySelectionType.Assembly;
                string[] resList = assembly.GetManifestResourceNames();
                string resFullName = null;

                for (int i = 0; i < resList.Length; i++)
                {
                    // The first manifest name that ends with the requested name wins, ignoring
                    // case. A request for "Chart.xaml" can therefore match "PieChart.xaml" if that
                    // resource is listed first.
                    if (resList[i].ToLower().EndsWith(resourceName.ToLower()))
                    {
                        resFullName = resList[i];
                        break;
                    }
                }

                if (resFullName != null)
                {
                    using (Stream stream = assembly.GetManifestResourceStream(resFullName))
                    {
                        if (stream != null)
                        {
                            StreamReader sr = new StreamReader(stream);
                            string xamlString = sr.ReadToEnd();
                            return XamlReader.Parse(xamlString);
                        }
                    }
                }
                throw new Exception(" Resource not found");
            }
            catch (Exception e)
            {
                // This also wraps the "Resource not found" case and any XamlReader parse error, so
                // callers get one exception type with the resource name in its message.
                throw new Exception("Cannot load resource '" + resourceName + "': " + e.Message);
            }
        }

        #region Visual Tree Utilities

        public static DependencyObject GetFirstDescendantOfType(this DependencyObject start, Type type)
        {
            // Depth-first, pre-order search that tests the start node first. Both an exact type
            // and a subclass count as a match. Only visual children are visited, so it returns
            // null until the tree has been built.
            if (start.GetType() == type || start.GetType().IsSubclassOf(type))
                return start;
            var childrenCount = VisualTreeHelper.GetChildrenCount(start);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(start, i);
                var found = GetFirstDescendantOfType(child, type);
                if (found != null)
                    return found;
            }
            return null;
        }
        #endregion

        #region Chart

        public static void SetSeriesNumberFormat(this ChartBase chart, NumberFormat numberFormat, bool allowAbbreviated)
        {
            var nf = numberFormat;
            if (!allowAbbreviated)
            {
                // Only the two NoAbbreviation formats are remapped when abbreviation is not
                // allowed: NoAbbreviation becomes Default and DollarNoAbbreviation becomes Dollar.
                // Every other format is passed through unchanged.
                switch (numberFormat)
                {
                    case NumberFormat.NoAbbreviation:
                        nf = NumberFormat.Default;
                        break;
                    case NumberFormat.DollarNoAbbreviation:
                        nf = NumberFormat.Dollar;
                        break;
                }
            }
            foreach (var series in chart.DataSeries)
            {
                SetSeriesNumberFormat(series, nf);
            }
        }

        private static void SetSeriesNumberFormat(SeriesBase series, NumberFormat numberFormat)
        {
            series.PopupValueFormat = numberFormat;
            // Composite series are recursed into, so sub-series nested at any depth get the same
            // popup format.
            if (series is CompositeSeries)
            {
                foreach (var itemSeries in (series as CompositeSeries).SubSeries)
                {
                    SetSeriesNumberFormat(itemSeries, numberFormat);
                }
            }
        }

        public static double legendPositionTreshold = 1.4;

        #endregion
    }
}
