/*
 * Base of the pointers on a linear scale: the scale, and where the pointer sits across it
 * (Alignment). A relative offset is a share of the scale's height. The pointer redraws when the
 * scale or any of its properties change.
 */
using System;
using System.Windows;

namespace ComponentArt.Win.DataVisualization.Gauges
{
    public abstract class LinearPointer : Pointer, ILinearPointer
    {
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(LinearScale), typeof(LinearPointer), new PropertyMetadata(null, OnScaleChanged));

        /// <summary>
        /// Defaults to Center. A change redraws through Pointer.OnVisualPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty AlignmentProperty = DependencyProperty.Register(
            "Alignment", typeof(LinearPointerAlignment), typeof(LinearPointer), new PropertyMetadata(LinearPointerAlignment.Center, OnVisualPropertyChanged));

        public LinearScale Scale
        {
            get { return (LinearScale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public LinearPointerAlignment Alignment
        {
            get { return (LinearPointerAlignment)GetValue(AlignmentProperty); }
            set { SetValue(AlignmentProperty, value); }
        }

        /// <summary>
        /// In RelativeToScale mode, Offset is multiplied by the scale's height across this pointer,
        /// which is ActualHeight for a Horizontal scale and ActualWidth for a Vertical one. For
        /// example, Offset 0.25 on a horizontal scale with a pointer 40 high gives 10. With no
        /// scale, relative mode gives 0, and every other mode returns Offset unchanged.
        /// </summary>
        public override double ActualOffset
        {
            get
            {
                LinearScale scale = Scale;
                if (MappingMode != PointerMappingMode.RelativeToScale)
                {
                    return Offset;
                }
                return scale == null ? 0 : Offset * scale.GetActualHeight(this);
            }
        }

        /// <summary>
        /// Unsubscribes from the old scale first, so only the current scale can trigger redraws.
        /// The pointer then redraws once for the new scale, or for null.
        /// </summary>
        private static void OnScaleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var pointer = (LinearPointer)o;
            if (e.OldValue != null)
            {
                ((LinearScale)e.OldValue).ScaleChanged -= pointer.Scale_ScaleChanged;
            }
            if (e.NewValue != null)
            {
                ((LinearScale)e.NewValue).ScaleChanged += pointer.Scale_ScaleChanged;
            }
            pointer.UpdateVisual();
        }

        private void Scale_ScaleChanged(object sender, EventArgs e)
        {
            UpdateVisual();
        }

        /// <summary>
        /// With no scale the ratio is 0, so relative colour stops are read at position 0.
        /// </summary>
        protected override double GetValueRatio(double value)
        {
            LinearScale scale = Scale;
            return scale == null ? 0 : scale.GetValueRatio(value);
        }
    }
}
