/*
 * Stands in for ComponentArt's theme and palette model: the ThemeVariant enum, the interfaces a
 * themed control implements, Palette (named colours, with the three gauge range colours in
 * GaugesStops) and ColorTable. Nothing here draws; UpdateTheme and UpdateEffectivePalette only
 * work out the effective values the controls read.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Common
{
    public enum ThemeVariant
    {
        Default,
        Automatic = Default,
        Light,
        Dark
    }

    public interface IControl
    {
    }

    public interface IThemable
    {
        string Theme { get; set; }
        string EffectiveTheme { get; set; }
        ThemeVariant ThemeVariant { get; set; }
        ThemeVariant EffectiveThemeVariant { get; set; }
    }

    public interface IThemeUpdatable
    {
    }

    public interface IPalettizable
    {
        Palette Palette { get; set; }
        Palette EffectivePalette { get; set; }
    }

    public class ColorTable : Collection<Color>
    {
    }

    public class Palette
    {
        private static Palette defaultPalette;

        public Palette()
        {
            GaugesStops = new ColorTable();
        }

        /// <summary>
        /// Low, neutral and high range colours of the gauges, in that order.
        /// </summary>
        public ColorTable GaugesStops { get; set; }

        /// <summary>
        /// The palette used when a control has none of its own.
        /// </summary>
        public static Palette Default
        {
            get
            {
                if (defaultPalette == null)
                {
                    defaultPalette = new Palette();
                    defaultPalette.GaugesStops.Add(Colors.IndianRed);
                    defaultPalette.GaugesStops.Add(Colors.Gold);
                    defaultPalette.GaugesStops.Add(Colors.MediumSeaGreen);
                }
                return defaultPalette;
            }
        }

        /// <summary>
        /// The palette of a name: this stand-in knows the default palette only, so any other name
        /// gives null and the control falls back to the default.
        /// </summary>
        public static Palette GetPalette(string name)
        {
            return string.Equals(name, "Default", System.StringComparison.OrdinalIgnoreCase) ? Default : null;
        }

        /// <summary>
        /// The control's own palette, or the default one.
        /// </summary>
        public static void UpdateEffectivePalette(IPalettizable control)
        {
            control.EffectivePalette = control.Palette ?? Default;
        }
    }
}
