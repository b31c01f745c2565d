/*
 * Stands in for ComponentArt's theming helpers. UpdateTheme copies the theme name and works out
 * the light or dark variant (from the control's solid background when the variant is Default);
 * UpdateEffectivePalette is Palette.UpdateEffectivePalette as an extension.
 */
using System.Windows.Controls;
using System.Windows.Media;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public static class Theming
    {
        public static void UpdateTheme(this IThemable control)
        {
            control.EffectiveTheme = control.Theme;
            ThemeVariant variant = control.ThemeVariant;
            if (variant == ThemeVariant.Default)
            {
                variant = ThemeVariant.Light;
                var background = control is Control ? ((Control)control).Background as SolidColorBrush : null;
                if (background != null && background.Color.A > 0)
                {
                    Color c = background.Color;
                    double luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
                    if (luminance < 0.5)
                        variant = ThemeVariant.Dark;
                }
            }
            control.EffectiveThemeVariant = variant;
        }

        public static void UpdateEffectivePalette(this IPalettizable control)
        {
            Palette.UpdateEffectivePalette(control);
        }
    }
}
