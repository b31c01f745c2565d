/*
 * Stands in for ComponentArt's data grid (a renderer): a grid view with its columns, selection and
 * palette. It carries the members the project calls and draws nothing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace ComponentArt.Win.DataVisualization.DataGrids
{
    public enum GridViewSelectionMode
    {
        None,
        Single,
        Multiple
    }

    public abstract class GridViewColumn : DependencyObject
    {
    }

    public class GridViewTextColumn : GridViewColumn
    {
    }

    public class GridViewTemplateColumn : GridViewColumn
    {
    }

    public class GridViewColumnHeader : ContentControl
    {
    }

    public class GridView : Control
    {
        private readonly ObservableCollection<GridViewColumn> columns = new ObservableCollection<GridViewColumn>();

        public ObservableCollection<GridViewColumn> Columns
        {
            get { return columns; }
        }
    }
}
