/*
 * Stands in for ComponentArt's common dashboard controls (renderers): the form-factor switcher and
 * its form factors, legends, delta indicators, tree lists and drop-down tree lists. They carry the
 * members the project calls and draw nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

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
                currentFormFactor = value;
                Content = value;
                FormFactorChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Legend : Control
    {
    }

    public class DeltaIndicator : Control
    {
    }

    public class TreeList : Control
    {
    }

    public class DropDownTreeList : Control
    {
    }
}

namespace ComponentArt.Win.DataVisualization.Common
{
    /// <summary>
    /// A tile of a dashboard panel.
    /// </summary>
    public class DashboardTile : ContentControl
    {
    }

    public class ScrollChangedEventArgs : EventArgs
    {
    }
}
