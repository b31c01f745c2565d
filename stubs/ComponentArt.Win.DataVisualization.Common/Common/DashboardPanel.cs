/*
 * Stands in for ComponentArt's dashboard panel (a renderer): a content control that carries a
 * header template, a palette, a theme name and a theme variant for the visuals inside it. It draws
 * nothing of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.Common
{
    public abstract class DashboardPanelBase : ContentControl
    {
        public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register(
            "HeaderTemplate", typeof(DataTemplate), typeof(DashboardPanelBase), new PropertyMetadata(null));

        public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register(
            "Palette", typeof(Palette), typeof(DashboardPanelBase), new PropertyMetadata(null));

        public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register(
            "Theme", typeof(string), typeof(DashboardPanelBase), new PropertyMetadata(null));

        public static readonly DependencyProperty ThemeVariantProperty = DependencyProperty.Register(
            "ThemeVariant", typeof(ThemeVariant), typeof(DashboardPanelBase), new PropertyMetadata(ThemeVariant.Default));

        public DataTemplate HeaderTemplate
        {
            get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
            set { SetValue(HeaderTemplateProperty, value); }
        }

        public Palette Palette
        {
            get { return (Palette)GetValue(PaletteProperty); }
            set { SetValue(PaletteProperty, value); }
        }

        public string Theme
        {
            get { return (string)GetValue(ThemeProperty); }
            set { SetValue(ThemeProperty, value); }
        }

        public ThemeVariant ThemeVariant
        {
            get { return (ThemeVariant)GetValue(ThemeVariantProperty); }
            set { SetValue(ThemeVariantProperty, value); }
        }
    }

    public partial class DashboardPanel : DashboardPanelBase
    {
    }
}
