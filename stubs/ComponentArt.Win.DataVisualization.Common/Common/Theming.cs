/*
 * Stands in for ComponentArt's theme and palette model: the ThemeVariant enum, the interfaces a
 * themed control implements, Palette (named colours, with the three gauge range colours in
 * GaugesStops, and data-point colours handed out by GetColors) and ColorTable. Automatic is
 * another name of the Default variant; Accent is the variant drawn in the accent colour. Nothing here draws; UpdateTheme and UpdateEffectivePalette only
 * work out the effective values the controls read.
 */
using System.Collections.ObjectModel;
using System;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Common
{
    public enum ThemeVariant
    {
        Default,
        Automatic = Default,
        Light,
        Dark,
        Accent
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
        /// A number of colours of a part of a visual: the palette's own data-point colours when it
        /// has them (repeated as needed), else hues spread evenly around the colour wheel.
        /// </summary>
        public Color[] GetColors(string control, string part, int count)
        {
            var colors = new Color[Math.Max(count, 0)];
            for (int i = 0; i < colors.Length; i++)
            {
                if (DataPoints.Count > 0)
                {
                    colors[i] = DataPoints[i % DataPoints.Count];
                }
                else
                {
                    colors[i] = FromHue(360.0 * i / Math.Max(count, 1));
                }
            }
            return colors;
        }

        /// <summary>
        /// The data-point colours of charts, maps and grids.
        /// </summary>
        public ColorTable DataPoints { get; set; } = new ColorTable();

        private static Color FromHue(double hue)
        {
            double x = 1 - Math.Abs((hue / 60) % 2 - 1);
            double r = 0, g = 0, b = 0;
            if (hue < 60) { r = 1; g = x; } else if (hue < 120) { r = x; g = 1; } else if (hue < 180) { g = 1; b = x; }
            else if (hue < 240) { g = x; b = 1; } else if (hue < 300) { r = x; b = 1; } else { r = 1; b = x; }
            return Color.FromRgb((byte)(r * 200 + 30), (byte)(g * 200 + 30), (byte)(b * 200 + 30));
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
