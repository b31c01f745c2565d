/*
 * Loads dashboard presentation settings from XAML, either by key from a shared resource dictionary
 * or by parsing a XAML stream, and creates texture elements from named data templates. Each
 * resource dictionary is created once, on first use, under its own lock, and then shared by all
 * callers. Every load method returns null instead of throwing when the key is missing, the
 * resource has the wrong type, or the XAML fails to load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Controls;

using ComponentArt.Win.DataVisualization;
using ComponentArt.Win.DataVisualization.Common;

namespace Velrania.Runtime
{
    /// <summary>
    /// A Dashboard Style provides a number of related style properties assembled as a whole to represent
    /// a complete set of dashboard element presentation preferences.
    /// </summary>
    public class DashboardStyle
    {
        /// <summary>
        /// Shared by all instances; stays null until StyleDictionary is first read.
        /// </summary>
        private static System.Windows.ResourceDictionary styleDictionary;
        private static readonly object styleDictionaryMutex = new object();

        public DashboardStyle()
        { }
        public string Theme { get; set; }
        public Object Palette { get; set; }
        public Brush TileBrush { get; set; }
        public Brush TitleBrush { get; set; }
        public Brush SubTitleBrush { get; set; }
        public Brush Background { get; set; }
        public Brush AccentTitleBrush { get; set; }
        public Brush AccentSubTitleBrush { get; set; }
        public Brush AccentBackground { get; set; }
        public Brush PanelBackground { get; set; }
        public Brush AccentPanelBackground { get; set; }
        public Brush PositiveValueBrush { get; set; }
        public Brush NegativeValueBrush { get; set; }

        public Brush SelectedBackground { get; set; }
        public Brush SelectedForeground { get; set; }
        public Brush AccentSelectedBackground { get; set; }
        public Brush AccentSelectedForeground { get; set; }

        public ThemeVariant PanelVariant { get; set; }
        public ThemeVariant AccentPanelVariant { get; set; }
        public DataTemplate PanelHeaderTemplate { get; set; }
        public DataTemplate AccentPanelHeaderTemplate { get; set; }

        private static ResourceDictionary StyleDictionary
        {
            get
            {
                // Double-checked: the outer test skips the lock once the dictionary exists, and
                // the inner test stops two threads that both passed the outer test from loading it
                // twice.
                if (styleDictionary == null)
                {
                    lock (styleDictionaryMutex)
                    {
                        if (styleDictionary == null)
                        {
                            styleDictionary = new ResourceDictionary { Source = new Uri("/Velrania.Runtime;component/DashboardStyles.xaml", UriKind.Relative) };
                        }
                    }
                }
                return styleDictionary;
            }
        }

        /// <summary>
        /// Loads the specified named style from the dashboard style resource.
        /// </summary>
        public static DashboardStyle LoadStyle(string styleName)
        {
            try
            {
                // A missing key or an entry of another type gives null; load exceptions are
                // swallowed by the catch below.
                return StyleDictionary[styleName] as DashboardStyle;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Loads a dashboard style from a XAML stream.
        /// </summary>
        public static DashboardStyle LoadStyle(System.IO.Stream stream)
        {
            try
            {
                // Reads the whole stream as text so the namespace mappings can be rewritten before
                // parsing.
                System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                string text = reader.ReadToEnd();

                // XamlReader.Parse doesn't handle "using:" so we need to convert.
                text = text.Replace("using:Velrania.Runtime", "clr-namespace:Velrania.Runtime;assembly=Velrania.Runtime");
                // The specific Common and Utils mappings are replaced before the shorter general
                // prefix, because that prefix is the start of both and replacing it first would
                // leave their suffixes behind and point them at the wrong namespace.
                text = text.Replace("using:ComponentArt.WinRT.DataVisualization.Common", "clr-namespace:ComponentArt.Win.DataVisualization.Common;assembly=ComponentArt.Win.DataVisualization.Common");
                text = text.Replace("using:ComponentArt.WinRT.DataVisualization.Utils", "clr-namespace:ComponentArt.Win.DataVisualization.Utils;assembly=ComponentArt.Win.DataVisualization.Common");
                text = text.Replace("using:ComponentArt.WinRT.DataVisualization", "clr-namespace:ComponentArt.Win.DataVisualization;assembly=ComponentArt.Win.DataVisualization.Common");

                // Parse needs one root object; a root that is not a DashboardStyle yields null.
                object style = XamlReader.Parse(text);
                return style as DashboardStyle;
            }
            catch { }

            return null;
        }
    }

    /// <summary>
    /// A Dashboard Texture represents a true or composite texture defined in XAML
    /// that gets loaded through a texture identifier (name).
    /// </summary>
    public static class DashboardTexture
    {
        /// <summary>
        /// Loaded once on first use and shared, in the same way as the style dictionary.
        /// </summary>
        private static ResourceDictionary textureDictionary;
        private static readonly object textureDictionaryMutex = new object();
        private static ResourceDictionary TextureDictionary
        {
            get
            {
                if (textureDictionary == null)
                {
                    lock (textureDictionaryMutex)
                    {
                        if (textureDictionary == null)
                            textureDictionary = new ResourceDictionary { Source = new Uri("/Velrania.Runtime;component/DashboardTextures.xaml", UriKind.Relative) };
                    }
                }
                return textureDictionary;
            }
        }

        /// <summary>
        /// Each call builds a new element from the template, so callers never share a texture
        /// instance; a missing key, a non-template entry or content that is not a FrameworkElement
        /// gives null.
        /// </summary>
        public static FrameworkElement LoadTexture(string textureName)
        {
            try
            {
                DataTemplate template = TextureDictionary[textureName] as DataTemplate;
                if (template != null)
                    return template.LoadContent() as FrameworkElement;
            }
            catch { }

            return null;
        }
    }
}
