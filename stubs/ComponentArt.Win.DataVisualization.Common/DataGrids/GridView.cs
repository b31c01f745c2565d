/*
 * Stands in for ComponentArt's data grid (a renderer): a grid view with its columns, items,
 * selection, header style and palette. It carries the members the project calls and draws nothing.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ComponentArt.Win.DataVisualization.Common;

namespace ComponentArt.Win.DataVisualization.DataGrids
{
    /// <summary>
    /// Plain properties hold the grid's columns, items, selection mode, header style and palette;
    /// the column and selected-item collections are fixed instances, and EffectivePalette falls
    /// back to Palette.Default.
    /// </summary>
    public enum GridViewSelectionMode
    {
        None,
        Single,
        Multiple
    }

    public abstract class GridViewColumn : DependencyObject
    {
        public GridLength Width { get; set; }
        public object Header { get; set; }
        public BindingBase Binding { get; set; }
        public bool AllowSorting { get; set; }
    }

    public class GridViewTextColumn : GridViewColumn
    {
    }

    public class GridViewTemplateColumn : GridViewColumn
    {
        public DataTemplate CellTemplate { get; set; }
    }

    public class GridViewColumnHeader : ContentControl
    {
    }

    public class GridView : Control
    {
        private readonly ObservableCollection<GridViewColumn> columns = new ObservableCollection<GridViewColumn>();
        private readonly ObservableCollection<object> selectedItems = new ObservableCollection<object>();

        public ObservableCollection<GridViewColumn> Columns
        {
            get { return columns; }
        }

        public ObservableCollection<object> SelectedItems
        {
            get { return selectedItems; }
        }

        public IEnumerable ItemsSource { get; set; }
        public GridViewSelectionMode SelectionMode { get; set; }
        public Style ColumnHeaderStyle { get; set; }
        public bool ShowSelectorCells { get; set; }
        public Palette Palette { get; set; }

        public Palette EffectivePalette
        {
            get { return Palette ?? Palette.Default; }
        }
    }
}
