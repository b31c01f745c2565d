/*
 * Shows or hides a number display by binding the _DataContext property to the control's whole
 * DataContext and reacting to each change. The control starts transparent and becomes visible only
 * when that callback sees something worth showing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Data;

namespace Velrania.Gallery.UserControls
{
    public sealed partial class FormattedNumber
    {
        public static readonly DependencyProperty _DataContextProperty =
            DependencyProperty.Register("_DataContext", typeof(object), typeof(FormattedNumber), new PropertyMetadata(null, OnDataContextChange));

        public FormattedNumber()
        {
            InitializeComponent();
            // An empty Binding targets the DataContext itself, so every new data context passes
            // through OnDataContextChange.
            SetBinding(_DataContextProperty, new Binding());
            Opacity = 0.0;
        }

        public object _DataContext
        {
            get { return GetValue(_DataContextProperty); }
            set { SetValue(_DataContextProperty, value); }
        }

        private static void OnDataContextChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Hidden for null or for a DeltaDataItem whose Value is 0. Any other object, including
            // other types, makes it fully opaque.
            if (e.NewValue == null || (e.NewValue is DeltaDataItem && (e.NewValue as DeltaDataItem).Value == 0))
                (d as FormattedNumber).Opacity = 0.0;
            else
                (d as FormattedNumber).Opacity = 1.0;
        }
    }
}
