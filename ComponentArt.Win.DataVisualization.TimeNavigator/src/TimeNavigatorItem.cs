/*
 * A templated control for one navigator item, driving two independent visual state groups.
 * SelectionStates follows IsSelected, and CommonStates follows mouse enter, leave, press and
 * release. IsScrolling only decides whether selection transitions are animated, so items can
 * change selection instantly while scrolling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Unselected")]
    [TemplateVisualState(GroupName = "SelectionStates", Name = "Selected")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Normal")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "MouseOver")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Pressed")]
    [TemplateVisualState(GroupName = "CommonStates", Name = "Disabled")]
    public class TimeNavigatorItem: Control
    {
        /// <summary>
        /// Makes WPF look for the default style, and so the control template, under a key of this
        /// type.
        /// </summary>
        static TimeNavigatorItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TimeNavigatorItem),
                new FrameworkPropertyMetadata(typeof(TimeNavigatorItem)));
        }

        /// <summary>
        /// Mouse handlers are attached as events, and the first GoToState requests the Unselected
        /// state.
        /// </summary>
        public TimeNavigatorItem()
        {
            MouseEnter += TimeNavigatorItem_MouseEnter;
            MouseLeave += TimeNavigatorItem_MouseLeave;
            MouseLeftButtonDown += TimeNavigatorItem_MouseLeftButtonDown;
            MouseLeftButtonUp += TimeNavigatorItem_MouseLeftButtonUp;
            VisualStateManager.GoToState(this, "Unselected", true);
        }
        
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(TimeNavigatorItem), new PropertyMetadata(false, OnIsSelectedChanged));
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
        private static void OnIsSelectedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorItem item = ((TimeNavigatorItem)o);
            item.OnIsSelectedChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        /// <summary>
        /// Transitions are animated only when the item is not scrolling, so a selection change
        /// during a scroll jumps straight to the target state.
        /// </summary>
        private void OnIsSelectedChanged(bool oldValue, bool newValue)
        {
            VisualStateManager.GoToState(this, newValue ? "Selected" : "Unselected", !IsScrolling);
        }
        public static readonly DependencyProperty IsScrollingProperty = DependencyProperty.Register("IsScrolling", typeof(bool), typeof(TimeNavigatorItem), new PropertyMetadata(false, OnIsScrollingChanged));
        public bool IsScrolling
        {
            get { return (bool)GetValue(IsScrollingProperty); }
            set { SetValue(IsScrollingProperty, value); }
        }
        private static void OnIsScrollingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            TimeNavigatorItem item = ((TimeNavigatorItem)o);
            item.OnIsScrollingChanged((bool)e.OldValue, (bool)e.NewValue);
        }

        /// <summary>
        /// Reapplies the state that IsSelected implies each time scrolling starts or stops, with
        /// transitions off while newValue is true.
        /// </summary>
        private void OnIsScrollingChanged(bool oldValue, bool newValue)
        {
            VisualStateManager.GoToState(this, IsSelected ? "Selected" : "Unselected", !newValue);
        }

        /// <summary>
        /// Release goes to Normal, not MouseOver; MouseOver is entered again only by a later
        /// MouseEnter.
        /// </summary>
        private void TimeNavigatorItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            VisualStateManager.GoToState(this, "Normal", true);
        }

        private void TimeNavigatorItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            VisualStateManager.GoToState(this, "Pressed", true);
        }

        private void TimeNavigatorItem_MouseLeave(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "Normal", true);
        }

        private void TimeNavigatorItem_MouseEnter(object sender, MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, "MouseOver", true);
        }
    }
}
