/*
 * Stands in for ComponentArt's common dashboard controls (renderers): the form-factor switcher and
 * its form factors, legends, delta indicators, tree lists and drop-down tree lists. They carry the
 * members the project calls and draw nothing.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Common
{
    /// <summary>
    /// One layout of a visual, shown when its form factor is the current one.
    /// </summary>
    public class FormFactor : ContentControl
    {
    }

    /// <summary>
    /// Holds several form factors of one visual and shows the current one.
    /// </summary>
    [ContentProperty("FormFactors")]
    public class MultiFormFactorContentControl : ContentControl
    {
        private readonly ObservableCollection<FormFactor> formFactors = new ObservableCollection<FormFactor>();
        private FormFactor currentFormFactor;

        public event EventHandler FormFactorChanged;

        public ObservableCollection<FormFactor> FormFactors
        {
            get { return formFactors; }
        }

        public FormFactor CurrentFormFactor
        {
            get { return currentFormFactor ?? (formFactors.Count > 0 ? formFactors[0] : null); }
            set
            {
                if (currentFormFactor == value)
                    return;
                var old = currentFormFactor;
                currentFormFactor = value;
                Content = value;
                FormFactorChanged?.Invoke(this, new FormFactorChangedEventArgs { OldFormFactor = old, NewFormFactor = value });
            }
        }
    }

    public class FormFactorChangedEventArgs : EventArgs
    {
        public FormFactor OldFormFactor { get; set; }
        public FormFactor NewFormFactor { get; set; }
    }

    public class Legend : Control
    {
        public DataTemplate ItemDescriptionTemplate { get; set; }

        public Size ContainerSize { get; set; }

        public void ArrangeItems()
        {
            InvalidateArrange();
        }
    }

    /// <summary>
    /// What the percentage of a delta indicator is taken of.
    /// </summary>
    public enum PercentageFormat
    {
        Value,
        Target,
        FromTarget,
        OfTarget
    }

    public class DeltaIndicator : Control
    {
        public Visibility ValueVisibility { get; set; }
        public Visibility PercentVisibility { get; set; }
        public Visibility IndicatorVisibility { get; set; }
        public string FormatPercent { get; set; }
        public PercentageFormat PercentageFormat { get; set; }
    }

    public class ScrollChangedEventArgs : EventArgs
    {
        public double Value { get; set; }
    }

    /// <summary>
    /// The items, selection and check marks of a tree list.
    /// </summary>
    public abstract class TreeListBase : Control
    {
        private readonly ObservableCollection<object> selectedItems = new ObservableCollection<object>();
        private readonly ObservableCollection<object> checkedItems = new ObservableCollection<object>();
        private readonly ObservableCollection<object> items = new ObservableCollection<object>();
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public IEnumerable ItemsSource { get; set; }

        public ObservableCollection<object> Items
        {
            get { return items; }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (object.Equals(selectedItem, value))
                    return;
                var old = selectedItem;
                selectedItem = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(Selector.SelectionChangedEvent,
                    old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
            }
        }

        public ObservableCollection<object> SelectedItems
        {
            get { return selectedItems; }
        }

        public ObservableCollection<object> CheckedItems
        {
            get { return checkedItems; }
        }

        public double Indent { get; set; }
        public bool ShowCheckBoxes { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public DataTemplate LeafIconTemplate { get; set; }
        public DataTemplate NonLeafIconTemplate { get; set; }
        public Brush ItemSelectedBackground { get; set; }
        public Brush ItemSelectedForeground { get; set; }
    }

    public partial class TreeList : TreeListBase
    {
        public event EventHandler<ScrollChangedEventArgs> HorizontallyScrolled;
    }

    public partial class DropDownTreeList : TreeListBase
    {
    }

    public class DropDownList : Selector
    {
    }
}

namespace ComponentArt.Win.DataVisualization.Common
{
    /// <summary>
    /// A tile of a dashboard panel.
    /// </summary>
    public class DashboardTile : RadioButton
    {
    }
}
