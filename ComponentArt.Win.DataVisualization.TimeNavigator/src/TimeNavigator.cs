/*
 * Implements a time-range navigator. StartTime and EndTime bound the whole axis, the viewport
 * properties choose the visible slice, and the selected properties hold the chosen range. Times
 * move between three spaces: absolute DateTime ticks, logical fractions 0..1 of the whole range,
 * and visual pixels across the viewport panel. Property changes and input handlers mostly queue
 * UpdateOptimalDrillLevel, UpdateElementsLayout, UpdateSelectionLayout or UpdateFromScrollBar on a
 * DispatcherQueue. Each of those removes its own pending copy when it runs, so a burst of changes
 * collapses into one pass. Viewport changes go through an AnimationContext whose steps drive the
 * read-only Actual* properties that drawing reads, while selections made during an animation are
 * parked in deferred fields until it completes. Nothing renders until OnApplyTemplate has found
 * the named template parts and the viewport panel has a nonzero width.
 */
namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;
using ComponentArt.Win.DataVisualization.Common;
using ComponentArt.Win.DataVisualization.Input;
using ComponentArt.Win.DataVisualization.Utils;
/// <summary>
/// Represents a control for selecting a time range.
/// </summary>
[ContentProperty("Content")]
public class TimeNavigator : ContentControl, IControl, IDisposable, IThemable, IPalettizable, ITimeNavigatorRenderer
{
private const string ItemTemplateUndefinedMessage = "ItemTemplate is null or undefined.";
private const string GroupTemplateUndefinedMessage = "GroupTemplate is null or undefined.";
private const double MouseWheelZoomFactor = 2.0;
private const double TouchPinchZoomFactor = 2.0;
private const double OffscreenRenderOffset = 300;
private const int DoubleClickThresholdMs = 200;
private const int MouseWheelIgnoreDirectionThresholdMs = 50;
private const double EdgeZoneWidth = 50.0;
private const int EdgeZoneAnimationSpeed = 33;
private const int EdgeZoneAnimationStartMs = 500;
private const double EdgeZoneAnimationBase = 5.0;
private const int EdgeZoneMultiplierStartMs = 250;
private const int EdgeZoneMultiplierMaxMs = 1500;
private const double EdgeZoneMultiplierMax = 16.0;
private const int AnimationDurationMs = 850;
private static readonly Point NoPoint = new Point(-10000, -10000);
/// <summary>
/// The drill table, ordered from the coarsest unit to the finest. UpdateOptimalDrillLevel picks the
/// row whose LowerBound..UpperBound contains the logical viewport length, and GetThreshold finds a
/// unit's row for Zoom and View. It starts as one Undefined row spanning 0..1, so only the root
/// node is shown until UpdateViewportBounds rebuilds the table from the real range and width.
/// </summary>
private List<ViewportThreshold> viewportThresholds;
private Canvas itemCanvas;
private Canvas itemAnnotationsCanvas;
private Canvas groupCanvas;
private Canvas groupAnnotationsCanvas;
private Canvas selectionCanvas;
private Canvas selectionIndicatorCanvas;
private FrameworkElement selectionIndicator;
private FrameworkElement selectionShade;
private FrameworkElement viewportShadeLeft;
private FrameworkElement viewportShadeRight;
/// <summary>
/// Shared deferred-work queue. QueueMethod schedules a call and RemoveMethod drops a pending one;
/// every layout method calls RemoveMethod on itself first, so repeated requests made in one burst
/// end in a single run. IsQueued lets UpdateSelectionLayout skip work that a pending element layout
/// will redo.
/// </summary>
private DispatcherQueue dispatcherQueue;
private ManipulationManager manipulationManager;
private AnnotationCompositor itemAnnotations;
private AnnotationCompositor groupAnnotations;
private ResizableScrollBar scrollBar;
private TimeNavigatorSelection selection;
private Panel viewportPanel;
private Panel bodyPanel;
private Panel inputPanel;
/// <summary>
/// Together with lastMouseWheelSign and mouseWheelReversedSignOnce, this filters out a single wheel
/// event whose direction flips within MouseWheelIgnoreDirectionThresholdMs of the previous one; see
/// InputPanel_MouseWheel.
/// </summary>
private DateTime lastMouseWheelTime = DateTime.Now;
/// <summary>
/// A single node spanning StartTime..EndTime with TimeUnit.Undefined. Every item and group node
/// comes from its GetNodes, so it must be rebuilt whenever the bounds or the TimeContext change, or
/// the caches would describe a stale range.
/// </summary>
private TimeNode rootNode;
/// <summary>
/// Node caches for the actual group unit and the actual item unit. They are sorted by time and
/// cover the drawn range plus up to one viewport length of padding on each side. They are set to
/// null whenever the unit or the context changes, so the next EnsureTimeNodes fetches them fresh
/// instead of extending nodes of the wrong unit.
/// </summary>
private TimeNode[] groupNodes;
private TimeNode[] itemNodes;
/// <summary>
/// Cleared by the first UpdateElementsLayout that finds the control ready. Until then PresetValue
/// changes are not applied and UpdatePresetValue does nothing, so a preset set in markup is applied
/// once, against a measured control, during that first layout.
/// </summary>
private bool isFirstRender = true;
private bool isLoaded;
private bool templateApplied;
private bool onApplyTemplateRunOnce;
/// <summary>
/// True from the first thumb-track event until EndScroll. While it is set, UpdateScrollBarLayout
/// leaves the scroll bar alone and animation steps keep the current units unless the viewport is
/// also being resized.
/// </summary>
private bool isScrolling;
/// <summary>
/// Coalescing flags: changing both ends one after the other queues only one range event. The old
/// range is the one captured by the first change, and the new range is read when the event finally
/// runs.
/// </summary>
private bool isRaiseViewportTimeRangeChangedQueued;
private bool isRaiseSelectedTimeRangeChangedQueued;
private bool mouseInBounds;
/// <summary>
/// Smallest allowed viewport as a fraction of the whole range, computed in UpdateViewportBounds and
/// capped at 0.9. While it is 1, every zoom is clamped to the full range and the scroll bar is
/// disabled.
/// </summary>
private double smallestViewportSize;
private double lastMouseWheelSign;
private bool mouseWheelReversedSignOnce;
/// <summary>
/// Read by SetSelectedTimeRange. In DoubleClick zoom mode, selections made while this is true are
/// parked in the deferred fields instead of being applied.
/// </summary>
private bool inDoubleClickThreshold;
private DispatcherTimer doubleClickTimer;
/// <summary>
/// Drag state for the selection control. The anchor fields hold the end that stays fixed while a
/// handle moves. The actualSelectionDrag fields accumulate the raw pointer time, and the
/// selectionDrag fields hold the same values shifted back inside StartTime..EndTime. All of them
/// are null outside a drag, and layout and snapping read anchor first, then drag, then the
/// property.
/// </summary>
private DateTime? selectionAnchorStart;
private DateTime? selectionAnchorEnd;
private DateTime? selectionDragStart;
private DateTime? selectionDragEnd;
private DateTime? actualSelectionDragStart;
private DateTime? actualSelectionDragEnd;
/// <summary>
/// Selection parked while an animation runs with DeferSelectionWhenAnimating. Layout and
/// ZoomToSelection prefer these values over the properties, SetDeferredSelection commits them, and
/// setting either SelectedStartTime or SelectedEndTime clears its field.
/// </summary>
private DateTime? deferredSelectionStart;
private DateTime? deferredSelectionEnd;
/// <summary>
/// True from a left press on an item or group element until the gesture completes or a tap or
/// double tap is handled. While it is true, hover tracking does not replace focusedElement and
/// further presses are ignored.
/// </summary>
private bool isMouseDownOnItem;
private Point lastMouseClickPoint = NoPoint;
/// <summary>
/// Times under the pointer at the press and at the latest move during an item-drag selection. They
/// are not kept in order; DragMin and DragMax sort them.
/// </summary>
private DateTime? mouseDragStart;
private DateTime? mouseDragEnd;
/// <summary>
/// Unit of the pressed node, and the canvas children whose highlights follow the drag. Null
/// controls mean the pressed node's unit matches neither actual unit, so the drag highlights
/// nothing.
/// </summary>
private TimeUnit selectionDragUnit;
private UIElementCollection selectionDragControls;
private DateTime inEdgeZoneTime = DateTime.MaxValue;
private bool inEdgeZone;
private bool scrollInEdgeZone;
private double edgeZoneDirection;
private DispatcherTimer edgeZoneTimer;
private AnimationContext animationContext;
/// <summary>
/// A counter, not a flag. Each DeferAnimation needs a matching EndDeferAnimation, and while the
/// count is above zero viewport changes jump instead of animating. The constructor starts it at one
/// and the first ready UpdateElementsLayout releases it, so the first viewport appears without
/// animation.
/// </summary>
private int animationDeferCount;
/// <summary>
/// Raised while UpdateScrollBarLayout writes the thumb size, so ScrollBar_ViewportSizeChanged can
/// tell the control's own writes from a user resize.
/// </summary>
private bool isManualViewportResize;
/// <summary>
/// True from the first user resize of the thumb until EndScroll. It lets animation steps change
/// units even while isScrolling is set.
/// </summary>
private bool isViewportResize;
/// <summary>
/// Reentrancy counter. While it is above zero, PresetValue changes are not turned into navigation
/// and ItemTimeUnit changes do not recompute the preset, so applying or matching a preset cannot
/// trigger itself again.
/// </summary>
private int inUpdatePresetValue;
/// <summary>
/// None when idle, Selection while a press on an element drives a drag selection, and Manipulation
/// once a second touch point turns the gesture into pan and pinch.
/// </summary>
private InputMode inputMode;
private bool isMouseOverInputPanel;
/// <summary>
/// Element under the pointer that currently shows the MouseOver or Pressed visual state. It is kept
/// through a press so the pressed state can be reset later.
/// </summary>
private UIElement focusedElement;
private bool InUpdatePresetValue
{
get
{
	return inUpdatePresetValue > 0;
}
}
static TimeNavigator()
{
	// Points default style lookup at this type, so the theme's template with its PART_ children is
	// applied.
	DefaultStyleKeyProperty.OverrideMetadata(typeof(TimeNavigator), new FrameworkPropertyMetadata(typeof(TimeNavigator)));
}
/// <summary>
/// Initializes a new instance of the <see cref="TimeNavigator"/> class.
/// </summary>
public TimeNavigator()
{
	// Subscribed first so size changes during loading already queue a drill-level or layout pass.
	SizeChanged += TimeNavigator_SizeChanged;
	Loaded += TimeNavigator_Loaded;
	dispatcherQueue = DispatcherQueue.Current;
	// Setting TimeContext runs OnTimeContextChanged, which builds a root node. At this point
	// StartTime and EndTime are still default, so no viewport bounds are computed yet.
	TimeContext = new TimeContext();
	// Placeholder table: one Undefined row covering every viewport length until real thresholds
	// exist.
	viewportThresholds = new List<ViewportThreshold> { new ViewportThreshold(TimeUnit.Undefined, 1, 0) };
	// Item annotations use the short format and group annotations the long format.
	itemAnnotations = new AnnotationCompositor { UseLongFormat = false };
	ItemAnnotationSchemas = new TimeFormattingSchemaCollection();
	groupAnnotations = new AnnotationCompositor { UseLongFormat = true };
	GroupAnnotationSchemas = new TimeFormattingSchemaCollection();
	animationContext = new AnimationContext();
	animationContext.ViewportTimeRangeChanged += AnimationContext_ViewportTimeRangeChanged;
	animationContext.AnimationCompleted += AnimationContext_AnimationCompleted;
	Presets = new ResourceDictionary();
	// Balanced by the EndDeferAnimation in the first ready UpdateElementsLayout.
	DeferAnimation();
}
public event RoutedPropertyChangedEventHandler<DateTime> ViewportStartTimeChanged;
public event RoutedPropertyChangedEventHandler<DateTime> ViewportEndTimeChanged;
public event RoutedPropertyChangedEventHandler<TimeRange> ViewportTimeRangeChanged;
public event RoutedPropertyChangedEventHandler<DateTime> SelectedStartTimeChanged;
public event RoutedPropertyChangedEventHandler<DateTime> SelectedEndTimeChanged;
public event RoutedPropertyChangedEventHandler<TimeRange> SelectedTimeRangeChanged;
public event RoutedPropertyChangedEventHandler<TimeUnit> GroupTimeUnitChanged;
public event RoutedPropertyChangedEventHandler<TimeUnit> ItemTimeUnitChanged;
private void RaiseViewportStartTimeChangedEvent(DateTime oldValue, DateTime newValue)
{
	// The delegate is copied to a local before the null test, so an unsubscribe on another path
	// between the test and the call cannot null it out.
	var handler = ViewportStartTimeChanged;
	if (handler != null)
	{
		handler(this, new RoutedPropertyChangedEventArgs<DateTime>(oldValue, newValue));
	}
}
private void RaiseViewportEndTimeChangedEvent(DateTime oldValue, DateTime newValue)
{
	var handler = ViewportEndTimeChanged;
	if (handler != null)
	{
		handler(this, new RoutedPropertyChangedEventArgs<DateTime>(oldValue, newValue));
	}
}
private void QueueRaiseViewportTimeRangeChangedEvent(TimeRange oldValue)
{
	// Only the first change in a dispatcher pass queues the event; later ones find the flag set
	// and return.
	if (!isRaiseViewportTimeRangeChangedQueued)
	{
		isRaiseViewportTimeRangeChangedQueued = true;
		dispatcherQueue.InvokeMethod(() =>
		{
			RaiseViewportTimeRangeChangedEvent(oldValue);
		});
	}
}
private void RaiseViewportTimeRangeChangedEvent(TimeRange oldValue)
{
	// Cleared before the handlers run, so a change made inside a handler queues a fresh event.
	isRaiseViewportTimeRangeChangedQueued = false;
	var handler = ViewportTimeRangeChanged;
	if (handler != null)
	{
		// The new value is read here, after all queued changes, so it reports the clamped final
		// range.
		var newValue = new TimeRange(BoundedViewportStartTime, BoundedViewportEndTime);
		handler(this, new RoutedPropertyChangedEventArgs<TimeRange>(oldValue, newValue));
	}
}
private void RaiseSelectedStartTimeChangedEvent(DateTime oldValue, DateTime newValue)
{
	var handler = SelectedStartTimeChanged;
	if (handler != null)
	{
		handler(this, new RoutedPropertyChangedEventArgs<DateTime>(oldValue, newValue));
	}
}
private void RaiseSelectedEndTimeChangedEvent(DateTime oldValue, DateTime newValue)
{
	var handler = SelectedEndTimeChanged;
	if (handler != null)
	{
		handler(this, new RoutedPropertyChangedEventArgs<DateTime>(oldValue, newValue));
	}
}
private void QueueRaiseSelectedTimeRangeChangedEvent(TimeRange oldValue)
{
	if (!isRaiseSelectedTimeRangeChangedQueued)
	{
		isRaiseSelectedTimeRangeChangedQueued = true;
		dispatcherQueue.InvokeMethod(() =>
		{
			// Preset matching runs before the handlers, so they see a PresetValue consistent with
			// the new selection. Passing true also requires a matching preset's unit to equal
			// ItemTimeUnit.
			UpdatePresetValue(true);
			RaiseSelectedTimeRangeChangedEvent(oldValue);
		});
	}
}
private void RaiseSelectedTimeRangeChangedEvent(TimeRange oldValue)
{
	isRaiseSelectedTimeRangeChangedQueued = false;
	var handler = SelectedTimeRangeChanged;
	if (handler != null)
	{
		var newValue = new TimeRange(BoundedSelectedStartTime, BoundedSelectedEndTime);
		handler(this, new RoutedPropertyChangedEventArgs<TimeRange>(oldValue, newValue));
	}
}
private void RaiseGroupTimeUnitChangedEvent(TimeUnit oldValue, TimeUnit newValue)
{
	var handler = GroupTimeUnitChanged;
	if (handler != null)
	{
		handler(this, new RoutedPropertyChangedEventArgs<TimeUnit>(oldValue, newValue));
	}
}
private void RaiseItemTimeUnitChangedEvent(TimeUnit oldValue, TimeUnit newValue)
{
	var handler = ItemTimeUnitChanged;
	if (handler != null)
	{
		handler(this, new RoutedPropertyChangedEventArgs<TimeUnit>(oldValue, newValue));
	}
}
/// <summary>
/// Gets or sets the <see cref="TimeContext"/> represented by this time navigator.
/// </summary>
public TimeContext TimeContext
{
	get { return (TimeContext)GetValue(TimeContextProperty); }
	set { SetValue(TimeContextProperty, value); }
}
public static readonly DependencyProperty TimeContextProperty = DependencyProperty.Register("TimeContext", typeof(TimeContext), typeof(TimeNavigator), new PropertyMetadata(null, OnTimeContextChanged));
private static void OnTimeContextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnTimeContextChanged((TimeContext)e.OldValue, (TimeContext)e.NewValue);
}
/// <summary>
/// Rewires PropertyChanged so an edit to any property of the context also rebuilds everything, just
/// like replacing the context.
/// </summary>
private void OnTimeContextChanged(TimeContext oldValue, TimeContext newValue)
{
	if (oldValue != null)
	{
		oldValue.PropertyChanged -= OnTimeContextChanged;
	}
	if (newValue != null)
	{
		newValue.PropertyChanged += OnTimeContextChanged;
	}
	OnTimeContextChanged();
}
private void OnTimeContextChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
{
	OnTimeContextChanged();
}
private void OnTimeContextChanged()
{
	// Rebuilds from scratch: a new root node, emptied node caches and cleared annotations, because
	// nodes from the old context or calendar are no longer valid.
	var startTime = BoundedStartTime;
	var endTime = BoundedEndTime;
	rootNode = TimeNode.CreateRootNode(TimeContext, startTime, endTime);
	itemNodes = null;
	groupNodes = null;
	if (itemAnnotations != null)
	{
		itemAnnotations.Clear();
	}
	if (groupAnnotations != null)
	{
		groupAnnotations.Clear();
	}
	// Bounds and units are recomputed only once both ends are set; default DateTime means the end
	// is not set yet.
	if (startTime != default(DateTime) && endTime != default(DateTime))
	{
		UpdateViewportBounds();
		dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
	}
}
/// <summary>
/// Gets or sets the <see cref="TimeUnit"/> that determines the group time nodes' granularity.
/// </summary>
public TimeUnit GroupTimeUnit
{
	get { return (TimeUnit)GetValue(GroupTimeUnitProperty); }
	set { SetValue(GroupTimeUnitProperty, value); }
}
public static readonly DependencyProperty GroupTimeUnitProperty = DependencyProperty.Register("GroupTimeUnit", typeof(TimeUnit), typeof(TimeNavigator), new PropertyMetadata(TimeUnit.Undefined, OnGroupTimeUnitChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnGroupTimeUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnGroupTimeUnitChanged((TimeUnit)e.OldValue, (TimeUnit)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnGroupTimeUnitChanged(TimeUnit oldValue, TimeUnit newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	// With AutoDrillOnZoom, UpdateOptimalDrillLevel writes the actual units itself and the public
	// unit only mirrors its choice. Without it, the public value becomes the drawn unit right
	// away.
	if (!AutoDrillOnZoom)
	{
		SetActualGroupTimeUnit(newValue);
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
	RaiseGroupTimeUnitChangedEvent(oldValue, newValue);
}
/// <summary>
/// Gets a value indicating the drill level of the group time nodes as set by <see cref="TimeNavigator"/> when it is auto-drilling.
/// </summary>
public TimeUnit ActualGroupTimeUnit
{
	get { return (TimeUnit)GetValue(ActualGroupTimeUnitProperty); }
	// The setter is empty so bindings cannot change the value. Writes go through
	// SetActualGroupTimeUnit.
	set { }
}
public static readonly DependencyProperty ActualGroupTimeUnitProperty = DependencyProperty.Register("ActualGroupTimeUnit", typeof(TimeUnit), typeof(TimeNavigator), new PropertyMetadata(TimeUnit.Undefined, OnActualGroupTimeUnitChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnActualGroupTimeUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnActualGroupTimeUnitChanged((TimeUnit)e.OldValue, (TimeUnit)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnActualGroupTimeUnitChanged(TimeUnit oldValue, TimeUnit newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	// The cached group nodes belong to the old unit.
	groupNodes = null;
	// Any SetValue not made through SetActualGroupTimeUnit is undone by writing the old value
	// back. That nested write runs with the counter raised, so its own change callback does not
	// revert it again.
	if (!InSetActualGroupTimeUnit)
	{
		SetActualGroupTimeUnit(oldValue);
	}
}
private bool InSetActualGroupTimeUnit
{
	get
	{
		return inSetActualGroupTimeUnit > 0;
	}
}
private int inSetActualGroupTimeUnit;
private void SetActualGroupTimeUnit(TimeUnit value)
{
	// Raises the counter around the write so OnActualGroupTimeUnitChanged accepts it.
	inSetActualGroupTimeUnit++;
	SetValue(ActualGroupTimeUnitProperty, value);
	inSetActualGroupTimeUnit--;
}
/// <summary>
/// Gets or sets the <see cref="TimeUnit"/> that determines the item time nodes' granularity.
/// </summary>
public TimeUnit ItemTimeUnit
{
	get { return (TimeUnit)GetValue(ItemTimeUnitProperty); }
	set { SetValue(ItemTimeUnitProperty, value); }
}
public static readonly DependencyProperty ItemTimeUnitProperty = DependencyProperty.Register("ItemTimeUnit", typeof(TimeUnit), typeof(TimeNavigator), new PropertyMetadata(TimeUnit.Undefined, OnItemTimeUnitChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnItemTimeUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnItemTimeUnitChanged((TimeUnit)e.OldValue, (TimeUnit)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnItemTimeUnitChanged(TimeUnit oldValue, TimeUnit newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	if (!AutoDrillOnZoom)
	{
		SetActualItemTimeUnit(newValue);
	}
	// A unit-only preset matches on ItemTimeUnit, so the preset may have to change. This is
	// skipped while a preset is being applied.
	if (!InUpdatePresetValue)
	{
		UpdatePresetValue(false);
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
	RaiseItemTimeUnitChangedEvent(oldValue, newValue);
}
/// <summary>
/// Gets a value indicating the drill level of the item time nodes as set by <see cref="TimeNavigator"/> when it is auto-drilling.
/// </summary>
public TimeUnit ActualItemTimeUnit
{
	get { return (TimeUnit)GetValue(ActualItemTimeUnitProperty); }
	set { }
}
public static readonly DependencyProperty ActualItemTimeUnitProperty = DependencyProperty.Register("ActualItemTimeUnit", typeof(TimeUnit), typeof(TimeNavigator), new PropertyMetadata(TimeUnit.Undefined, OnActualItemTimeUnitChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnActualItemTimeUnitChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnActualItemTimeUnitChanged((TimeUnit)e.OldValue, (TimeUnit)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnActualItemTimeUnitChanged(TimeUnit oldValue, TimeUnit newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	// The cached item nodes belong to the old unit.
	itemNodes = null;
	// Same guard as for the group unit: outside writes are reverted to the old value.
	if (!InSetActualItemTimeUnit)
	{
		SetActualItemTimeUnit(oldValue);
	}
}
private bool InSetActualItemTimeUnit
{
	get
	{
		return inSetActualItemTimeUnit > 0;
	}
}
private int inSetActualItemTimeUnit;
private void SetActualItemTimeUnit(TimeUnit value)
{
	inSetActualItemTimeUnit++;
	SetValue(ActualItemTimeUnitProperty, value);
	inSetActualItemTimeUnit--;
}
/// <summary>
/// Gets or sets the starting time of the time range represented by this control.
/// </summary>
[TypeConverter(typeof(DateTimeTypeConverter))]
public DateTime StartTime
{
	get { return (DateTime)GetValue(StartTimeProperty); }
	set { SetValue(StartTimeProperty, value); }
}
public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register("StartTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnStartTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnStartTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnStartTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnStartTimeChanged(DateTime oldValue, DateTime newValue)
{
	// The root node and the viewport clamps depend on the bounds, so both are rebuilt before the
	// viewport is re-read.
	UpdateRootNode();
	UpdateViewportBounds();
	if (!IsAnimating)
	{
		// If the end time was moved forward, we don't want the viewport mask to
		// bounce back only to snap forward again. The animated viewport bounds
		// will adjust automatically once the viewport changes.
		var start = BoundedViewportStartTime;
		var end = BoundedViewportEndTime;
		animationContext.ViewportStartTime = start;
		animationContext.ViewportEndTime = end;
		SetActualViewportStartTime(start);
		SetActualViewportEndTime(end);
	}
	// Queued rather than called, so changing StartTime and EndTime together leads to a single unit
	// pass.
	dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
}
/// <summary>
/// Gets or sets the ending time of the time range represented by this control.
/// </summary>
[TypeConverter(typeof(DateTimeTypeConverter))]
public DateTime EndTime
{
	get { return (DateTime)GetValue(EndTimeProperty); }
	set { SetValue(EndTimeProperty, value); }
}
public static readonly DependencyProperty EndTimeProperty = DependencyProperty.Register("EndTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnEndTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnEndTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnEndTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnEndTimeChanged(DateTime oldValue, DateTime newValue)
{
	UpdateRootNode();
	UpdateViewportBounds();
	if (!IsAnimating)
	{
		// If the end time was moved forward, we don't want the viewport mask to
		// bounce back only to snap forward again. The animated viewport bounds
		// will adjust automatically once the viewport changes.
		var start = BoundedViewportStartTime;
		var end = BoundedViewportEndTime;
		animationContext.ViewportStartTime = start;
		animationContext.ViewportEndTime = end;
		SetActualViewportStartTime(start);
		SetActualViewportEndTime(end);
	}
	dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
}
/// <summary>
/// Gets or sets the starting time of the currently viewed time range.
/// </summary>
[TypeConverter(typeof(DateTimeTypeConverter))]
public DateTime ViewportStartTime
{
	get { return (DateTime)GetValue(ViewportStartTimeProperty); }
	set { SetValue(ViewportStartTimeProperty, value); }
}
public static readonly DependencyProperty ViewportStartTimeProperty = DependencyProperty.Register("ViewportStartTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnViewportStartTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnViewportStartTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnViewportStartTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnViewportStartTimeChanged(DateTime oldTime, DateTime newTime)
{
	// Reads the clamped pair rather than newTime, so a start that leaves less than the minimum
	// viewport before EndTime is shown clamped while the property keeps the raw value.
	var startTime = BoundedViewportStartTime;
	var endTime = BoundedViewportEndTime;
	// Animates only when the template exists, animation is enabled and not deferred, and both ends
	// are set. Otherwise the context is told to jump to the range.
	if (templateApplied && EnableAnimation && !IsAnimationDeferred && startTime != default(DateTime) && endTime != default(DateTime))
	{
		animationContext.AnimateViewport(startTime, endTime, AnimationDurationMs);
	}
	else
	{
		animationContext.SetViewport(startTime, endTime);
	}
	// Only the start changed, so the old range is paired with the current end.
	QueueRaiseViewportTimeRangeChangedEvent(new TimeRange(oldTime, endTime));
	RaiseViewportStartTimeChangedEvent(oldTime, startTime);
}
/// <summary>
/// Gets the current (actual) starting time of the currently viewed time range. This may differ from the value
/// of <see cref="ViewportStartTime"/> if <see cref="EnableAnimation"/> is true.
/// </summary>
public DateTime ActualViewportStartTime
{
	get { return (DateTime)GetValue(ActualViewportStartTimeProperty); }
	set { }
}
public static readonly DependencyProperty ActualViewportStartTimeProperty = DependencyProperty.Register("ActualViewportStartTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnActualViewportStartTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnActualViewportStartTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnActualViewportStartTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnActualViewportStartTimeChanged(DateTime oldTime, DateTime newTime)
{
	// Outside writes are reverted, as with the actual units.
	if (!InSetActualViewportStartTime)
	{
		SetActualViewportStartTime(oldTime);
	}
}
private bool InSetActualViewportStartTime
{
	get
	{
		return inSetActualViewportStartTime > 0;
	}
}
private int inSetActualViewportStartTime;
/// <summary>
/// Raises the counter around the write so the change callback accepts it.
/// </summary>
private void SetActualViewportStartTime(DateTime value)
{
	inSetActualViewportStartTime++;
	SetValue(ActualViewportStartTimeProperty, value);
	inSetActualViewportStartTime--;
}
/// <summary>
/// Gets or sets the ending time of the currently viewed time range.
/// </summary>
[TypeConverter(typeof(DateTimeTypeConverter))]
public DateTime ViewportEndTime
{
	get { return (DateTime)GetValue(ViewportEndTimeProperty); }
	set { SetValue(ViewportEndTimeProperty, value); }
}
public static readonly DependencyProperty ViewportEndTimeProperty = DependencyProperty.Register("ViewportEndTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnViewportEndTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnViewportEndTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnViewportEndTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnViewportEndTimeChanged(DateTime oldTime, DateTime newTime)
{
	// Mirrors OnViewportStartTimeChanged: the drawn range is the clamped pair, and the old range
	// keeps the current start.
	var startTime = BoundedViewportStartTime;
	var endTime = BoundedViewportEndTime;
	if (templateApplied && EnableAnimation && !IsAnimationDeferred && startTime != default(DateTime) && endTime != default(DateTime))
	{
		animationContext.AnimateViewport(startTime, endTime, AnimationDurationMs);
	}
	else
	{
		animationContext.SetViewport(startTime, endTime);
	}
	QueueRaiseViewportTimeRangeChangedEvent(new TimeRange(startTime, oldTime));
	RaiseViewportEndTimeChangedEvent(oldTime, endTime);
}
/// <summary>
/// Gets the current (actual) ending time of the currently viewed time range. This may differ from the value
/// of <see cref="ViewportEndTime"/> if <see cref="EnableAnimation"/> is true.
/// </summary>
public DateTime ActualViewportEndTime
{
	get { return (DateTime)GetValue(ActualViewportEndTimeProperty); }
	set { }
}
public static readonly DependencyProperty ActualViewportEndTimeProperty = DependencyProperty.Register("ActualViewportEndTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnActualViewportEndTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnActualViewportEndTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnActualViewportEndTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnActualViewportEndTimeChanged(DateTime oldTime, DateTime newTime)
{
	// Outside writes are reverted to the old value.
	if (!InSetActualViewportEndTime)
	{
		SetActualViewportEndTime(oldTime);
	}
}
private bool InSetActualViewportEndTime
{
	get
	{
		return inSetActualViewportEndTime > 0;
	}
}
private int inSetActualViewportEndTime;
private void SetActualViewportEndTime(DateTime value)
{
	inSetActualViewportEndTime++;
	SetValue(ActualViewportEndTimeProperty, value);
	inSetActualViewportEndTime--;
}
/// <summary>
/// Gets or sets the starting time of the currently selected time range.
/// </summary>
[TypeConverter(typeof(DateTimeTypeConverter))]
public DateTime SelectedStartTime
{
	get { return (DateTime)GetValue(SelectedStartTimeProperty); }
	set { SetValue(SelectedStartTimeProperty, value); }
}
public static readonly DependencyProperty SelectedStartTimeProperty = DependencyProperty.Register("SelectedStartTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnSelectedStartTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnSelectedStartTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnSelectedStartTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnSelectedStartTimeChanged(DateTime oldTime, DateTime newTime)
{
	// An explicit selection replaces whatever was parked during an animation.
	deferredSelectionStart = null;
	// Queued so that setting both ends leads to one selection layout.
	dispatcherQueue.QueueMethod(UpdateSelectionLayout);
	QueueRaiseSelectedTimeRangeChangedEvent(new TimeRange(oldTime, BoundedSelectedEndTime));
	RaiseSelectedStartTimeChangedEvent(oldTime, newTime);
}
/// <summary>
/// Gets or sets the ending time of the currently selected time range.
/// </summary>
[TypeConverter(typeof(DateTimeTypeConverter))]
public DateTime SelectedEndTime
{
	get { return (DateTime)GetValue(SelectedEndTimeProperty); }
	set { SetValue(SelectedEndTimeProperty, value); }
}
public static readonly DependencyProperty SelectedEndTimeProperty = DependencyProperty.Register("SelectedEndTime", typeof(DateTime), typeof(TimeNavigator), new PropertyMetadata(default(DateTime), OnSelectedEndTimeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnSelectedEndTimeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnSelectedEndTimeChanged(DateTimeExt.GetFrom(e.OldValue), DateTimeExt.GetFrom(e.NewValue));
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnSelectedEndTimeChanged(DateTime oldTime, DateTime newTime)
{
	// An explicit end replaces a parked end.
	deferredSelectionEnd = null;
	dispatcherQueue.QueueMethod(UpdateSelectionLayout);
	QueueRaiseSelectedTimeRangeChangedEvent(new TimeRange(BoundedSelectedStartTime, oldTime));
	RaiseSelectedEndTimeChangedEvent(oldTime, newTime);
}
/// <summary>
/// Gets or sets the data template used to display the items.
/// </summary>
public ControlTemplate ItemTemplate
{
	get { return (ControlTemplate)GetValue(ItemTemplateProperty); }
	set { SetValue(ItemTemplateProperty, value); }
}
public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register("ItemTemplate", typeof(ControlTemplate), typeof(TimeNavigator), new PropertyMetadata(null, OnItemTemplateChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnItemTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnItemTemplateChanged((ControlTemplate)e.OldValue, (ControlTemplate)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnItemTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate)
{
	// Existing elements were built with the old template, so they are discarded and the pool is
	// rebuilt by the layout that follows.
	ClearItemElements();
	UpdateElementsLayout();
}
/// <summary>
/// Gets or sets the data template used to display the groups.
/// </summary>
public ControlTemplate GroupTemplate
{
	get { return (ControlTemplate)GetValue(GroupTemplateProperty); }
	set { SetValue(GroupTemplateProperty, value); }
}
public static readonly DependencyProperty GroupTemplateProperty = DependencyProperty.Register("GroupTemplate", typeof(ControlTemplate), typeof(TimeNavigator), new PropertyMetadata(null, OnGroupTemplateChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnGroupTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnGroupTemplateChanged((ControlTemplate)e.OldValue, (ControlTemplate)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnGroupTemplateChanged(ControlTemplate oldTemplate, ControlTemplate newTemplate)
{
	// Same for group elements.
	ClearGroupElements();
	UpdateElementsLayout();
}
/// <summary>
/// Gets or sets the style used for drawing item annotations.
/// </summary>
public Style ItemAnnotationStyle
{
	get { return (Style)GetValue(ItemAnnotationStyleProperty); }
	set { SetValue(ItemAnnotationStyleProperty, value); }
}
public static readonly DependencyProperty ItemAnnotationStyleProperty = DependencyProperty.Register("ItemAnnotationStyle", typeof(Style), typeof(TimeNavigator), new PropertyMetadata(null, OnItemAnnotationStyleChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnItemAnnotationStyleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnItemAnnotationStyleChanged((Style)e.OldValue, (Style)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnItemAnnotationStyleChanged(Style oldStyle, Style newStyle)
{
	// Passes the style straight to the compositor that draws item annotations.
	itemAnnotations.AnnotationStyle = ItemAnnotationStyle;
}
/// <summary>
/// Gets or sets the style used for drawing group annotations.
/// </summary>
public Style GroupAnnotationStyle
{
	get { return (Style)GetValue(GroupAnnotationStyleProperty); }
	set { SetValue(GroupAnnotationStyleProperty, value); }
}
public static readonly DependencyProperty GroupAnnotationStyleProperty = DependencyProperty.Register("GroupAnnotationStyle", typeof(Style), typeof(TimeNavigator), new PropertyMetadata(null, OnGroupAnnotationStyleChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnGroupAnnotationStyleChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnGroupAnnotationStyleChanged((Style)e.OldValue, (Style)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnGroupAnnotationStyleChanged(Style oldStyle, Style newStyle)
{
	groupAnnotations.AnnotationStyle = GroupAnnotationStyle;
}
/// <summary>
/// Gets or sets the schemas used to format item annotations.
/// </summary>
public TimeFormattingSchemaCollection ItemAnnotationSchemas
{
	get { return (TimeFormattingSchemaCollection)GetValue(ItemAnnotationSchemasProperty); }
	set { SetValue(ItemAnnotationSchemasProperty, value); }
}
public static readonly DependencyProperty ItemAnnotationSchemasProperty = DependencyProperty.Register("ItemAnnotationSchemas", typeof(TimeFormattingSchemaCollection), typeof(TimeNavigator), new PropertyMetadata(null, OnItemAnnotationSchemasChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnItemAnnotationSchemasChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnItemAnnotationSchemasChanged((TimeFormattingSchemaCollection)e.OldValue, (TimeFormattingSchemaCollection)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnItemAnnotationSchemasChanged(TimeFormattingSchemaCollection oldValue, TimeFormattingSchemaCollection newValue)
{
	// Moves the CollectionChanged subscription to the new collection, so later edits reach the
	// compositor.
	if (oldValue != null)
	{
		oldValue.CollectionChanged -= ItemAnnotationSchemas_CollectionChanged;
	}
	if (newValue != null)
	{
		newValue.CollectionChanged += ItemAnnotationSchemas_CollectionChanged;
	}
	// An empty collection is handed over as null rather than as an empty set.
	itemAnnotations.Schemas = (newValue != null && newValue.Count > 0) ? newValue : null;
}
private void ItemAnnotationSchemas_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
{
	// Reapplies the same rule after every add or remove.
	itemAnnotations.Schemas = (ItemAnnotationSchemas.Count > 0) ? ItemAnnotationSchemas : null;
}
/// <summary>
/// Gets or sets the schemas used to format group annotations.
/// </summary>
public TimeFormattingSchemaCollection GroupAnnotationSchemas
{
	get { return (TimeFormattingSchemaCollection)GetValue(GroupAnnotationSchemasProperty); }
	set { SetValue(GroupAnnotationSchemasProperty, value); }
}
public static readonly DependencyProperty GroupAnnotationSchemasProperty = DependencyProperty.Register("GroupAnnotationSchemas", typeof(TimeFormattingSchemaCollection), typeof(TimeNavigator), new PropertyMetadata(null, OnGroupAnnotationSchemasChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnGroupAnnotationSchemasChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnGroupAnnotationSchemasChanged((TimeFormattingSchemaCollection)e.OldValue, (TimeFormattingSchemaCollection)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnGroupAnnotationSchemasChanged(TimeFormattingSchemaCollection oldValue, TimeFormattingSchemaCollection newValue)
{
	if (oldValue != null)
	{
		oldValue.CollectionChanged -= GroupAnnotationSchemas_CollectionChanged;
	}
	if (newValue != null)
	{
		newValue.CollectionChanged += GroupAnnotationSchemas_CollectionChanged;
	}
	// Same rule for group annotations.
	groupAnnotations.Schemas = (newValue != null && newValue.Count > 0) ? newValue : null;
}
private void GroupAnnotationSchemas_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
{
	groupAnnotations.Schemas = (GroupAnnotationSchemas.Count > 0) ? GroupAnnotationSchemas : null;
}
/// <summary>
/// Gets or sets the display content of the header.
/// </summary>
public object HeaderContent
{
	get { return GetValue(HeaderContentProperty); }
	set { SetValue(HeaderContentProperty, value); }
}
public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.Register("HeaderContent", typeof(object), typeof(TimeNavigator), new PropertyMetadata(null, OnHeaderContentChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnHeaderContentChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnHeaderContentChanged(e.OldValue, e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnHeaderContentChanged(object oldValue, object newValue)
{
	// Re-render time nodes, which also re-renders annotations.
	// While annotations don't depend on the height of the group canvas,
	// or even whether the header exists at all, we need to update the layout
	// to adjust the scroll bar Y offset, which in turn may affect the size
	// available to the group canvas.
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
/// <summary>
/// Gets or sets the data template used to display the header content.
/// </summary>
public DataTemplate HeaderTemplate
{
	get { return (DataTemplate)GetValue(HeaderTemplateProperty); }
	set { SetValue(HeaderTemplateProperty, value); }
}
public static readonly DependencyProperty HeaderTemplateProperty = DependencyProperty.Register("HeaderTemplate", typeof(DataTemplate), typeof(TimeNavigator), new PropertyMetadata(null, OnHeaderTemplateChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnHeaderTemplateChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnHeaderTemplateChanged((DataTemplate)e.OldValue, (DataTemplate)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnHeaderTemplateChanged(DataTemplate oldValue, DataTemplate newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether the header should be shown.
/// </summary>
public Visibility HeaderVisibility
{
	get { return (Visibility)GetValue(HeaderVisibilityProperty); }
	set { SetValue(HeaderVisibilityProperty, value); }
}
public static readonly DependencyProperty HeaderVisibilityProperty = DependencyProperty.Register("HeaderVisibility", typeof(Visibility), typeof(TimeNavigator), new PropertyMetadata(Visibility.Visible, OnHeaderVisibilityChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnHeaderVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnHeaderVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnHeaderVisibilityChanged(Visibility oldValue, Visibility newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	// Re-render time nodes, which also re-renders annotations.
	// While annotations don't depend on the height of the group canvas,
	// or even whether the header exists at all, we need to update the layout
	// to adjust the scroll bar Y offset, which in turn may affect the size
	// available to the group canvas.
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
/// <summary>
/// Gets or sets a value indicating whether the auto-zoom animation is enabled.
/// </summary>
public bool EnableAnimation
{
	get { return (bool)GetValue(EnableAnimationProperty); }
	set { SetValue(EnableAnimationProperty, value); }
}
public static readonly DependencyProperty EnableAnimationProperty = DependencyProperty.Register("EnableAnimation", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnEnableAnimationChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnEnableAnimationChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnEnableAnimationChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnEnableAnimationChanged(bool oldValue, bool newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether selection changes are deferred while the animation is running.
/// </summary>
public bool DeferSelectionWhenAnimating
{
	get { return (bool)GetValue(DeferSelectionWhenAnimatingProperty); }
	set { SetValue(DeferSelectionWhenAnimatingProperty, value); }
}
public static readonly DependencyProperty DeferSelectionWhenAnimatingProperty = DependencyProperty.Register("DeferSelectionWhenAnimating", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnDeferSelectionWhenAnimatingChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnDeferSelectionWhenAnimatingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnDeferSelectionWhenAnimatingChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnDeferSelectionWhenAnimatingChanged(bool oldValue, bool newValue)
{
}
/// <summary>
/// Gets or sets a value indicating the mouse event that triggers the zoom-on-double-click action.
/// </summary>
public ZoomOnMouseEvent ZoomOnMouseEvent
{
	get { return (ZoomOnMouseEvent)GetValue(ZoomOnMouseEventProperty); }
	set { SetValue(ZoomOnMouseEventProperty, value); }
}
/// <summary>
/// SingleClick zooms to the tapped node in ManipulationManager_Tapped. DoubleClick instead zooms to
/// the selection on a double tap, and parks selections while inDoubleClickThreshold is set.
/// </summary>
public static readonly DependencyProperty ZoomOnMouseEventProperty = DependencyProperty.Register("ZoomOnMouseEvent", typeof(ZoomOnMouseEvent), typeof(TimeNavigator), new PropertyMetadata(ZoomOnMouseEvent.SingleClick, OnZoomOnMouseEventChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnZoomOnMouseEventChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnZoomOnMouseEventChanged((ZoomOnMouseEvent)e.OldValue, (ZoomOnMouseEvent)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnZoomOnMouseEventChanged(ZoomOnMouseEvent oldValue, ZoomOnMouseEvent newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether the mouse wheel zooms the viewport.
/// </summary>
public bool EnableZoomOnMouseWheel
{
	get { return (bool)GetValue(EnableZoomOnMouseWheelProperty); }
	set { SetValue(EnableZoomOnMouseWheelProperty, value); }
}
public static readonly DependencyProperty EnableZoomOnMouseWheelProperty = DependencyProperty.Register("EnableZoomOnMouseWheel", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnEnableZoomOnMouseWheelChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnEnableZoomOnMouseWheelChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnEnableZoomOnMouseWheelChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnEnableZoomOnMouseWheelChanged(bool oldValue, bool newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether the navigator should automatically determine
/// the appropriate <see cref="TimeUnit"/> to use when zooming or panning the viewport.
/// </summary>
public bool AutoDrillOnZoom
{
	get { return (bool)GetValue(AutoDrillOnZoomProperty); }
	set { SetValue(AutoDrillOnZoomProperty, value); }
}
public static readonly DependencyProperty AutoDrillOnZoomProperty = DependencyProperty.Register("AutoDrillOnZoom", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnAutoDrillOnZoomChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnAutoDrillOnZoomChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnAutoDrillOnZoomChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnAutoDrillOnZoomChanged(bool oldValue, bool newValue)
{
	// Turning auto-drill on does nothing here; units are chosen at the next
	// UpdateOptimalDrillLevel.
	if (!newValue)
	{
		// Set the actual time units to the currently set time units.
		// Otherwise we won't know what time units to display.
		SetActualGroupTimeUnit(GroupTimeUnit);
		SetActualItemTimeUnit(ItemTimeUnit);
	}
}
/// <summary>
/// Gets or sets a value indicating the method for resizing the viewport.
/// </summary>
public ViewportResizeMethod ViewportResizeMethod
{
	get { return (ViewportResizeMethod)GetValue(ViewportResizeMethodProperty); }
	set { SetValue(ViewportResizeMethodProperty, value); }
}
public static readonly DependencyProperty ViewportResizeMethodProperty = DependencyProperty.Register("ViewportResizeMethod", typeof(ViewportResizeMethod), typeof(TimeNavigator), new PropertyMetadata(ViewportResizeMethod.Linear, OnViewportResizeMethodChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnViewportResizeMethodChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnViewportResizeMethodChanged((ViewportResizeMethod)e.OldValue, (ViewportResizeMethod)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnViewportResizeMethodChanged(ViewportResizeMethod oldValue, ViewportResizeMethod newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	// The thumb size depends on the method. Both paths end in UpdateElementsLayout, which calls
	// UpdateScrollBarLayout.
	if (AutoDrillOnZoom)
	{
		dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
		return;
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
/// <summary>
/// Gets or sets a value indicating whether selection is visible.
/// </summary>
public Visibility SelectionVisibility
{
	get { return (Visibility)GetValue(SelectionVisibilityProperty); }
	set { SetValue(SelectionVisibilityProperty, value); }
}
public static readonly DependencyProperty SelectionVisibilityProperty = DependencyProperty.Register("SelectionVisibility", typeof(Visibility), typeof(TimeNavigator), new PropertyMetadata(Visibility.Visible, OnSelectionVisibilityChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnSelectionVisibilityChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnSelectionVisibilityChanged((Visibility)e.OldValue, (Visibility)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnSelectionVisibilityChanged(Visibility oldValue, Visibility newValue)
{
	if (oldValue == newValue)
	{
		return;
	}
	UpdateSelectionLayout();
}
/// <summary>
/// Gets or sets a value indicating whether a user can select more than one time range.
/// </summary>
public System.Windows.Controls.SelectionMode SelectionMode
{
	get { return (System.Windows.Controls.SelectionMode)GetValue(SelectionModeProperty); }
	set { SetValue(SelectionModeProperty, value); }
}
/// <summary>
/// Single limits a drag to one node, makes the selection handles move the whole range instead of
/// resizing it, and disables group elements. Extended also allows shift-click growth in SelectNode.
/// </summary>
public static readonly DependencyProperty SelectionModeProperty = DependencyProperty.Register("SelectionMode", typeof(System.Windows.Controls.SelectionMode), typeof(TimeNavigator), new PropertyMetadata(System.Windows.Controls.SelectionMode.Extended, OnSelectionModeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnSelectionModeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnSelectionModeChanged((System.Windows.Controls.SelectionMode)e.OldValue, (System.Windows.Controls.SelectionMode)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnSelectionModeChanged(System.Windows.Controls.SelectionMode oldValue, System.Windows.Controls.SelectionMode newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether mouse input selects items.
/// </summary>
public bool AllowMouseSelection
{
	get { return (bool)GetValue(AllowMouseSelectionProperty); }
	set { SetValue(AllowMouseSelectionProperty, value); }
}
public static readonly DependencyProperty AllowMouseSelectionProperty = DependencyProperty.Register("AllowMouseSelection", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnAllowMouseSelectionChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnAllowMouseSelectionChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnAllowMouseSelectionChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnAllowMouseSelectionChanged(bool oldValue, bool newValue)
{
}
/// <summary>
/// Gets or sets the brush used to shade the regions where selection is made.
/// </summary>
public Brush SelectionShadeBrush
{
	get { return (Brush)GetValue(SelectionShadeBrushProperty); }
	set { SetValue(SelectionShadeBrushProperty, value); }
}
public static readonly DependencyProperty SelectionShadeBrushProperty = DependencyProperty.Register("SelectionShadeBrush", typeof(Brush), typeof(TimeNavigator), new PropertyMetadata(new SolidColorBrush(Colors.Transparent), OnSelectionShadeBrushChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnSelectionShadeBrushChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnSelectionShadeBrushChanged((Brush)e.OldValue, (Brush)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnSelectionShadeBrushChanged(Brush oldValue, Brush newValue)
{
}
/// <summary>
/// Gets or sets the brush used to shade the regions not in the viewport.
/// </summary>
public Brush ViewportShadeBrush
{
	get { return (Brush)GetValue(ViewportShadeBrushProperty); }
	set { SetValue(ViewportShadeBrushProperty, value); }
}
public static readonly DependencyProperty ViewportShadeBrushProperty = DependencyProperty.Register("ViewportShadeBrush", typeof(Brush), typeof(TimeNavigator), new PropertyMetadata(new SolidColorBrush(Colors.Transparent), OnViewportShadeBrushChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnViewportShadeBrushChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnViewportShadeBrushChanged((Brush)e.OldValue, (Brush)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnViewportShadeBrushChanged(Brush oldValue, Brush newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether selection changes should be snapped to the navigator's time axis.
/// </summary>
public bool SnapSelectionToGrid
{
	get { return (bool)GetValue(SnapSelectionToGridProperty); }
	set { SetValue(SnapSelectionToGridProperty, value); }
}
/// <summary>
/// Read when a drag of the selection control ends: true snaps both ends to item boundaries through
/// SnapSelectionToAxis.
/// </summary>
public static readonly DependencyProperty SnapSelectionToGridProperty = DependencyProperty.Register("SnapSelectionToGrid", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnSnapSelectionToGridChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnSnapSelectionToGridChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnSnapSelectionToGridChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnSnapSelectionToGridChanged(bool oldValue, bool newValue)
{
}
/// <summary>
/// Gets or sets a value indicating whether scrollable elements should be virtualized. Disable this setting if your item elements do not have a consistent width.
/// </summary>
public bool UseVirtualizedScrolling
{
	get { return (bool)GetValue(UseVirtualizedScrollingProperty); }
	set { SetValue(UseVirtualizedScrollingProperty, value); }
}
public static readonly DependencyProperty UseVirtualizedScrollingProperty = DependencyProperty.Register("UseVirtualizedScrolling", typeof(bool), typeof(TimeNavigator), new PropertyMetadata(true, OnUseVirtualizedScrollingChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnUseVirtualizedScrollingChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnUseVirtualizedScrollingChanged((bool)e.OldValue, (bool)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnUseVirtualizedScrollingChanged(bool oldValue, bool newValue)
{
	// In virtualized mode the body fills the viewport, so the width and negative margins written
	// by whole-range layout are cleared. Whole-range layout writes them again itself.
	if (newValue && bodyPanel != null)
	{
		bodyPanel.ClearValue(FrameworkElement.MarginProperty);
		bodyPanel.ClearValue(WidthProperty);
	}
	UpdateViewportBounds();
	UpdateElementsLayout();
}
/// <summary>
/// Gets or sets the minimum width of the elements in the body. This value is used to determine the time range limitations.
/// </summary>
public double MinDesiredItemWidth
{
	get { return (double)GetValue(MinDesiredItemWidthProperty); }
	set { SetValue(MinDesiredItemWidthProperty, value); }
}
/// <summary>
/// Default 12 px. It is used only in GetViewportThresholds, where it caps each band so items are
/// not drawn narrower than this.
/// </summary>
public static readonly DependencyProperty MinDesiredItemWidthProperty = DependencyProperty.Register("MinDesiredItemWidth", typeof(double), typeof(TimeNavigator), new PropertyMetadata(12.0, OnMinDesiredItemWidthChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnMinDesiredItemWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnMinDesiredItemWidthChanged((double)e.OldValue, (double)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnMinDesiredItemWidthChanged(double oldValue, double newValue)
{
	// MinDesiredItemWidth feeds the threshold table, so the bounds are rebuilt before units are
	// chosen again.
	UpdateViewportBounds();
	if (AutoDrillOnZoom)
	{
		dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
		return;
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
/// <summary>
/// Gets or sets the maximum desired width of the elements in the body.
/// </summary>
public double MaxDesiredItemWidth
{
	get { return (double)GetValue(MaxDesiredItemWidthProperty); }
	set { SetValue(MaxDesiredItemWidthProperty, value); }
}
/// <summary>
/// Default 60 px. UpdateViewportBounds stops zooming in when a node of the finest unit would be
/// this wide.
/// </summary>
public static readonly DependencyProperty MaxDesiredItemWidthProperty = DependencyProperty.Register("MaxDesiredItemWidth", typeof(double), typeof(TimeNavigator), new PropertyMetadata(60.0, OnMaxDesiredItemWidthChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnMaxDesiredItemWidthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnMaxDesiredItemWidthChanged((double)e.OldValue, (double)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnMaxDesiredItemWidthChanged(double oldValue, double newValue)
{
	if (AutoDrillOnZoom)
	{
		dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
		return;
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
/// <summary>
/// Gets or sets the current preset value.
/// </summary>
public string PresetValue
{
	get { return (string)GetValue(PresetValueProperty); }
	set { SetValue(PresetValueProperty, value); }
}
/// <summary>
/// Holds a key into Presets, or the empty string when no preset matches the current state.
/// </summary>
public static readonly DependencyProperty PresetValueProperty = DependencyProperty.Register("PresetValue", typeof(string), typeof(TimeNavigator), new PropertyMetadata(string.Empty, OnPresetValueChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnPresetValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnPresetValueChanged((string)e.OldValue, (string)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnPresetValueChanged(string oldValue, string newValue)
{
	// Not applied until the control can lay out, while UpdatePresetValue is itself writing the
	// property, or before the first render. The first render replays the stored value through
	// OnPresetValueChanged(null, value).
	if (!IsReady || InUpdatePresetValue || isFirstRender)
	{
		return;
	}
	var presets = Presets;
	// Keys are looked up in the ResourceDictionary; entries that are not TimeRangePreset are
	// treated like missing keys.
	if (newValue != null && presets != null && presets.Contains(newValue))
	{
		var preset = presets[newValue] as TimeRangePreset;
		if (preset != null)
		{
			// A preset with both times views that range and selects it, at the preset's unit when
			// it has one. A unit-only preset only zooms to that unit's band around the current
			// centre and leaves the selection as it is.
			if (preset.StartTime != null && preset.EndTime != null)
			{
				// The counter stops the viewport and unit changes made by View from re-evaluating
				// the preset halfway through.
				inUpdatePresetValue++;
				if (preset.TimeUnit != null)
				{
					View(preset.TimeUnit.Value, preset.StartTime.Value, preset.EndTime.Value);
				}
				else
				{
					View(preset.StartTime.Value, preset.EndTime.Value);
				}
				inUpdatePresetValue--;
				return;
			}
			if (preset.TimeUnit != null)
			{
				inUpdatePresetValue++;
				Zoom(preset.TimeUnit.Value);
				inUpdatePresetValue--;
				return;
			}
		}
	}
	// Unknown keys, non-preset entries and presets with neither times nor a unit reset the value
	// to the empty string.
	PresetValue = string.Empty;
}
/// <summary>
/// Gets or sets the dictionary containing all the preset time ranges.
/// </summary>
public ResourceDictionary Presets
{
	get { return (ResourceDictionary)GetValue(PresetsProperty); }
	set { SetValue(PresetsProperty, value); }
}
/// <summary>
/// Values are expected to be TimeRangePreset; other entries are skipped when matching.
/// </summary>
public static readonly DependencyProperty PresetsProperty = DependencyProperty.Register("Presets", typeof(ResourceDictionary), typeof(TimeNavigator), new PropertyMetadata(null, OnPresetsChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnPresetsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnPresetsChanged((ResourceDictionary)e.OldValue, (ResourceDictionary)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnPresetsChanged(ResourceDictionary oldValue, ResourceDictionary newValue)
{
	UpdatePresetValue(false);
}
private DateTime BoundedStartTime
{
	get
	{
		// no bounding needed since our min time is limitless
		return StartTime;
	}
}
private DateTime BoundedEndTime
{
	get
	{
		// we take the max because EndTime hasn't passed validation yet
		var s = StartTime;
		var e = EndTime;
		// Example: StartTime 10:00 with EndTime 09:00 gives 10:00, a zero-length range.
		return (e < s) ? s : e;
	}
}
private DateTime BoundedViewportStartTime
{
	get
	{
		var startTime = BoundedStartTime;
		// Latest start that still leaves room for the minimum viewport before EndTime. With a
		// 100-day range and smallestViewportSize 0.05, a start is clamped to at most day 95.
		var endTime = BoundedEndTime.AddTicks((long)(-1 * smallestViewportSize * BoundedAbsoluteLength));
		return GetBoundedTime(ViewportStartTime, startTime, endTime);
	}
}
private DateTime BoundedActualViewportStartTime
{
	get
	{
		// Clamped only to the whole range, since the animated value can be anywhere in it.
		return GetBoundedTime(ActualViewportStartTime);
	}
}
private DateTime BoundedViewportEndTime
{
	get
	{
		// Earliest end that leaves the minimum viewport after StartTime; mirrors the start clamp.
		var startTime = BoundedStartTime.AddTicks((long)(smallestViewportSize * BoundedAbsoluteLength));
		var endTime = BoundedEndTime;
		return GetBoundedTime(ViewportEndTime, startTime, endTime);
	}
}
private DateTime BoundedActualViewportEndTime
{
	get
	{
		var startTime = BoundedStartTime.AddTicks((long)(smallestViewportSize * BoundedAbsoluteLength));
		var endTime = BoundedEndTime;
		return GetBoundedTime(ActualViewportEndTime, startTime, endTime);
	}
}
private DateTime BoundedSelectedStartTime
{
	get
	{
		// Clamped into StartTime..EndTime.
		return GetBoundedTime(SelectedStartTime);
	}
}
private DateTime BoundedSelectedEndTime
{
	get
	{
		var s = BoundedSelectedStartTime;
		var e = GetBoundedTime(SelectedEndTime);
		// Clamped into the range and never before the selected start, so a reversed pair reads as
		// a zero-length selection.
		return (e < s) ? s : e;
	}
}
private long BoundedAbsoluteLength
{
	get
	{
		var e = BoundedEndTime;
		var s = BoundedStartTime;
		// Length of the whole range in ticks. It is zero when the bounds coincide, and callers
		// check for zero before dividing.
		return e.Ticks - s.Ticks;
	}
}
private long BoundedAbsoluteViewportLength
{
	get
	{
		var e = BoundedViewportEndTime;
		var s = BoundedViewportStartTime;
		return e.Ticks - s.Ticks;
	}
}
private long BoundedAbsoluteActualViewportLength
{
	get
	{
		var e = BoundedActualViewportEndTime;
		var s = BoundedActualViewportStartTime;
		return e.Ticks - s.Ticks;
	}
}
private long BoundedAbsoluteSelectedLength
{
	get
	{
		var e = BoundedSelectedEndTime;
		var s = BoundedSelectedStartTime;
		return e.Ticks - s.Ticks;
	}
}
private double BoundedLogicalViewportLength
{
	get
	{
		double absoluteLength = BoundedAbsoluteLength;
		// Viewport length as a fraction of the whole range. A 10-day viewport over 100 days gives
		// 0.1, and an empty range gives 0.
		return (absoluteLength != 0) ? (BoundedAbsoluteViewportLength / absoluteLength) : 0;
	}
}
private double BoundedLogicalActualViewportLength
{
	get
	{
		double absoluteLength = BoundedAbsoluteLength;
		// Same for the animated viewport that is actually drawn.
		return (absoluteLength != 0) ? (BoundedAbsoluteActualViewportLength / absoluteLength) : 0;
	}
}
private double BoundedLogicalSelectedLength
{
	get
	{
		double absoluteLength = BoundedAbsoluteLength;
		return (absoluteLength != 0) ? (BoundedAbsoluteSelectedLength / absoluteLength) : 0;
	}
}
private bool IsReady
{
	get
	{
		// Gate for every layout path: template parts found, a root node, and a measured viewport
		// panel. A zero width would make the pixel conversions meaningless.
		return templateApplied && rootNode != null && viewportPanel != null && viewportPanel.ActualWidth != 0;
	}
}
private DateTime GetBoundedTime(DateTime t)
{
	var lowerBound = BoundedStartTime;
	var upperBound = BoundedEndTime;
	return GetBoundedTime(t, lowerBound, upperBound);
}
private DateTime GetBoundedTime(DateTime t, DateTime lowerBound, DateTime upperBound)
{
	// Clamps t into lowerBound..upperBound, checking the lower bound first.
	if (t < lowerBound)
	{
		t = lowerBound;
	}
	else if (t > upperBound)
	{
		t = upperBound;
	}
	return t;
}
/// <summary>
/// Zooms in to the viewport to the finest possible <see cref="TimeNode"/>.
/// </summary>
public void Zoom(TimeUnit timeUnit)
{
	// Places the viewport at the middle of the unit's band, around the current centre.
	Zoom(timeUnit, 0.5);
}
/// <summary>
/// Zooms in to the viewport to the finest possible <see cref="TimeNode"/>, keeping the point at
/// the specified offset constant.
/// </summary>
/// <param name="timeUnit"></param>
/// <param name="offset">The non-time offset. 0=left-aligned 0.5=centre-aligned 1=right-aligned</param>
public void Zoom(TimeUnit timeUnit, double offset)
{
	// A unit missing from the drill table does nothing.
	var threshold = GetThreshold(timeUnit);
	if (threshold != null)
	{
		double start = ConvertAbsoluteToLogical(BoundedViewportStartTime);
		double end = ConvertAbsoluteToLogical(BoundedViewportEndTime);
		double oldCentre = (end + start)/2;
		// The new length is taken from inside the unit's band: offset 0 gives UpperBound, 1 gives
		// LowerBound, 0.5 the midpoint, clamped to smallestViewportSize..1. For a band of 0.2..0.4
		// with offset 0.5 the length is 0.3.
		double newLength = Math.Min(1, Math.Max(smallestViewportSize,
			threshold.LowerBound + (threshold.UpperBound - threshold.LowerBound)*(1 - offset)));
		// The viewport is centred on the old centre, whatever the offset.
		double newStart = oldCentre - newLength/2;
		double newEnd = newStart + newLength;
		// Nudge into bounds, shifting opposite side
		if (newStart < 0)
		{
			newEnd += -1*newStart;
			newStart = 0;
		}
		else if (newEnd > 1)
		{
			newStart += 1 - newEnd;
			newEnd = 1;
		}
		var newStartTime = ConvertLogicalToAbsolute(newStart);
		var newEndTime = ConvertLogicalToAbsolute(newEnd);
		double newLogicalLength = ((double) (newEndTime.Ticks - newStartTime.Ticks))/BoundedAbsoluteLength;
		// Converting back to ticks rounds. Bands share their edges, and the later, finer row wins
		// a tie. So a length exactly on a nonzero LowerBound, or one below the minimum, is widened
		// by one tick on an unpinned side to stay in this unit. The && binds tighter than ||.
		if (newLength == threshold.LowerBound && threshold.LowerBound != 0 || newLogicalLength < smallestViewportSize)
		{
			if (newEnd == 1 && newStart != 0)
			{
				newStartTime = newStartTime.AddTicks(-1);
			}
			else if (newEnd != 1)
			{
				newEndTime = newEndTime.AddTicks(1);
			}
		}
		else if (offset == 0 && newLogicalLength > newLength)
		{
			newEndTime = newEndTime.AddTicks(-1);
		}
		Zoom(newStartTime, newEndTime);
	}
}
private void AdjustDateRangeToBounds(ref DateTime start, ref DateTime end)
{
	// Shifts the range, keeping its length, so it lies inside StartTime..EndTime. A range longer
	// than the whole span becomes the whole span. For example, bounds 0..100 and range -10..20
	// give 0..30.
	var s = BoundedStartTime;
	var e = BoundedEndTime;
	if (end - start > e - s)
	{
		start = s;
		end = e;
	}
	else
	{
		var diff = new TimeSpan();
		if (start < s)
		{
			diff = s - start;
		}
		else if (end > e)
		{
			diff = e - end;
		}
		start = start + diff;
		end = end + diff;
	}
}
private void TruncateDateRangeToBounds(ref DateTime start, ref DateTime end)
{
	var s = BoundedStartTime;
	var e = BoundedEndTime;
	// Clips rather than shifts: each end is clamped into the bounds, and the end is raised to the
	// start if they cross. So -10..20 within 0..100 gives 0..20, and a reversed range collapses to
	// one instant.
	if (start < s)
	{
		start = s;
	}
	if (e < start)
	{
		start = e;
	}
	if (e < end)
	{
		end = e;
	}
	if (end < start)
	{
		end = start;
	}
}
/// <summary>
/// Zooms in to the specified region.
/// </summary>
public void Zoom(DateTime start, DateTime end)
{
	TruncateDateRangeToBounds(ref start, ref end);
	double absoluteLength = BoundedAbsoluteLength;
	double newLogicalLength = (end.Ticks - start.Ticks)/absoluteLength;
	// A range at least as wide as the minimum is used as it is.
	if (newLogicalLength >= smallestViewportSize)
	{
		SetViewportTimeRange(start, end);
	}
	else
	{
		// A range narrower than the minimum is widened to exactly smallestViewportSize around its
		// centre, then pushed inside 0..1. With a minimum of 0.05, a request centred at logical
		// 0.99 becomes 0.95..1.
		var absoluteCentre = new DateTime((start.Ticks + end.Ticks)/2);
		var logicalCentre = (absoluteCentre.Ticks - BoundedStartTime.Ticks)/absoluteLength;
		double logicalRadius = smallestViewportSize/2;
		double logicalStart = logicalCentre - logicalRadius;
		double logicalEnd = logicalCentre + logicalRadius;
		// Nudge into bounds, shifting opposite side
		if (logicalEnd > 1)
		{
			logicalStart -= logicalEnd - 1;
			logicalEnd = 1;
		}
		else if (logicalStart < 0)
		{
			logicalEnd -= logicalStart;
			logicalStart = 0;
		}
		var newStart = ConvertLogicalToAbsolute(logicalStart);
		var newEnd = ConvertLogicalToAbsolute(logicalEnd);
		var newLength = (newEnd.Ticks - newStart.Ticks)/absoluteLength;
		// Tick rounding can leave the range just under the minimum, so it is widened by one tick
		// on a side that is not at an end.
		if (newLength < smallestViewportSize)
		{
			if (logicalEnd == 1 && logicalStart != 0)
			{
				newStart = newStart.AddTicks(-1);
			}
			else if (logicalEnd != 1)
			{
				newEnd = newEnd.AddTicks(1);
			}
		}
		SetViewportTimeRange(newStart, newEnd);
	}
}
/// <summary>
/// Zooms in to the entire range.
/// </summary>
public void ZoomAll()
{
	Zoom(BoundedStartTime, BoundedEndTime);
}
/// <summary>
/// Zooms in to the currently selected range.
/// </summary>
public void ZoomToSelection()
{
	// Parked values win, so zooming during an animation targets the selection that is about to be
	// applied.
	Zoom(deferredSelectionStart ?? BoundedSelectedStartTime,
		 deferredSelectionEnd ?? BoundedSelectedEndTime);
}
/// <summary>
/// Pans the viewport to view the specified time.
/// </summary>
public void Pan(DateTime time)
{
	Pan(time, 0.5);
}
/// <summary>
/// Pans the viewport to view the specified time. Maintains the specified offset.
/// </summary>
/// <param name="time"></param>
/// <param name="offset">The non-time offset. 0=left-aligned 0.5=centre-aligned 1=right-aligned</param>
public void Pan(DateTime time, double offset)
{
	long length = BoundedAbsoluteViewportLength;
	// Keeps the current viewport length and places time at the given fraction of it. With a 10-day
	// viewport and offset 0.5, the start is 5 days before time. The range is then shifted, not
	// clipped, into bounds.
	var s = time.AddTicks(-1*(long) (Math.Round(length*offset)));
	var e = s.AddTicks(length);
	AdjustDateRangeToBounds(ref s, ref e);
	SetViewportTimeRange(s, e);
}
/// <summary>
/// Pans the viewport to view the specified range.
/// </summary>
public void Pan(DateTime start, DateTime end)
{
	Pan(start, end, 0.5);
}
/// <summary>
/// Pans the viewport to view the specified range. Maintains the specified offset.
/// </summary>
/// <param name="start"></param>
/// <param name="end"></param>
/// <param name="offset">The non-time offset. 0=start-aligned 0.5=centre-aligned 1=end-aligned</param>
public void Pan(DateTime start, DateTime end, double offset)
{
	TruncateDateRangeToBounds(ref start, ref end);
	// Reduces to panning to the point at the given fraction along the clipped range, so offset 0.5
	// centres the range's midpoint. A range wider than the viewport shows only its middle.
	Pan(start.AddTicks((long) Math.Round((end - start).Ticks*offset)), offset);
}
/// <summary>
/// Pans the viewport to view the start time.
/// </summary>
public void PanToStart()
{
	// Offset 0 puts StartTime at the left edge; AdjustDateRangeToBounds keeps the result inside
	// the range.
	Pan(BoundedStartTime, 0);
}
/// <summary>
/// Pans the viewport to view the end time.
/// </summary>
public void PanToEnd()
{
	Pan(BoundedEndTime, 1);
}
/// <summary>
/// Selects the specified range.
/// </summary>
public void Select(DateTime start, DateTime end)
{
	TruncateDateRangeToBounds(ref start, ref end);
	SetSelectedTimeRange(start, end);
}
/// <summary>
/// Selects the entire range.
/// </summary>
public void SelectAll()
{
	Select(BoundedStartTime, BoundedEndTime);
}
/// <summary>
/// Selects the range that is in the viewport.
/// </summary>
public void SelectViewport()
{
	Select(BoundedViewportStartTime, BoundedViewportEndTime);
}
/// <summary>
/// Changes the time unit to the specified time unit without zooming.
/// </summary>
public void SetTimeUnit(TimeUnit timeUnit)
{
	// In case the viewport hasn't be updated yet.
	dispatcherQueue.RemoveMethod(UpdateOptimalDrillLevel);
	// The unit is written immediately and once more from the queue, so a step that runs later in
	// the same pass cannot leave a different value in place.
	dispatcherQueue.QueueMethod(() =>
	{
		ItemTimeUnit = timeUnit;
	});
	SetValue(ItemTimeUnitProperty, timeUnit);
}
/// <summary>
/// Zooms in to the specified range and selects it.
/// </summary>
public void View(DateTime viewStart, DateTime viewEnd)
{
	// Zoom, then select, then choose units immediately rather than from the queue, so the units
	// already fit the new range when this returns.
	TruncateDateRangeToBounds(ref viewStart, ref viewEnd);
	Zoom(viewStart, viewEnd);
	Select(viewStart, viewEnd);
	UpdateOptimalDrillLevel();
}
/// <summary>
/// Zooms in to a <see cref="TimeNode"/> of the specified time unit that approximately
/// covers the specified range and selects it.
/// </summary>
/// <remarks>You should use this method instead of directly calling <see cref="Zoom(TimeUnit)"/> or
/// <see cref="Pan(DateTime)"/> since doing that can cause the selection to be changed and
/// <see cref="UpdateOptimalDrillLevel()"/> to be a no-op.</remarks>
public void View(TimeUnit timeUnit, DateTime viewStart, DateTime viewEnd)
{
	// Derives the band offset from the requested length. Longer than UpperBound gives 0, shorter
	// than LowerBound gives 1, and otherwise the inverse position inside the band. For a band of
	// 0.2..0.4 and a range of 0.25 of the whole, the offset is 1 - 0.05/0.2 = 0.75. A unit without
	// a row keeps 0.5.
	double offset = 0.5;
	var viewportThreshold = GetThreshold(timeUnit);
	if (viewportThreshold != null)
	{
		double absoluteLength = BoundedAbsoluteLength;
		double newLogicalLength = (viewEnd.Ticks - viewStart.Ticks)/absoluteLength;
		if (newLogicalLength > viewportThreshold.UpperBound)
		{
			offset = 0;
		}
		else if (newLogicalLength < viewportThreshold.LowerBound)
		{
			offset = 1;
		}
		else
		{
			offset = Math.Min(1, Math.Max(0,
								1 - (newLogicalLength - viewportThreshold.LowerBound)/
									(viewportThreshold.UpperBound - viewportThreshold.LowerBound)));
		}
	}
	View(timeUnit, offset, viewStart, viewEnd);
}
private ViewportThreshold GetThreshold(TimeUnit timeUnit)
{
	// Returns the first row for the unit, or null when the unit is not in the table.
	ViewportThreshold threshold = null;
	foreach (var vt in viewportThresholds)
	{
		if (vt.TimeUnit == timeUnit)
		{
			threshold = vt;
			break;
		}
	}
	return threshold;
}
/// <summary>
/// Zooms in to a <see cref="TimeNode"/> of the specified time unit that covers the specified
/// range, keeping the point at the specified offset constant, and selects it.
/// </summary>
/// <param name="timeUnit"></param>
/// <param name="offset">The non-time offset. 0=left-aligned 0.5=centre-aligned 1=right-aligned</param>
/// <param name="viewStart"></param>
/// <param name="viewEnd"></param>
/// <remarks>You should use this method instead of directly calling <see cref="Zoom(TimeUnit)"/> or
/// <see cref="Pan(DateTime)"/> since doing that can cause the selection to be changed and
/// <see cref="UpdateOptimalDrillLevel()"/> to be a no-op.</remarks>
public void View(TimeUnit timeUnit, double offset, DateTime viewStart, DateTime viewEnd)
{
	// The order matters. Zoom sets the viewport length for the unit. Pan reads that length from
	// the target properties, not the animated ones, and moves it over the range. Select marks the
	// range, and UpdateOptimalDrillLevel applies the units at once.
	TruncateDateRangeToBounds(ref viewStart, ref viewEnd);
	Zoom(timeUnit, offset);
	Pan(viewStart, viewEnd);
	Select(viewStart, viewEnd);
	UpdateOptimalDrillLevel();
}
/// <summary>
/// Zooms in to the entire range and selects it.
/// </summary>
public void ViewAll()
{
	View(BoundedStartTime, BoundedEndTime);
}
/// <summary>
/// Called when the object has been initialized.
/// </summary>
public override void OnApplyTemplate()
{
	Licensing.VerifyLicense(this);
	// Apply the template to the control.
	// viewportPanel might not even exist yet, so we'll complete the 
	// setup later.
	viewportPanel = GetTemplateChild("PART_Viewport") as Panel;
	bodyPanel = GetTemplateChild("PART_Body") as Panel;
	inputPanel = GetTemplateChild("PART_Input") as Panel;
	// Without these three parts the control stays unready: templateApplied remains false, so
	// IsReady blocks every layout.
	if (viewportPanel == null || bodyPanel == null || inputPanel == null)
	{
		return;
	}
	viewportPanel.SizeChanged += ViewportPanel_SizeChanged;
	viewportPanel.MouseMove += ViewportPanel_MouseMove;
	inputPanel.MouseWheel += InputPanel_MouseWheel;
	// When the template is applied again, the handlers are removed from the old manager so the
	// previous input panel no longer drives this control.
	if (manipulationManager != null)
	{
		manipulationManager.PointerEntered -= ManipulationManager_PointerEntered;
		manipulationManager.PointerExited -= ManipulationManager_PointerExited;
		manipulationManager.PointerMoved -= ManipulationManager_PointerMoved;
		manipulationManager.PointerPressed -= ManipulationManager_PointerPressed;
		manipulationManager.PointerReleased -= ManipulationManager_PointerReleased;
		manipulationManager.ManipulationStarting -= ManipulationManager_ManipulationStarting;
		manipulationManager.ManipulationStarted -= ManipulationManager_ManipulationStarted;
		manipulationManager.ManipulationDelta -= ManipulationManager_ManipulationDelta;
		manipulationManager.ManipulationCompleted -= ManipulationManager_ManipulationCompleted;
		manipulationManager.Tapped -= ManipulationManager_Tapped;
		manipulationManager.DoubleTapped -= ManipulationManager_DoubleTapped;
	}
	// Only pinch scaling and horizontal translation are reported.
	manipulationManager = new ManipulationManager(inputPanel, ComponentArt.Win.DataVisualization.Input.ManipulationModes.Scale | ComponentArt.Win.DataVisualization.Input.ManipulationModes.TranslateX);
	manipulationManager.PointerEntered += ManipulationManager_PointerEntered;
	manipulationManager.PointerExited += ManipulationManager_PointerExited;
	manipulationManager.PointerMoved += ManipulationManager_PointerMoved;
	manipulationManager.PointerPressed += ManipulationManager_PointerPressed;
	manipulationManager.PointerReleased += ManipulationManager_PointerReleased;
	manipulationManager.ManipulationStarting += ManipulationManager_ManipulationStarting;
	manipulationManager.ManipulationStarted += ManipulationManager_ManipulationStarted;
	manipulationManager.ManipulationDelta += ManipulationManager_ManipulationDelta;
	manipulationManager.ManipulationCompleted += ManipulationManager_ManipulationCompleted;
	manipulationManager.Tapped += ManipulationManager_Tapped;
	manipulationManager.DoubleTapped += ManipulationManager_DoubleTapped;
	itemCanvas = GetTemplateChild("PART_ItemCanvas") as Canvas;
	itemAnnotationsCanvas = GetTemplateChild("PART_ItemAnnotationsCanvas") as Canvas;
	itemAnnotations.Canvas = itemAnnotationsCanvas;
	groupCanvas = GetTemplateChild("PART_GroupCanvas") as Canvas;
	groupAnnotationsCanvas = GetTemplateChild("PART_GroupAnnotationsCanvas") as Canvas;
	groupAnnotations.Canvas = groupAnnotationsCanvas;
	scrollBar = GetTemplateChild("PART_ScrollBar") as ResizableScrollBar;
	// The scroll bar, the selection control and the selection indicator are used without null
	// checks, so a template must provide them with these names and types.
	scrollBar.Scroll += ScrollBar_Scroll;
	scrollBar.ViewportSizeChanged += ScrollBar_ViewportSizeChanged;
	selectionCanvas = GetTemplateChild("PART_SelectionCanvas") as Canvas;
	selection = GetTemplateChild("PART_Selection") as TimeNavigatorSelection;
	// Hidden until the first selection layout positions it.
	selection.Visibility = Visibility.Collapsed;
	selection.MouseLeftButtonDown += Selection_MouseLeftButtonDown;
	selection.LeftHandleDragDelta += Selection_LeftHandleDragDelta;
	selection.LeftHandleDragStarted += Selection_LeftHandleDragStarted;
	selection.LeftHandleDragCompleted += Selection_LeftHandleDragCompleted;
	selection.RightHandleDragDelta += Selection_RightHandleDragDelta;
	selection.RightHandleDragStarted += Selection_RightHandleDragStarted;
	selection.RightHandleDragCompleted += Selection_RightHandleDragCompleted;
	selection.ThumbDragDelta += Selection_ThumbDragDelta;
	selection.ThumbDragStarted += Selection_ThumbDragStarted;
	selection.ThumbDragCompleted += Selection_ThumbDragCompleted;
	selectionIndicatorCanvas = GetTemplateChild("PART_SelectionIndicatorCanvas") as Canvas;
	selectionIndicator = GetTemplateChild("PART_SelectionIndicator") as FrameworkElement;
	selectionIndicator.Visibility = Visibility.Collapsed;
	selectionShade = GetTemplateChild("PART_SelectionShade") as FrameworkElement;
	viewportShadeLeft = GetTemplateChild("PART_ViewportShadeLeft") as FrameworkElement;
	viewportShadeRight = GetTemplateChild("PART_ViewportShadeRight") as FrameworkElement;
	templateApplied = true;
	// If the viewport is already measured, the first layout happens now. Otherwise
	// ViewportPanel_SizeChanged queues it once the panel gets a size.
	if (viewportPanel.ActualWidth != 0)
	{
		if (AutoDrillOnZoom)
		{
			UpdateOptimalDrillLevel();
		}
		else
		{
			UpdateElementsLayout();
		}
		UpdateSelectionLayout();
		UpdateScrollBarLayout();
	}
}
private bool IsAnimating
{
	get
	{
		return animationContext.IsAnimating;
	}
}
private bool IsAnimationDeferred
{
	get
	{
		return animationDeferCount > 0;
	}
}
private void DeferAnimation()
{
	animationDeferCount++;
}
private void EndDeferAnimation()
{
	// Never goes below zero, so an extra release does no harm.
	if (animationDeferCount > 0)
	{
		animationDeferCount--;
	}
}
private void AnimationContext_ViewportTimeRangeChanged(object sender, RoutedPropertyChangedEventArgs<TimeRange> e)
{
	// Receives each range the animation context shows and writes it to the Actual* properties
	// through the guarded setters. Drawing reads those properties.
	var range = e.NewValue;
	SetActualViewportStartTime(range.StartTime);
	SetActualViewportEndTime(range.EndTime);
	// Don't switch time units while scrolling, except when the viewport is being resized.
	if (!isScrolling || isViewportResize)
	{
		if (AutoDrillOnZoom)
		{
			dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
			return;
		}
	}
	// Without auto-drill, or while a thumb drag is in progress, only the drawing is refreshed.
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
private void AnimationContext_AnimationCompleted(object sender, EventArgs e)
{
	// Commits any selection parked during the animation, then refreshes the preset to match the
	// final state.
	SetDeferredSelection();
	if (!InUpdatePresetValue)
	{
		UpdatePresetValue(false);
	}
}
private void UpdateElementsLayout()
{
	// Drops any queued copy of itself, so all pending requests are served by this run.
	dispatcherQueue.RemoveMethod(UpdateElementsLayout);
	if (!IsReady)
	{
		return;
	}
	// On the first run, we may want to zoom to a specific unit
	// defined via PresetValue
	if (isFirstRender)
	{
		isFirstRender = false;
		string presetValue = PresetValue;
		if (!string.IsNullOrEmpty(presetValue))
		{
			// Replays the preset while animation is still deferred, so its range is applied
			// without animating. The release follows right after.
			OnPresetValueChanged(null, presetValue);
			EndDeferAnimation();
			return;
		}
		EndDeferAnimation();
	}
	// Draws from the animated values, so elements slide with the animation.
	var drawStart = BoundedActualViewportStartTime;
	var drawEnd = BoundedActualViewportEndTime;
	// Viewport logic
	DateTime renderStart;
	DateTime renderEnd;
	double renderWidth;
	double viewportWidth = viewportPanel.ActualWidth;
	// Virtualized mode renders only the visible slice, across the viewport width.
	if (UseVirtualizedScrolling)
	{
		renderStart = drawStart;
		renderEnd = drawEnd;
		renderWidth = viewportWidth;
	}
	else
	{
		// Resize body and move it so that the target elements is on-screen
		double renderedBodyWidth = Math.Round(viewportWidth / BoundedLogicalViewportLength);
		double renderedStartOffset = Math.Round(renderedBodyWidth * ((double)(drawStart.Ticks - BoundedStartTime.Ticks) / BoundedAbsoluteLength));
		var oldMargin = bodyPanel.Margin;
		bodyPanel.Width = renderedBodyWidth;
		bodyPanel.Margin = new Thickness(
			-1 * renderedStartOffset,
			oldMargin.Top,
			-1 * (renderedBodyWidth - viewportWidth - renderedStartOffset),
			oldMargin.Bottom);
		// The offset / visible region is determined by the body object, 
		// so we need to force an update.
		bodyPanel.UpdateLayout();
		renderStart = BoundedStartTime;
		renderEnd = BoundedEndTime;
		renderWidth = renderedBodyWidth;
	}
	// Selection is disabled if the user can't select.
	bool isEnabled = AllowMouseSelection;
	// Group elements are enabled only when mouse selection is allowed and SelectionMode is not
	// Single. Item elements need only mouse selection.
	bool isSelectable = isEnabled && SelectionMode != System.Windows.Controls.SelectionMode.Single;
	// For each canvas, the node cache is extended first, then the elements are placed, then the
	// annotations are drawn from the same cache.
	EnsureTimeNodes(renderStart, renderEnd, ActualGroupTimeUnit, ref groupNodes);
	RenderGroupElements(renderStart, renderEnd, renderWidth, isSelectable);
	groupAnnotations.Draw(groupNodes, renderStart, renderEnd);
	EnsureTimeNodes(renderStart, renderEnd, ActualItemTimeUnit, ref itemNodes);
	RenderItemElements(renderStart, renderEnd, renderWidth, isEnabled);
	itemAnnotations.Draw(itemNodes, renderStart, renderEnd);
	// Forces layout so the selection and scroll bar read the new sizes.
	bodyPanel.UpdateLayout();
	// The selection depends on both the body and track layouts.
	UpdateSelectionLayout();
	// The scrollbar doesn't, maybe other things do.
	UpdateScrollBarLayout();
}
private void RenderElements(DateTime renderStart, DateTime renderEnd, double renderWidth,  double renderHeight,  bool isEnabled, TimeNode[] elementNodes, UIElementCollection elementCollection, ControlTemplate elementTemplate)
{
	// Canvas children are reused by position: element j shows whichever node comes j-th in this
	// pass.
	int j = 0;
	int elementNodeCount = elementNodes.Length;
	// Reference comparison. During an item drag across this canvas, re-rendered elements keep
	// their drag highlight.
	bool isSelectionDrag = selectionDragControls == (object)elementCollection;
	bool isAnimating = IsAnimating;
	var dragMin = DragMin;
	var dragMax = DragMax;
	// Binary search for the node containing renderStart. When none does, the loop starts at the
	// first cached node.
	int firstOverlappingIndex = FindFirstOverlappingIndex(renderStart, elementNodes);
	if (firstOverlappingIndex == -1)
	{
		firstOverlappingIndex = 0;
	}
	for (int i = firstOverlappingIndex; i < elementNodeCount; i++)
	{
	    var elementNode = elementNodes[i];
		// Nodes are sorted, so the loop stops at the first node starting after the visible end.
		if (elementNode.Start > renderEnd)
		{
			break;
		}
		double pos;
		double position;
		// Avoid blurry edges (except during animations, where skipping rounding looks smoother)
		if (UseVirtualizedScrolling)
		{
			pos = isAnimating ? ConvertAbsoluteToVisual(elementNode.Start) : Math.Round(ConvertAbsoluteToVisual(elementNode.Start));
			position = isAnimating ? ConvertAbsoluteToVisual(elementNode.End) : Math.Round(ConvertAbsoluteToVisual(elementNode.End));
		}
		else
		{
			// In whole-range mode, positions are measured on the full body width instead of the
			// viewport.
			pos = isAnimating ? ConvertAbsoluteToLogical(elementNode.Start) * renderWidth : Math.Round(ConvertAbsoluteToLogical(elementNode.Start) * renderWidth);
			position = isAnimating ? ConvertAbsoluteToLogical(elementNode.End) * renderWidth : Math.Round(ConvertAbsoluteToLogical(elementNode.End) * renderWidth);
		}
		// We may not be able to remember or control the order of elements inside the canvas,
		// so we redraw every element every time (UIElementCollections aren't heavyweight).
		var element = GetOrCreateElement(j++, elementCollection, elementTemplate);
		// Width comes from the rounded edges, so neighbouring elements meet without gaps.
		element.Width = position - pos;
		element.Height = renderHeight;
		element.Tag = elementNode;
		element.IsScrolling = true;
		// Re-renders during a drag would otherwise drop the highlight that UpdateDragHighlights
		// set.
		element.IsSelected = isSelectionDrag && IsItemSelected(elementNode, dragMin, dragMax);
		element.SetValue(Canvas.LeftProperty, pos);
		element.SetValue(Canvas.TopProperty, 0d);
		element.Visibility = Visibility.Visible;
		element.IsEnabled = isEnabled;
		SetVisualStateOnElement(element, "Normal");
	}
	// Hides or removes the elements left over from a previous pass that showed more nodes.
	TrimElements(j, elementCollection);
}
private void RenderItemElements(DateTime renderStart, DateTime renderEnd, double renderWidth, bool isEnabled)
{
	RenderElements(renderStart, renderEnd, renderWidth, itemCanvas.ActualHeight, isEnabled, itemNodes, itemCanvas.Children, ItemTemplate);
}
private void RenderGroupElements(DateTime renderStart, DateTime renderEnd, double renderWidth, bool isEnabled)
{
	RenderElements(renderStart, renderEnd, renderWidth, groupCanvas.ActualHeight, isEnabled, groupNodes, groupCanvas.Children, GroupTemplate);
}
private void EnsureTimeNodes(DateTime start, DateTime end, TimeUnit timeUnit, ref TimeNode[] timeNodes)
{
	// An undefined unit shows only the root node.
	if (timeUnit == TimeUnit.Undefined)
	{
		timeNodes = new TimeNode[] { rootNode };
		return;
	}
	var viewportLength = end - start;
	var toTheLeft = start - BoundedStartTime;
	var toTheRight = BoundedEndTime - end;
	// Pads by one viewport length on each side, limited by the distance to the range ends. Viewing
	// days 40..50 of 0..100 fetches 30..60; viewing 0..10 fetches 0..20.
	var paddedStart = (viewportLength < toTheLeft) ? start - viewportLength : start - toTheLeft;
	var paddedEnd = (viewportLength < toTheRight) ? end + viewportLength : end + toTheRight;
	if (timeNodes == null || timeNodes.Length == 0)
	{
		timeNodes = rootNode.GetNodes(timeUnit, paddedStart, paddedEnd);
		return;
	}
	var registeredStart = timeNodes[0].Start;
	var registeredEnd = timeNodes[timeNodes.Length - 1].End;
	// The cache already covers the visible slice, so it is kept even when it lacks the padding.
	if (registeredStart <= start && end <= registeredEnd)
	{
		// No need to change cache.
		return;
	}
	// Only check for overlap; assume the cache size is large enough that if it does overlap, we
	// don't need to evict items.
	if (paddedStart <= registeredEnd || registeredStart <= paddedEnd)
	{
		// Fetches only the strips between the padded ends and the cached ends, and splices them in
		// front of and behind the cached array.
		var leftTimeNodes = (paddedStart < registeredStart) ? rootNode.GetNodes(timeUnit, paddedStart, registeredStart) : new TimeNode[0];
		var rightTimeNodes = (registeredEnd < paddedEnd) ? rootNode.GetNodes(timeUnit, registeredEnd, paddedEnd) : new TimeNode[0];
		var mergedTimeNodes = new TimeNode[leftTimeNodes.Length + timeNodes.Length + rightTimeNodes.Length];
		leftTimeNodes.CopyTo(mergedTimeNodes, 0);
		timeNodes.CopyTo(mergedTimeNodes, leftTimeNodes.Length);
		rightTimeNodes.CopyTo(mergedTimeNodes, leftTimeNodes.Length + timeNodes.Length);
		timeNodes = mergedTimeNodes;
	}
	else
	{
		// Without overlap, the cache is replaced by a fresh padded fetch.
		timeNodes = rootNode.GetNodes(timeUnit, paddedStart, paddedEnd);
	}
}
private void UpdateScrollBarLayout()
{
	// Skipped during a thumb drag so the thumb is not pulled from under the pointer. The scroll
	// bar works in fractions from 0 to 1.
	if (!IsReady || isScrolling)
	{
		return;
	}
	scrollBar.Minimum = 0;
	scrollBar.Maximum = 1;
	double scrollBarValue = ConvertAbsoluteToLogical(BoundedViewportStartTime);
	double scrollBarViewportSize = BoundedLogicalViewportLength;
	// Rescales the viewport fraction so the minimum viewport maps to a zero-size thumb and the
	// whole range to 1. With a minimum of 0.1 and a viewport of 0.55, (0.55 - 0.1)/0.9 = 0.5.
	// Square-root mode turns that 0.5 into about 0.707, so fine zoom levels get more thumb travel.
	double linearViewportSize = smallestViewportSize == 1 ? 1 : Math.Max(0, Math.Min(1, (scrollBarViewportSize - smallestViewportSize) / (1 - smallestViewportSize)));
	// Marks these writes as the control's own, so the resize handler ignores them.
	isManualViewportResize = true;
	scrollBar.ViewportSize = ViewportResizeMethod == ViewportResizeMethod.Linear
								? linearViewportSize
								: Math.Sqrt(linearViewportSize);
	isManualViewportResize = false;
	// The value is the start as a fraction of the room left to scroll. A start of 0.3 with a
	// viewport of 0.4 gives 0.3/0.6 = 0.5. A full-width viewport has no room to scroll, so 0.
	scrollBar.Value = scrollBarViewportSize == 1 ? 0 : scrollBarValue / (1 - scrollBarViewportSize);
	scrollBar.SmallChange = scrollBarViewportSize * 0.15;
	scrollBar.LargeChange = scrollBarViewportSize * 0.9;
	// The bar is disabled when the minimum viewport is the whole range and nothing can be zoomed.
	scrollBar.IsEnabled = smallestViewportSize < 1;
}
private void UpdateFromScrollBar()
{
	// Small bars can't be clicked properly, so when we set the sizes, we may be running the event handler.
	dispatcherQueue.RemoveMethod(UpdateFromScrollBar);
	// Ignored during an animation, where the scroll bar would feed in-between values back into the
	// viewport.
	if (!IsReady || IsAnimating)
	{
		return;
	}
	// Reverses UpdateScrollBarLayout: it squares the thumb size in square-root mode, maps 0..1
	// back to smallestViewportSize..1, and sets the start to (1 - size) * Value. A thumb of 0.5
	// and a value of 0.5 with a minimum of 0.1 give a size of 0.55 and a start of 0.225.
	double viewportSize = ViewportResizeMethod == ViewportResizeMethod.Linear
							? scrollBar.ViewportSize
							: Math.Pow(scrollBar.ViewportSize, 2);
	double logicalViewportSize = viewportSize * (1 - smallestViewportSize) + smallestViewportSize;
	if (logicalViewportSize < 0)
	{
		return;
	}
	double start = (1 - logicalViewportSize) * scrollBar.Value;
	double end = start + logicalViewportSize;
	SetViewportTimeRange(ConvertLogicalToAbsolute(start), ConvertLogicalToAbsolute(end));
}
private void UpdateSelectionLayout()
{
	dispatcherQueue.RemoveMethod(UpdateSelectionLayout);
	// Parked values win, so the selection drawn during an animation is the one that will be
	// applied.
	var selectedStartTime = deferredSelectionStart ?? BoundedSelectedStartTime;
	var selectedEndTime = deferredSelectionEnd ?? BoundedSelectedEndTime;
	UpdateSelectionLayout(selectedStartTime, selectedEndTime);
}
private void UpdateSelectionLayout(DateTime selectedStartTime, DateTime selectedEndTime)
{
	// Skipped while an element layout is pending, because that layout ends by calling this again
	// with the new geometry.
	if (!IsReady || dispatcherQueue.IsQueued(UpdateElementsLayout))
	{
		return;
	}
	if (SelectionVisibility == Visibility.Visible)
	{
		// Priority: the fixed end of a handle drag, then the dragged end, then the given
		// selection.
		var start = selectionAnchorStart ?? selectionDragStart ?? selectedStartTime;
		var end = selectionAnchorEnd ?? selectionDragEnd ?? selectedEndTime;
		// Interfering selection drag anchors? We may have an anchor because the 
		// view was truncated, so only adjust the drag ends.
		if (selectionDragStart != null && selectionAnchorEnd != null && start == selectionDragStart)
		{
			var boundedViewportStart = BoundedViewportStartTime;
			// A dragged start past the fixed end is pinned to that end. Otherwise it is kept from
			// going left of the viewport start, so the handle stays reachable.
			if (selectionAnchorEnd != null && start > selectionAnchorEnd)
			{
				start = selectionAnchorEnd.Value;
			}
			else if (start < boundedViewportStart)
			{
				start = boundedViewportStart;
			}
		}
		if (selectionDragEnd != null && selectionAnchorStart != null && end == selectionDragEnd)
		{
			// Mirror rule for a dragged end: not before the fixed start, and not past the viewport
			// end.
			var boundedViewportEnd = BoundedViewportEndTime;
			if (selectionAnchorStart != null && end < selectionAnchorStart)
			{
				end = selectionAnchorStart.Value;
			}
			else if (end > boundedViewportEnd)
			{
				end = boundedViewportEnd;
			}
		}
		// Clamps to 0..1 and orders the pair, so a reversed or out-of-range selection draws as
		// zero width at an edge.
		double logicalStart = Math.Max(0, ConvertAbsoluteToLogical(start));
		double logicalEnd = Math.Min(1, ConvertAbsoluteToLogical(end));
		if (logicalStart > 1)
		{
			logicalStart = 1;
		}
		if (logicalEnd < 0)
		{
			logicalEnd = 0;
		}
		if (logicalEnd < logicalStart)
		{
			logicalEnd = logicalStart;
		}
		double viewportWidth, visualStart, visualEnd;
		if (UseVirtualizedScrolling)
		{
			viewportWidth = viewportPanel.ActualWidth;
			visualStart = ConvertLogicalToVisual(logicalStart);
			visualEnd = ConvertLogicalToVisual(logicalEnd);
			// In virtualized mode the shapes are clamped to 300 px beyond each viewport edge, so a
			// far-off selection does not produce huge elements. A selection entirely off one side
			// collapses to zero width at that limit.
			const double OffscreenRenderOffset = 300;
			var min = -OffscreenRenderOffset;
			var max = viewportWidth + OffscreenRenderOffset;
			if (visualEnd < min)
			{
				visualStart = min;
				visualEnd = min;
			}
			else if (visualStart > max)
			{
				visualStart = max;
				visualEnd = max;
			}
			else
			{
				if (visualStart < min)
				{
					visualStart = min;
				}
				if (visualEnd > max)
				{
					visualEnd = max;
				}
			}
		}
		else
		{
			viewportWidth = bodyPanel.ActualWidth;
			// In whole-range mode, positions are measured across the body panel.
			visualStart = logicalStart * viewportWidth;
			visualEnd = logicalEnd * viewportWidth;
		}
		var selectionWidth = visualEnd - visualStart;
		selectionWidth = visualEnd - visualStart;
		if (selection != null)
		{
			// A zero-width selection is placed with Ceiling instead of Round.
			selection.SetValue(Canvas.LeftProperty, (selectionWidth == 0) ? Math.Ceiling(visualStart) : Math.Round(visualStart));
			selection.Width = Math.Round(selectionWidth);
			selection.Height = GetParentHeight(selection);
			selection.Visibility = Visibility.Visible;
		}
		if (selectionIndicator != null)
		{
			double indicatorViewportWidth = selectionIndicatorCanvas.ActualWidth;
			double selectionMinWidth = selectionIndicator.MinWidth == double.NaN ? 0 : selectionIndicator.MinWidth;
			selectionIndicator.Height = selectionIndicatorCanvas.ActualHeight;
			// The indicator maps the selection over the whole range onto its own canvas, always at
			// least MinWidth wide. With a 200 px canvas, MinWidth 10 and a selection of 0.25..0.5,
			// the width is round(190*0.25 + 10) = 58 and the left edge is round(47.5) = 48.
			selectionIndicator.Width = Math.Round((indicatorViewportWidth - selectionMinWidth) * (logicalEnd - logicalStart) + selectionMinWidth);
			selectionIndicator.SetValue(Canvas.LeftProperty, Math.Round((indicatorViewportWidth - selectionMinWidth) * logicalStart));
			selectionIndicator.Visibility = Visibility.Visible;
		}
		if (selectionShade != null)
		{
			selectionShade.SetValue(Canvas.LeftProperty, Math.Round(visualStart));
			selectionShade.Width = Math.Max(0, Math.Round(selectionWidth));
			selectionShade.Height = GetParentHeight(selectionShade);
			selectionShade.Visibility = Visibility.Visible;
		}
		if (viewportShadeLeft != null)
		{
			viewportShadeLeft.SetValue(Canvas.LeftProperty, 0d);
			// The two viewport shades mask what lies outside the selection: the left one from 0 to
			// the selection start, the right one from the selection end to the panel width.
			viewportShadeLeft.Width = Math.Max(0, Math.Round(visualStart));
			viewportShadeLeft.Height = GetParentHeight(viewportShadeLeft);
			viewportShadeLeft.Visibility = Visibility.Visible;
		}
		if (viewportShadeRight != null)
		{
			viewportShadeRight.SetValue(Canvas.LeftProperty, Math.Round(visualEnd));
			viewportShadeRight.Width = Math.Max(0, Math.Round(viewportWidth - visualEnd));
			viewportShadeRight.Height = GetParentHeight(viewportShadeRight);
			viewportShadeRight.Visibility = Visibility.Visible;
		}
	}
	else
	{
		// With the selection hidden, the selection and its shading shapes are collapsed.
		if (selection != null)
		{
			selection.Visibility = Visibility.Collapsed;
		}
		if (selection != null)
		{
			selectionIndicator.Visibility = Visibility.Collapsed;
		}
		if (selectionShade != null)
		{
			selectionShade.Visibility = Visibility.Collapsed;
		}
		if (viewportShadeLeft != null)
		{
			viewportShadeLeft.Visibility = Visibility.Collapsed;
		}
		if (viewportShadeRight != null)
		{
			viewportShadeRight.Visibility = Visibility.Collapsed;
		}
	}
}
private double GetParentHeight(FrameworkElement element)
{
	// Returns 0 when the element has no FrameworkElement parent.
	return (element != null && element.Parent != null && element.Parent is FrameworkElement) ? ((FrameworkElement)element.Parent).ActualHeight : 0;
}
private void SnapSelectionToAxis()
{
	if (!IsReady)
	{
		return;
	}
	// Same priority as in UpdateSelectionLayout: fixed end, then dragged end, then the current
	// selection.
	var start = selectionAnchorStart ?? selectionDragStart ?? BoundedSelectedStartTime;
	var end = selectionAnchorEnd ?? selectionDragEnd ?? BoundedSelectedEndTime;
	// Interfering selection drag anchors? We may have an anchor because the 
	// view was truncated, so only adjust the drag ends.
	if (selectionDragStart != null && start == selectionDragStart)
	{
		var boundedViewportStart = BoundedViewportStartTime;
		if (selectionAnchorEnd != null && start > selectionAnchorEnd)
		{
			start = selectionAnchorEnd.Value;
		}
		else if (selectionAnchorEnd != null && start < boundedViewportStart)
		{
			start = boundedViewportStart;
		}
	}
	if (selectionDragEnd != null && end == selectionDragEnd)
	{
		var boundedViewportEnd = BoundedViewportEndTime;
		if (selectionAnchorStart != null && end < selectionAnchorStart)
		{
			end = selectionAnchorStart.Value;
		}
		else if (selectionAnchorStart != null && end > boundedViewportEnd)
		{
			end = boundedViewportEnd;
		}
	}
	// Works on a local copy of the item cache, so fetching nodes for a selection outside the view
	// does not replace the rendered cache.
	var nodes = itemNodes;
	EnsureTimeNodes(start, end, ActualItemTimeUnit, ref nodes);
	// Each end moves to the nearest item boundary, measured to node starts.
	var nearestStartNode = FindNearestNode(start, nodes);
	var nearestEndNode = FindNearestNode(end, nodes);
	// Minor drags should be considered drags on either the start or end node
	if (nearestStartNode.Start == nearestEndNode.Start)
	{
		// If both ends snap to the same boundary the selection would be empty, so one side moves a
		// node outward. For example, with day items, 23:00 to 01:00 both snap to midnight. Both
		// are an hour away, and with no fixed end the tie moves the end forward, selecting the
		// next whole day.
		long startTicksDiff = Math.Abs((start - nearestStartNode.Start).Ticks);
		long endTicksDiff = Math.Abs((end - nearestEndNode.Start).Ticks);

		bool isAnchored = selectionAnchorEnd != null;

		if (startTicksDiff < endTicksDiff || startTicksDiff == endTicksDiff && !isAnchored)
		{
			nearestEndNode = nearestEndNode.GetNextSibling();
		}
		else
		{
			nearestStartNode = nearestStartNode.GetPreviousSibling();
		}
	}
	// Commits the snapped boundaries, which may be parked if an animation is running.
	SetSelectedTimeRange(nearestStartNode.Start, nearestEndNode.Start);
	// This will round the viewport nodes as well
	dispatcherQueue.QueueMethod(UpdateSelectionLayout);
}
private void HandleSelectionChanged()
{
	// Either snaps to item boundaries or commits the raw dragged times as they are.
	if (SnapSelectionToGrid)
	{
		SnapSelectionToAxis();
	}
	else
	{
		SetSelectedTimeRange((selectionAnchorStart ?? selectionDragStart).Value,
							 (selectionAnchorEnd ?? selectionDragEnd).Value);
	}
}
private void UpdateDragHighlights()
{
	// Drops any queued copy of itself, so pointer moves in one burst lead to one pass.
	dispatcherQueue.RemoveMethod(UpdateDragHighlights);
	if (!IsReady || selectionDragControls == null || mouseDragStart == null || mouseDragEnd == null)
	{
		return;
	}
	var dragMin = DragMin;
	var dragMax = DragMax;
	// Marks every visible element on the dragged canvas whose node overlaps the drag span.
	foreach (TimeNavigatorItem tni in selectionDragControls)
	{
		if (tni.Visibility != Visibility.Collapsed)
		{
			var timeNode = tni.Tag as TimeNode;
			tni.IsScrolling = false;
			tni.IsSelected = IsItemSelected(timeNode, dragMin, dragMax);
		}
	}
}
private bool IsItemSelected(TimeNode timeNode, DateTime start, DateTime end)
{
	// Overlap test between a node's Start..End and the drag span: the node contains the start,
	// contains the end, or lies inside. A day node from 00:00 to 24:00 and a drag from 10:00 to
	// 12:00 match the first clause.
	return (timeNode.Start <= start && start < timeNode.End) ||
		(timeNode.Start < end && end <= timeNode.End) ||
		(timeNode.Start >= start && end > timeNode.End);
}
private DateTime DragMin
{
	get
	{
		// With no drag in progress these are MinValue and MaxValue, a span that every node lies
		// inside.
		return (mouseDragStart == null || mouseDragEnd == null) ? DateTime.MinValue :
				((mouseDragStart < mouseDragEnd) ? mouseDragStart : mouseDragEnd).Value;
	}
}
private DateTime DragMax
{
	get
	{
		return (mouseDragStart == null || mouseDragEnd == null) ? DateTime.MaxValue :
				((mouseDragStart < mouseDragEnd) ? mouseDragEnd : mouseDragStart).Value;
	}
}
private void ClearDragHighlights()
{
	if (selectionDragControls != null)
	{
		foreach (TimeNavigatorItem tni in selectionDragControls)
		{
			tni.IsSelected = false;
		}
	}
}
private void SetViewportTimeRange(DateTime startTime, DateTime endTime)
{
	// Start is written before end. Each write runs its own handler, and the queued range event
	// merges them into one.
	ViewportStartTime = startTime;
	ViewportEndTime = endTime;
}
private void SetSelectedTimeRange(DateTime startTime, DateTime endTime)
{
	// While the zoom animation is running, the selection indication is off and switching time ranges is confusing.
	// Skip zooming animation when double-clicked.
	if (EnableAnimation && DeferSelectionWhenAnimating &&
		(animationContext.IsAnimating ||
		 (ZoomOnMouseEvent == ZoomOnMouseEvent.DoubleClick && inDoubleClickThreshold)))
	{
		// Parked until AnimationContext_AnimationCompleted or the double-click timer commits it.
		deferredSelectionStart = startTime;
		deferredSelectionEnd = endTime;
		return;
	}
	SelectedStartTime = startTime;
	SelectedEndTime = endTime;
}
private void UpdatePresetValue(bool requireTimeUnit)
{
	// Not to overwrite other settings.
	if (!IsReady || isFirstRender || EnableAnimation && DeferSelectionWhenAnimating && animationContext.IsAnimating)
	{
		return;
	}
	// Every exit below lowers the counter again, so it stays balanced.
	inUpdatePresetValue++;
	var presets = Presets;
	if (presets != null)
	{
		var startTime = BoundedStartTime;
		var endTime = BoundedEndTime;
		var selectedStartTime = BoundedSelectedStartTime;
		var selectedEndTime = BoundedSelectedEndTime;
		var presetValue = PresetValue;
		// Keep the current preset value if it matches the restrictions.
		if (!string.IsNullOrEmpty(presetValue) && presets.Contains(presetValue))
		{
			var p = presets[presetValue] as TimeRangePreset;
			if (p != null && IsPresetMatch(requireTimeUnit, startTime, endTime, selectedStartTime, selectedEndTime, p))
			{
				inUpdatePresetValue--;
				return;
			}
		}
		// Pick any that match.
		foreach (object key in presets.Keys)
		{
			var p = presets[key] as TimeRangePreset;
			if (p != null)
			{
				// A range preset must match the current bounds and selection.
				if (p.StartTime != null && p.EndTime != null)
				{
					if (!IsPresetMatch(requireTimeUnit, startTime, endTime, selectedStartTime, selectedEndTime, p))
					{
						continue;
					}
					PresetValue = key.ToString();
					inUpdatePresetValue--;
					return;
				}
				// A unit-only preset matches whenever its unit equals ItemTimeUnit. The first
				// match in dictionary key order wins.
				if (p.TimeUnit != null)
				{
					if (p.TimeUnit.Value != ItemTimeUnit)
					{
						continue;
					}
					PresetValue = key.ToString();
					inUpdatePresetValue--;
					return;
				}
			}
		}
	}
	// Nothing matched.
	PresetValue = string.Empty;
	inUpdatePresetValue--;
}
private bool IsPresetMatch(bool requireTimeUnit, DateTime startTime, DateTime endTime, DateTime selectedStartTime, DateTime selectedEndTime, TimeRangePreset preset)
{
	var pStart = preset.StartTime.Value;
	var pEnd = preset.EndTime.Value;
	// The start matches when it equals the selected start, or when the preset starts before
	// StartTime and the selection is clipped at StartTime. The end check mirrors this. So a preset
	// reaching from before the data to EndTime matches a full selection.
	if (pStart == selectedStartTime || (pStart < startTime && selectedStartTime == startTime))
	{
		if (pEnd == selectedEndTime || (pEnd > endTime && selectedEndTime == endTime))
		{
			// The unit is compared only when the caller asks for it and the preset has one.
			if (requireTimeUnit && preset.TimeUnit != null)
			{
				return preset.TimeUnit.Value == ItemTimeUnit;
			}
			return true;
		}
	}
	return false;
}
private TimeNavigatorItem GetOrCreateElement(int index, UIElementCollection elements, ControlTemplate template)
{
	if (index >= elements.Count)
	{
		// Grows the pool to the next power of two, filling it with collapsed items that use the
		// given template. Index 5 grows the pool to 9 children, indices 0..8, which limits how
		// often the collection changes size.
		int upperLimit = GetUpperLimit(index);
		// Enlarge the size of the collection in advance, so we don't trigger too many collection resize events.
		// We want to reduce the number of resize events.
		while (elements.Count <= upperLimit)
		{
			var item = new TimeNavigatorItem { Template = template };
			item.Visibility = System.Windows.Visibility.Collapsed;
			elements.Add(item);
		}
	}
	// Returns null when a child was added from outside and is not a TimeNavigatorItem.
	return elements[index] as TimeNavigatorItem;
}
private void TrimElements(int index, UIElementCollection elements)
{
	// Hides elements from index up to the power-of-two limit and removes everything beyond it.
	// With 5 used of 32, elements 5..7 are hidden and 8..31 removed; with 0 used, all are removed.
	int upperLimit = Math.Min(elements.Count, GetUpperLimit(index));
	for (int i = index; i < upperLimit; i++)
	{
		elements[i].Visibility = Visibility.Collapsed;
	}
	while (elements.Count > upperLimit)
	{
		elements.RemoveAt(elements.Count - 1);
	}
}
private TimeNavigatorItem GetOrCreateItemElement(int index)
{
	return (itemCanvas == null) ? null : GetOrCreateElement(index, itemCanvas.Children, ItemTemplate);
}
private void ClearItemElements()
{
	if (itemCanvas != null)
	{
		itemCanvas.Children.Clear();
	}
}
private void TrimItemElements(int index)
{
	if (itemCanvas != null)
	{
		TrimElements(index, itemCanvas.Children);
	}
}
private TimeNavigatorItem GetOrCreateGroupElement(int index)
{
	return (groupCanvas == null) ? null : GetOrCreateElement(index, groupCanvas.Children, GroupTemplate);
}
private void ClearGroupElements()
{
	if (groupCanvas != null)
	{
		groupCanvas.Children.Clear();
	}
}
private void TrimGroupElements(int index)
{
	if (groupCanvas != null)
	{
		TrimElements(index, groupCanvas.Children);
	}
}
private int GetUpperLimit(int count)
{
	// Math.Log(x, y) computes the logarithm of x in the base y.
	// Thus, Math.Log(16, 2) = 4, Math.Log(17, 2) = 4.09.
	return (int)Math.Pow(2, Math.Ceiling(Math.Log(count, 2)));
}
private TimeNode FindNearestNode(DateTime time, TimeNode[] timeNodes)
{
	// Returns null for a missing or empty cache.
	if (timeNodes == null || timeNodes.Length == 0)
	{
		return null;
	}
	var boundedStartTime = BoundedStartTime;
	var boundedEndTime = BoundedEndTime;
	// Clamps time into the range, stopping one tick before EndTime so the node starting at EndTime
	// is not reached.
	if (time < boundedStartTime)
	{
		time = boundedStartTime;
	}
	else if (time >= boundedEndTime)
	{
		// Don't go to the next node
		time = boundedEndTime.AddTicks(-1);
	}
	var leftNode = timeNodes[0];
	var rightNode = timeNodes[timeNodes.Length - 1];
	// Times before or after the cache resolve to its first or last node.
	if (time <= leftNode.Start)
	{
		return leftNode;
	}
	if (time >= rightNode.End)
	{
		return rightNode;
	}
	// Picks the nearer boundary of the containing node, with each boundary clipped to the range; a
	// tie goes to the next node. In a day node, 14:00 returns the next day and 11:59 the current
	// one.
	var middleNode = FindFirstOverlappingNode(time, timeNodes);
	var nodeStart = (middleNode.Start < boundedStartTime) ? boundedStartTime : middleNode.Start;
	var nodeEnd = (middleNode.End > boundedEndTime) ? boundedEndTime : middleNode.End;
	if (time - nodeStart < nodeEnd - time)
	{
		return middleNode;
	}
	else
	{
		return middleNode.GetNextSibling();
	}
}
private int FindFirstOverlappingIndex(DateTime time, TimeNode[] timeNodes)
{
	// Binary search so we only look at a fraction of the time nodes.
	int minIndex = 0;
	int maxIndex = timeNodes.Length;
	// Returns -1 when the array is empty or time lies outside the first Start up to the last End.
	if (timeNodes.Length == 0 || time < timeNodes[0].Start || time >= timeNodes[maxIndex - 1].End)
	{
		return -1;
	}
	while (minIndex <= maxIndex)
	{
		// Binary search that assumes the nodes are sorted and contiguous, looking for the node
		// with Start <= time < End.
		int middleIndex = (minIndex + maxIndex) / 2;
		var middleNode = timeNodes[middleIndex];
		if (middleNode.End > time)
		{
			if (middleNode.Start <= time)
			{
				return middleIndex;
			}
			maxIndex = middleIndex - 1;
		}
		else
		{
			minIndex = middleIndex + 1;
		}
	}
	return -1;
}
private TimeNode FindFirstOverlappingNode(DateTime time, TimeNode[] timeNodes)
{
	var index = FindFirstOverlappingIndex(time, timeNodes);
	return (index != -1) ? timeNodes[index] : null;
}
private void Zoom(double sign, double centreOffset)
{
	// Zoom about the pointer. centreOffset is the pointer's fraction across the viewport, and the
	// logical point under it keeps that fraction. For example, viewport 0.2..0.6 with the pointer
	// at 0.25 gives a centre of 0.3; zooming in gives 0.25..0.45.
	double centre = ConvertAbsoluteToLogical(BoundedViewportStartTime) + BoundedLogicalViewportLength * centreOffset;
	// A positive sign halves the length and any other sign doubles it, clamped to
	// smallestViewportSize..1.
	double newLength = Math.Min(1, Math.Max(smallestViewportSize,
				BoundedLogicalViewportLength * (sign == 1 ? 1 / MouseWheelZoomFactor : MouseWheelZoomFactor)));
	double newStart = centre - newLength * centreOffset;
	double newEnd = centre + newLength * (1 - centreOffset);
	// Shifts an overflowing side back inside 0..1 while keeping the length.
	if (newEnd > 1)
	{
		newStart -= newEnd - 1;
		newEnd = 1;
	}
	else if (newStart < 0)
	{
		newEnd -= newStart;
		newStart = 0;
	}
	SetViewportTimeRange(ConvertLogicalToAbsolute(newStart), ConvertLogicalToAbsolute(newEnd));
}
private void Zoom(TimeNode node)
{
	Zoom(node.Start, node.End);
}
private void SelectNode(TimeNode node)
{
	// Shift-click in Extended mode grows the current selection to include the node but never
	// shrinks it, so clicking a node already inside the selection changes nothing. Any other click
	// replaces the selection with the node.
	if (SelectionMode == System.Windows.Controls.SelectionMode.Extended && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
	{
		var selectedStartTime = BoundedSelectedStartTime;
		var selectedEndTime = BoundedSelectedEndTime;
		if (node.Start < selectedStartTime && node.End > selectedEndTime)
		{
			SetSelectedTimeRange(node.Start, node.End);
		}
		else if (node.Start < selectedStartTime)
		{
			SetSelectedTimeRange(node.Start, selectedEndTime);
		}
		else if (node.End > selectedEndTime)
		{
			SetSelectedTimeRange(selectedStartTime, node.End);
		}
	}
	else
	{
		SetSelectedTimeRange(node.Start, node.End);
	}
}
private void UpdateRootNode()
{
	// Rebuilt from the clamped bounds, so a reversed EndTime gives a zero-length root.
	rootNode = new TimeNode(TimeContext, TimeUnit.Undefined, BoundedStartTime, BoundedEndTime);
}
private void UpdateOptimalDrillLevel()
{
	// Drops any queued copy of itself before working.
	dispatcherQueue.RemoveMethod(UpdateOptimalDrillLevel);
	if (!IsReady || !AutoDrillOnZoom)
	{
		return;
	}
	// Two lookups per row. The target viewport length picks the public ItemTimeUnit and
	// GroupTimeUnit. The animated length picks the Actual units that drawing uses, so the drawn
	// units switch as the animation crosses each threshold.
	double logicalViewportLength = BoundedLogicalViewportLength;
	double logicalActualViewportLength = BoundedLogicalActualViewportLength;
	var rangeTimeUnit = TimeUnit.Undefined;
	var rangeAnnotationTimeUnit = TimeUnit.Undefined;
	var itemTimeUnit = TimeUnit.Undefined;
	var itemAnnotationTimeUnit = TimeUnit.Undefined;
	var lastTimeUnit = TimeUnit.Undefined;
	// The group unit is the row before the matched one, one step coarser; the first row's group
	// stays Undefined and is drawn as the root node. Bands share edges and later rows overwrite
	// earlier ones, so a length exactly on a boundary picks the finer unit.
	foreach (var viewportThreshold in viewportThresholds)
	{
		// Greater than (zoomed outer) and less than (zoomed in)
		if (viewportThreshold.UpperBound >= logicalViewportLength && logicalViewportLength >= viewportThreshold.LowerBound)
		{
			itemTimeUnit = viewportThreshold.TimeUnit;
			rangeTimeUnit = lastTimeUnit;
		}
		if (viewportThreshold.UpperBound >= logicalActualViewportLength && logicalActualViewportLength >= viewportThreshold.LowerBound)
		{
			itemAnnotationTimeUnit = viewportThreshold.TimeUnit;
			rangeAnnotationTimeUnit = lastTimeUnit;
		}
		lastTimeUnit = viewportThreshold.TimeUnit;
	}
	// With auto-drill on, writing the public units does not touch the actual ones, so these are
	// written separately next.
	ItemTimeUnit = itemTimeUnit;
	GroupTimeUnit = rangeTimeUnit;
	SetActualItemTimeUnit(itemAnnotationTimeUnit);
	SetActualGroupTimeUnit(rangeAnnotationTimeUnit);
	// Always relays out, even when no unit changed, because the viewport that led here has usually
	// moved.
	UpdateElementsLayout();
}
/// <summary>
/// One row of the drill table: the unit drawn when the logical viewport length lies between
/// LowerBound and UpperBound, both inclusive.
/// </summary>
private class ViewportThreshold
{
	public ViewportThreshold(TimeUnit timeUnit, double upperBound, double lowerBound)
	{
		TimeUnit = timeUnit;
		UpperBound = upperBound;
		LowerBound = lowerBound;
	}
	public TimeUnit TimeUnit { get; set; }
	/// <summary>
	/// If the logical viewport size falls below this value and ends up in Unit X...
	/// </summary>
	public double UpperBound { get; set; }
	/// <summary>
	/// ... and is larger than LowerBound, then the nodes for Unit X will be rendered.
	/// </summary>
	public double LowerBound { get; set; }
}
private enum InputMode
{
	None,
	Selection,
	Manipulation
}
/// <summary>
/// Builds one row per unit below the root by following first children down the node tree. Each
/// unit's length is placed on a log scale between the full range and the minimum viewport. Band
/// edges are the square root of the mean of neighbouring lengths, capped so the finer unit's items
/// are not narrower than MinDesiredItemWidth.
/// </summary>
private List<ViewportThreshold> GetViewportThresholds()
{
	var thresholds = new List<ViewportThreshold>();
	var timeUnits = new List<TimeUnit>();
	var absoluteLengths = new List<double>();
	var logicalLengths = new List<double>();
	var visualLengths = new List<double>();
	// Collect details
	double absoluteLength = BoundedAbsoluteLength;
	// The number of MinDesiredItemWidth-wide items that fit across the viewport. Times a node's
	// share of the range, it gives the largest viewport fraction at which that node is still that
	// wide. With 800 px and 12 px, hours in a 30-day range stay wide enough only below about 0.093
	// of the range.
	double visualWidth = viewportPanel.ActualWidth / MinDesiredItemWidth;
	TimeNode node = rootNode;
	while ((node = node.GetFirstChildNode()) != null)
	{
		timeUnits.Add(node.TimeUnit);
		// Uses the longest of the first node and up to twelve following siblings as the unit's
		// length.
		double nodeLength = GetShortestSibling(node).Length.Ticks;
		absoluteLengths.Add(nodeLength);
		visualLengths.Add((nodeLength / absoluteLength) * visualWidth);
	}
	visualLengths.Add(0);
	int viewportThresholdsCount = timeUnits.Count;
	// Compute logical values
	if (viewportThresholdsCount > 1)
	{
		// Maps log length linearly so the coarsest unit lands at 1 and the finest at
		// smallestViewportSize. For month, day and hour units with a minimum of 0.01, the day
		// lands at about ln24/ln720 * 0.99 + 0.01, roughly 0.488.
		double logMin = Math.Log(absoluteLengths[0]);
		double logMax = Math.Log(absoluteLengths[absoluteLengths.Count - 1]);
		double inputMin = 0;	// Input logical "zero" value
		double inputMax = 1;	// Input logical "max" value
		double outputMin = smallestViewportSize;	// Output logical "zero" value
		foreach (double absoluteNodeLength in absoluteLengths)
		{
			double logValue = (double)absoluteNodeLength;
			logicalLengths.Add(((Math.Log(logValue) - logMax) / (logMin - logMax)) * (inputMax - outputMin) + outputMin);
		}
		// The coarsest band starts at 1, the whole range.
		double upperBound = logicalLengths[0];
		for (int i = 0; i < viewportThresholdsCount - 1; i++)
		{
			double min = logicalLengths[i];
			double max = logicalLengths[i + 1];
			
			// We want to take the square root of the mean of each range, but make sure the rendering won't look blank at the end
			double lowerBound = Math.Min(Math.Sqrt((min + max) * 0.5), visualLengths[i + 1]);
			thresholds.Add(new ViewportThreshold(timeUnits[i], upperBound, lowerBound));
			// Each band's lower edge becomes the next band's upper edge, so the bands are chained
			// without gaps.
			upperBound = lowerBound;
		}
		// The finest unit's band reaches down to 0.
		thresholds.Add(new ViewportThreshold(timeUnits[viewportThresholdsCount - 1], upperBound, inputMin));
	}
	else
	{
		// With one unit or none there is a single band covering every length.
		thresholds.Add(new ViewportThreshold((timeUnits.Count == 1) ? timeUnits[0] : TimeUnit.Undefined, 1, 0));
	}
	return thresholds;
}
private static TimeNode GetShortestSibling(TimeNode timeNode)
{
	// Walks up to twelve next siblings and keeps the longest node seen, starting from the given
	// node.
	var node = timeNode;
	int loopProtection = 12;
	while (loopProtection-- > 0)
	{
		node = node.GetNextSibling();
		if (node == null)
		{
			break;
		}
		if (node.Length > timeNode.Length)
		{
			timeNode = node;
		}
	}
	return timeNode;
}
private static TimeNode GetLongestSibling(TimeNode timeNode)
{
	var node = timeNode;
	int loopProtection = 12;
	while (loopProtection-- > 0)
	{
		node = node.GetNextSibling();
		if (node == null)
		{
			break;
		}
		if (node.Length < timeNode.Length)
		{
			timeNode = node;
		}
	}
	return timeNode;
}
private void UpdateViewportBounds()
{
	if (!IsReady)
	{
		return;
	}
	// Reset to 1 first, so a range with no child nodes cannot be zoomed at all.
	smallestViewportSize = 1;
	double width = viewportPanel.ActualWidth;
	var childNodes = rootNode.GetChildNodes();
	if (childNodes == null || childNodes.Length == 0 || width == 0)
	{
		return;
	}
	var node = childNodes[0];
	TimeNode child;
	// Descends through first children to a node of the finest unit.
	while (node != null && (child = node.GetFirstChildNode()) != null)
	{
		node = child;
	}
	long absoluteLength = BoundedAbsoluteLength;
	long nodeLength = node.Length.Ticks;
	// The minimum viewport is the fraction at which a finest-unit node spans MaxDesiredItemWidth
	// pixels, capped at 0.9. A 30-day range, a 900 px viewport, 60 px and hour nodes give
	// (1/720)*15, about 0.021, or 15 hours.
	smallestViewportSize = Math.Min(0.9, ((double)nodeLength / absoluteLength) * (width / MaxDesiredItemWidth));
	// The first threshold happens to be the zoomed-out state.
	viewportThresholds = GetViewportThresholds();
}
private void SetVisualStateOnElement(UIElement element, string state)
{
	// Elements that are not Controls have no visual states and are skipped.
	if (element is Control)
	{
		VisualStateManager.GoToState((Control)element, state, true);
	}
}
private UIElement GetElementAtPoint(Point point)
{
	// Items are hit-tested before groups, so an item wins where they overlap.
	var result = GetElementAtPoint(point, itemCanvas);
	return result ?? GetElementAtPoint(point, groupCanvas);
}
private UIElement GetElementAtPoint(Point point, UIElement subtree)
{
	DependencyObject parent = subtree;
	DependencyObject formerparent = subtree;
	// Climbs to the root of the visual tree, because callers pass root-relative points from
	// GetCurrentPoint(null), which must then be transformed into the subtree's space.
	while (parent != null)
	{
		formerparent = parent;
		parent = VisualTreeHelper.GetParent(formerparent);
	}
	// Translate the element into a subtree-relative point.
	var convertedPoint = ((FrameworkElement)formerparent).TransformToVisual(subtree).Transform(point);
	var result = VisualTreeHelper.HitTest(subtree, convertedPoint);
	if (result != null)
	{
		// Walks up from the hit to the first ancestor tagged with a TimeNode, stopping at the
		// canvas, so hits on parts inside an item template resolve to the item.
		for (var hit = result.VisualHit; hit != null && hit != subtree; hit = VisualTreeHelper.GetParent(hit))
		{
			var fe = hit as FrameworkElement;
			if (fe != null && fe.Tag is TimeNode)
			{
				return fe;
			}
		}
	}
	return null;
}
private double ConvertVisualToLogical(double visual)
{
	double viewportWidth = viewportPanel.ActualWidth;
	// Pixels count from the animated viewport start and scale by the viewport length. With 800 px,
	// an actual start of 0.2 and a length of 0.4, x = 400 maps to logical 0.4. A zero width maps
	// everything to the start.
	double visualOffset = (viewportWidth == 0) ? 0 : ((visual / viewportWidth) * BoundedLogicalActualViewportLength);
	return ConvertAbsoluteToLogical(BoundedActualViewportStartTime) + visualOffset;
}
private DateTime ConvertVisualToAbsolute(double visual)
{
	return ConvertLogicalToAbsolute(ConvertVisualToLogical(visual));
}
private double ConvertLogicalToVisual(double logical)
{
	double logicalViewportLength = BoundedLogicalActualViewportLength;
	// Inverse mapping, relative to the animated viewport. It returns 0 when that viewport has no
	// length.
	return (logicalViewportLength <= 0) ? 0 : ((logical - ConvertAbsoluteToLogical(BoundedActualViewportStartTime)) / logicalViewportLength) * viewportPanel.ActualWidth;
}
private DateTime ConvertLogicalToAbsolute(double logical)
{
	// Rounds to whole ticks and clamps to the range TimeContext.Calendar supports. Logical 0.5 of
	// a range from day 0 to day 100 gives day 50.
	long ticks = BoundedStartTime.Ticks + (long)Math.Round(BoundedAbsoluteLength * logical);
	var calendar = TimeContext.Calendar;
	return (ticks < calendar.MinSupportedDateTime.Ticks) ? calendar.MinSupportedDateTime
		: (ticks > calendar.MaxSupportedDateTime.Ticks) ? calendar.MaxSupportedDateTime
		: new DateTime(ticks);
}
private double ConvertAbsoluteToLogical(long ticks)
{
	double absoluteLength = BoundedAbsoluteLength;
	// Returns 0 for an empty range instead of dividing by zero.
	return (absoluteLength == 0) ? 0 : ((ticks - BoundedStartTime.Ticks) / absoluteLength);
}
private double ConvertAbsoluteToLogical(DateTime absolute)
{
	return ConvertAbsoluteToLogical(absolute.Ticks);
}
private double ConvertAbsoluteToVisual(long ticks)
{
	return ConvertLogicalToVisual(ConvertAbsoluteToLogical(ticks));
}
private double ConvertAbsoluteToVisual(DateTime absolute)
{
	return ConvertAbsoluteToVisual(absolute.Ticks);
}
private void TimeNavigator_Loaded(object sender, RoutedEventArgs e)
{
	// Theme changes made before this point are skipped in OnThemeChanged; the theme is applied
	// here instead.
	isLoaded = true;
	this.UpdateEffectivePalette();
	this.UpdateTheme();
}

/// <summary>
/// Handles <see cref="FrameworkElement.SizeChanged"/> events.
/// </summary>
/// <param name="sender"></param>
/// <param name="e"></param>
private void TimeNavigator_SizeChanged(object sender, SizeChangedEventArgs e)
{
	// Any control resize may change the available width, so units are re-chosen or the layout is
	// refreshed.
	if (AutoDrillOnZoom)
	{
		dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
		return;
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
/// <summary>
/// Handles <see cref="FrameworkElement.SizeChanged"/> events.
/// </summary>
/// <param name="sender"></param>
/// <param name="e"></param>
private void ViewportPanel_SizeChanged(object sender, SizeChangedEventArgs e)
{
	var size = e.NewSize;
	// Otherwise we will overlap the scroll bar, which is in the way
	viewportPanel.Clip = new RectangleGeometry() { Rect = new Rect(0, 0, size.Width, size.Height) };

	// The minimum viewport and thresholds depend on the width, so they are rebuilt before the
	// units are re-chosen.
	UpdateViewportBounds();
	if (AutoDrillOnZoom)
	{
		dispatcherQueue.QueueMethod(UpdateOptimalDrillLevel);
		return;
	}
	dispatcherQueue.QueueMethod(UpdateElementsLayout);
}
private void ViewportPanel_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
{
	var p = e.GetPosition(viewportPanel);
	// Read by Selection_ThumbDragDelta, which stops clamping the dragged selection while the
	// pointer is outside the viewport.
	mouseInBounds = (0 <= p.X) && (p.X < viewportPanel.ActualWidth);
}
private void InputPanel_MouseWheel(object sender, MouseWheelEventArgs e)
{
	// Ignored during a drag selection or a pinch, so the wheel cannot fight the gesture.
	if (!IsReady || !EnableZoomOnMouseWheel || inputMode != InputMode.None)
	{
		return;
	}
	e.Handled = true;
	double sign = Math.Sign(e.Delta);
	var now = DateTime.Now;
	// Sometimes the zoom button can have scroll events of the wrong sign, but at faster speeds going in the correct direction.
	// We have to ignore scroll events that go the wrong way temporarily. If there is no event that immediately goes the correct way, 
	// we scroll in the reverse direction, but that's behind a time threshold as well.
	if (mouseWheelReversedSignOnce && sign + lastMouseWheelSign == 0 && (now - lastMouseWheelTime).TotalMilliseconds < MouseWheelIgnoreDirectionThresholdMs)
	{
		lastMouseWheelSign = sign;
		mouseWheelReversedSignOnce = false;
		return;
	}
	mouseWheelReversedSignOnce = true;
	lastMouseWheelSign = sign;
	lastMouseWheelTime = now;
	// The pointer's fraction across the viewport becomes the fixed point of the zoom.
	var position = e.GetPosition(viewportPanel).X / viewportPanel.ActualWidth;
	Zoom(sign, position);
}
private void ManipulationManager_PointerEntered(object sender, ComponentArt.Win.DataVisualization.Input.PointerEventArgs e)
{
	isMouseOverInputPanel = true;
	// Don't reset focus element while capturing mouse events related to the focused element
	if (!isMouseDownOnItem)
	{
		focusedElement = GetElementAtPoint(e.GetCurrentPoint(null).Position);
		if (focusedElement != null)
		{
			SetVisualStateOnElement(focusedElement, "MouseOver");
		}
	}
}
private void ManipulationManager_PointerExited(object sender, ComponentArt.Win.DataVisualization.Input.PointerEventArgs e)
{
	isMouseOverInputPanel = false;
	// Might have decided to capture the event while the mouse moved.
	if (!isMouseDownOnItem && focusedElement != null)
	{
		SetVisualStateOnElement(focusedElement, "Normal");
		focusedElement = null;
	}
}
private void ManipulationManager_PointerMoved(object sender, ComponentArt.Win.DataVisualization.Input.PointerEventArgs e)
{
	// Don't reset focus element while capturing mouse events related to the focused element
	if (!isMouseDownOnItem && isMouseOverInputPanel)
	{
		var newFocusedElement = GetElementAtPoint(e.GetCurrentPoint(null).Position);
		// If moved to a different element update the focus indication
		if (focusedElement != newFocusedElement)
		{
			if (focusedElement != null)
			{
				SetVisualStateOnElement(focusedElement, "Normal");
			}
			if (newFocusedElement != null)
			{
				SetVisualStateOnElement(newFocusedElement, "MouseOver");
			}
			focusedElement = newFocusedElement;
		}
	}
}
private void ManipulationManager_PointerPressed(object sender, ComponentArt.Win.DataVisualization.Input.PointerEventArgs e)
{
	if (!AllowMouseSelection)
	{
		return;
	}
	// Only one element at a time
	if (isMouseDownOnItem)
	{
		return;
	}
	var pp = e.GetCurrentPoint(inputPanel);
	if (!pp.Properties.IsLeftButtonPressed)
	{
		return;
	}
	// With touch there may be no hover, so the element is hit-tested at the press point.
	if (focusedElement == null)
	{
		focusedElement = GetElementAtPoint(e.GetCurrentPoint(null).Position);
	}
	if (focusedElement == null)
	{
		return;
	}
	// Grab all input events so we capture all the mouse movements
	manipulationManager.CapturePointer();
	isMouseDownOnItem = true;
	inputMode = InputMode.Selection;
	var timeNode = ((FrameworkElement)focusedElement).Tag as TimeNode;
	// The pressed node's unit decides which canvas's highlights follow the drag.
	selectionDragUnit = timeNode.TimeUnit;
	if (selectionDragUnit == ActualGroupTimeUnit)
	{
		selectionDragControls = groupCanvas.Children;
	}
	else if (selectionDragUnit == ActualItemTimeUnit)
	{
		selectionDragControls = itemCanvas.Children;
	}
	else
	{
		// We must have inserted nodes into the viewport / display cache.
		// This is not a time unit we can work with, so ignore selections.
		selectionDragControls = null;
	}
	SetVisualStateOnElement(focusedElement, "Pressed");
	// Sets the drag start at the press position.
	HandleMouseMove(pp.Position);
}
private void ManipulationManager_PointerReleased(object sender, ComponentArt.Win.DataVisualization.Input.PointerEventArgs e)
{
	// Lets the manager raise the tap, double-tap or manipulation-completed handling that ends the
	// gesture.
	manipulationManager.ReleasePointer();
}
private void ManipulationManager_ManipulationStarting(object sender, ComponentArt.Win.DataVisualization.Input.ManipulationStartingEventArgs e)
{
}
private void ManipulationManager_ManipulationStarted(object sender, ComponentArt.Win.DataVisualization.Input.ManipulationStartedEventArgs e)
{
	// A press on an element that turns into a manipulation defers animation until
	// ManipulationCompleted releases it, so viewport changes during the drag are immediate.
	if (isMouseDownOnItem)
	{
		// Start deferring animations
		DeferAnimation();
		if (focusedElement != null)
		{
			SetVisualStateOnElement(focusedElement, "Normal");
		}
	}
}
private void ManipulationManager_ManipulationCompleted(object sender, ComponentArt.Win.DataVisualization.Input.ManipulationCompletedEventArgs e)
{
	if (!isMouseDownOnItem)
	{
		return;
	}
	ClearDragHighlights();
	isMouseDownOnItem = false;
	scrollInEdgeZone = false;
	inEdgeZoneTime = DateTime.MaxValue;
	if (inputMode == InputMode.Selection)
	{
		// Should have been a drag, not a single click
		if (SelectionMode != System.Windows.Controls.SelectionMode.Single && mouseDragStart != null && mouseDragEnd != null && mouseDragStart != mouseDragEnd)
		{
			var dragMin = DragMin;
			var dragMax = DragMax;
			// Dragging across the root selects the whole range.
			if (selectionDragUnit == TimeUnit.Undefined)
			{
				SetSelectedTimeRange(rootNode.Start, rootNode.End);
			}
			else
			{
				// Expands the drag span to whole nodes, from the start of the node containing
				// DragMin to the end of the node containing DragMax. Dragging from Tuesday noon to
				// Thursday 09:00 over day items selects Tuesday 00:00 to Friday 00:00.
				SetSelectedTimeRange(rootNode.GetNodes(selectionDragUnit, dragMin, dragMin)[0].Start, rootNode.GetNodes(selectionDragUnit, dragMax, dragMax)[0].End);
			}
			UpdateSelectionLayout();
		}
		else if (SelectionMode != System.Windows.Controls.SelectionMode.Single || selectionDragUnit != ActualGroupTimeUnit)
		{
			// Single tap
			var clickTime = (mouseDragEnd != null) ? mouseDragEnd.Value : ConvertVisualToAbsolute(e.Position.X);
			var node = (selectionDragUnit == TimeUnit.Undefined) ? rootNode : rootNode.GetNodes(selectionDragUnit, clickTime, clickTime)[0];
			SelectNode(node);
			UpdateSelectionLayout();
		}
	}
	// Clears the drag state whether or not a selection was made.
	mouseDragStart = null;
	mouseDragEnd = null;
	selectionDragControls = null;
	inputMode = InputMode.None;
	// Releases the deferral taken in ManipulationManager_ManipulationStarted.
	EndDeferAnimation();
}
private void ManipulationManager_ManipulationDelta(object sender, ComponentArt.Win.DataVisualization.Input.ManipulationDeltaEventArgs e)
{
	if (!IsReady)
	{
		return;
	}
	// We may have had a lot of mouse movements before adding a second touch
	// point - that would have made an invalid selection, which we should now
	// clear to signal that we're leaving the selection state.
	if (e.IsMultiPoint && inputMode != InputMode.Manipulation)
	{
		inputMode = InputMode.Manipulation;
		ClearDragHighlights();
		scrollInEdgeZone = false;
		inEdgeZoneTime = DateTime.MaxValue;
		mouseDragStart = null;
		mouseDragEnd = null;
		selectionDragControls = null;
	}
	if (inputMode == InputMode.Selection)
	{
		var pp = e.Position;
		if (isMouseDownOnItem)
		{
			HandleMouseMove(pp);
		}
	}
	else if (inputMode == InputMode.Manipulation)
	{
		// A pinch factor s divides the viewport length by s², so spreading the fingers to 1.5
		// times their distance shows 1/2.25 of the previous span. The point under the gesture
		// focus keeps its screen fraction.
		double scale = BoundedLogicalViewportLength;
		double newScale = 1 / Math.Pow(e.Delta.Scale, 2);
		// Compute new start and end
		double focus = e.Position.X / viewportPanel.ActualWidth;
		// Pixel motion becomes logical motion in the opposite direction. A 200 px drag to the
		// right over an 800 px viewport showing 0.4 moves the range back by 0.1.
		double translation = -1 * e.Delta.Translation.X * scale / viewportPanel.ActualWidth;
		double centre = ConvertAbsoluteToLogical(BoundedViewportStartTime) + scale * focus;
		double newLength = Math.Min(1, Math.Max(smallestViewportSize, scale * newScale));
		double newStart = centre - newLength * focus + translation;
		double newEnd = centre + newLength * (1 - focus) + translation;
		// Nudge into bounds
		if (newEnd > 1)
		{
			newStart -= newEnd - 1;
			newEnd = 1;
		}
		else if (newStart < 0)
		{
			newEnd -= newStart;
			newStart = 0;
		}
		SetViewportTimeRange(ConvertLogicalToAbsolute(newStart), ConvertLogicalToAbsolute(newEnd));
	}
}
private void ManipulationManager_Tapped(object sender, ComponentArt.Win.DataVisualization.Input.TappedEventArgs e)
{
	// This could have been triggered by no mouse wheel events, which we shouldn't nudge the selection for.
	if (!isMouseDownOnItem)
	{
		return;
	}
	ClearDragHighlights();
	inputMode = InputMode.None;
	isMouseDownOnItem = false;
	scrollInEdgeZone = false;
	inEdgeZoneTime = DateTime.MaxValue;
	// In Single mode a tap on a group element selects nothing.
	if (SelectionMode != System.Windows.Controls.SelectionMode.Single || selectionDragUnit != ActualGroupTimeUnit)
	{
		var clickTime = (mouseDragEnd != null) ? mouseDragEnd.Value : ConvertVisualToAbsolute(e.GetPosition(viewportPanel).X);
		var node = (selectionDragUnit == TimeUnit.Undefined) ? rootNode : rootNode.GetNodes(selectionDragUnit, clickTime, clickTime)[0];
		// SingleClick zooms to the tapped node and then selects it. The selection may be parked
		// until the zoom animation finishes.
		if (ZoomOnMouseEvent == ZoomOnMouseEvent.SingleClick)
		{
			Zoom(node);
			SelectNode(node);
		}
		else
		{
			SelectNode(node);
			UpdateSelectionLayout();
		}
	}
	mouseDragStart = null;
	mouseDragEnd = null;
	selectionDragControls = null;
}
private void ManipulationManager_DoubleTapped(object sender, ComponentArt.Win.DataVisualization.Input.TappedEventArgs e)
{
	// Clears all drag state, as if the gesture never selected.
	StopDoubleClickTimer();
	ClearDragHighlights();
	inputMode = InputMode.None;
	isMouseDownOnItem = false;
	scrollInEdgeZone = false;
	inEdgeZoneTime = DateTime.MaxValue;
	mouseDragStart = null;
	mouseDragEnd = null;
	selectionDragControls = null;
	// Zooms to the selection, preferring a parked one, so a double tap reaches the node just
	// picked by the first tap.
	if (ZoomOnMouseEvent == ZoomOnMouseEvent.DoubleClick)
	{
		ZoomToSelection();
	}
}

private void edgeZoneTimer_Tick(object sender, EventArgs e)
{
}
private void HandleMouseMove(Point p)
{
	// SetViewportTime* calls will update the selection based on these values
	scrollInEdgeZone = true;
	// Keeps x inside the viewport, so a drag past an edge selects up to the edge.
	var pointerTime = ConvertVisualToAbsolute(Math.Max(0, Math.Min(viewportPanel.ActualWidth - 1, p.X)));
	// The start is set once per drag, except in Single mode, where it follows the pointer so the
	// span never covers more than one node.
	if (mouseDragStart == null || SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		mouseDragStart = pointerTime;
	}
	mouseDragEnd = pointerTime;
	// Highlights are refreshed from the queue, once per burst of moves.
	dispatcherQueue.QueueMethod(UpdateDragHighlights);
}
private void HandleMouseInEdgeZone(Point p)
{
	double viewportWidth = viewportPanel.ActualWidth;
	inEdgeZone = p.X < EdgeZoneWidth || p.X > viewportWidth - EdgeZoneWidth;
	if (inEdgeZone)
	{
		edgeZoneDirection = (p.X < EdgeZoneWidth) ? -1 : 1;
		if (inEdgeZoneTime == DateTime.MaxValue)
		{
			inEdgeZoneTime = DateTime.Now;
			DeferAnimation();
			StartEdgeZoneTimer();
		}
	}
	else
	{
		EndDeferAnimation();
		StopEdgeZoneTimer();
		inEdgeZoneTime = DateTime.MaxValue;
	}
}
private void StartEdgeZoneTimer()
{
}
private void StopEdgeZoneTimer()
{
}
private void ScrollBar_Scroll(object sender, ScrollEventArgs e)
{
	switch (e.ScrollEventType)
	{
		// The first thumb-track event starts scroll mode and takes one animation deferral, so the
		// viewport follows the thumb without easing.
		case ScrollEventType.ThumbPosition:
		case ScrollEventType.ThumbTrack:
			if (!isScrolling)
			{
				isScrolling = true;
				DeferAnimation();
			}
			break;
		case ScrollEventType.EndScroll:
			// EndScroll releases both the scroll deferral and a resize deferral, each only if it
			// was taken.
			if (isScrolling)
			{
				isScrolling = false;
				EndDeferAnimation();
			}
			if (isViewportResize)
			{
				isViewportResize = false;
				EndDeferAnimation();
			}
			break;
	}
	// Every scroll event queues a read of the bar, which collapses into one viewport update.
	dispatcherQueue.QueueMethod(UpdateFromScrollBar);
}
private void ScrollBar_ViewportSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
{
	// Ignore all sizing updates that we did, not the user.
	if (!isManualViewportResize)
	{
		// Since these events aren't sent AFTER the viewport is resized, I'm not
		// convinced that this is the proper way to get the event.
		if (!isViewportResize)
		{
			// Deferral for a user resize is taken once and released at EndScroll in
			// ScrollBar_Scroll.
			isViewportResize = true;
			DeferAnimation();
		}
		dispatcherQueue.QueueMethod(UpdateFromScrollBar);
	}
}
private void Selection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
{
	// Ignore clicks on current selection block.
	e.Handled = true;
}
private void Selection_LeftHandleDragStarted(object sender, DragStartedEventArgs e)
{
	// In Single mode either handle moves the whole selection instead of resizing it.
	if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		Selection_ThumbDragStarted(sender, e);
		return;
	}
	scrollInEdgeZone = true;
	// Left handle: the end is fixed and the start follows the pointer.
	selectionAnchorEnd = BoundedSelectedEndTime;
	selectionDragStart = actualSelectionDragStart = BoundedSelectedStartTime;
}
private void Selection_RightHandleDragStarted(object sender, DragStartedEventArgs e)
{
	if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		Selection_ThumbDragStarted(sender, e);
		return;
	}
	scrollInEdgeZone = true;
	// Right handle: the start is fixed and the end follows the pointer.
	selectionAnchorStart = BoundedSelectedStartTime;
	selectionDragEnd = actualSelectionDragEnd = BoundedSelectedEndTime;
}
private void Selection_ThumbDragStarted(object sender, DragStartedEventArgs e)
{
	scrollInEdgeZone = true;
	// Thumb: both ends follow the pointer.
	selectionDragStart = actualSelectionDragStart = BoundedSelectedStartTime;
	selectionDragEnd = actualSelectionDragEnd = BoundedSelectedEndTime;
}
private void Selection_LeftHandleDragCompleted(object sender, DragCompletedEventArgs e)
{
	if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		Selection_ThumbDragCompleted(sender, e);
		return;
	}
	scrollInEdgeZone = false;
	// Update end required (HandleSelectionChanged).
	HandleSelectionChanged();
	// The drag state is cleared only after HandleSelectionChanged has read it.
	selectionAnchorStart = null;
	selectionAnchorEnd = null;
	selectionDragStart = null;
	actualSelectionDragStart = null;
}
private void Selection_RightHandleDragCompleted(object sender, DragCompletedEventArgs e)
{
	if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		Selection_ThumbDragCompleted(sender, e);
		return;
	}
	scrollInEdgeZone = false;
	// Update end required (HandleSelectionChanged).
	HandleSelectionChanged();
	// The drag state is cleared only after HandleSelectionChanged has read it.
	selectionAnchorStart = null;
	selectionAnchorEnd = null;
	selectionDragEnd = null;
	actualSelectionDragEnd = null;
}
private void Selection_ThumbDragCompleted(object sender, DragCompletedEventArgs e)
{
	scrollInEdgeZone = false;
	// Selection might have snapped (HandleSelectionChanged).
	HandleSelectionChanged();
	// Clears all drag state after the move is committed.
	selectionAnchorStart = null;
	selectionAnchorEnd = null;
	selectionDragStart = null;
	selectionDragEnd = null;
	actualSelectionDragStart = null;
	actualSelectionDragEnd = null;
}
private void Selection_LeftHandleDragDelta(object sender, DragDeltaEventArgs e)
{
	if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		Selection_ThumbDragDelta(sender, e);
		return;
	}
	// Moves the raw start by the pointer's pixel change, converted through the current viewport.
	// With 800 px showing 8 days, +100 px moves it one day. Keeping the raw value apart lets the
	// handle return smoothly after passing a bound.
	actualSelectionDragStart = ConvertVisualToAbsolute(ConvertAbsoluteToVisual(actualSelectionDragStart.Value) + e.HorizontalChange);
	// Size limit logic
	TimeSpan adjustment = new TimeSpan();
	var boundedStartTime = BoundedStartTime;
	// Only the lower bound is enforced here; the upper side is limited by the fixed end in
	// UpdateSelectionLayout.
	if (actualSelectionDragStart < boundedStartTime)
	{
		adjustment = boundedStartTime - actualSelectionDragStart.Value;
	}
	selectionDragStart = (actualSelectionDragStart == null) ? (DateTime?)null : (actualSelectionDragStart.Value + adjustment);
	dispatcherQueue.QueueMethod(UpdateSelectionLayout);
}
private void Selection_RightHandleDragDelta(object sender, DragDeltaEventArgs e)
{
	if (SelectionMode == System.Windows.Controls.SelectionMode.Single)
	{
		Selection_ThumbDragDelta(sender, e);
		return;
	}
	// Mirror of the left handle: the raw end moves by the pixel change and only the upper bound is
	// enforced here.
	actualSelectionDragEnd = ConvertVisualToAbsolute(ConvertAbsoluteToVisual(actualSelectionDragEnd.Value) + e.HorizontalChange);
	// Size limit logic
	TimeSpan adjustment = new TimeSpan();
	var boundedEndTime = BoundedEndTime;
	if (actualSelectionDragEnd > boundedEndTime)
	{
		adjustment = boundedEndTime - actualSelectionDragEnd.Value;
	}
	selectionDragEnd = (actualSelectionDragEnd == null) ? (DateTime?)null : (actualSelectionDragEnd.Value + adjustment);
	dispatcherQueue.QueueMethod(UpdateSelectionLayout);
}
private void Selection_ThumbDragDelta(object sender, DragDeltaEventArgs e)
{
	var change = e.HorizontalChange;
	actualSelectionDragStart = ConvertVisualToAbsolute(ConvertAbsoluteToVisual(actualSelectionDragStart.Value) + change);
	actualSelectionDragEnd = ConvertVisualToAbsolute(ConvertAbsoluteToVisual(actualSelectionDragEnd.Value) + change);
	// Size limit logic
	if (mouseInBounds)
	{
		TimeSpan adjustment = new TimeSpan();
		var boundedStartTime = BoundedStartTime;
		var boundedEndTime = BoundedEndTime;
		// Both ends shift by the same amount, so the selection keeps its length when pushed
		// against a bound.
		if (actualSelectionDragStart < boundedStartTime)
		{
			adjustment = boundedStartTime - actualSelectionDragStart.Value;
		}
		else if (actualSelectionDragEnd > boundedEndTime)
		{
			adjustment = boundedEndTime - actualSelectionDragEnd.Value;
		}
		selectionDragStart = (actualSelectionDragStart == null) ? (DateTime?)null : (actualSelectionDragStart.Value + adjustment);
		selectionDragEnd = (actualSelectionDragEnd == null) ? (DateTime?)null : (actualSelectionDragEnd.Value + adjustment);
	}
	dispatcherQueue.QueueMethod(UpdateSelectionLayout);
}
private void StartDoubleClickTimer()
{
	// Debounce tap anywhere event, so we don't trigger any other mouse selection events while the zoom-to-selection animation is playing.
	if (doubleClickTimer == null)
	{
		doubleClickTimer = new DispatcherTimer();
		doubleClickTimer.Interval = new TimeSpan(0, 0, 0, 0, DoubleClickThresholdMs);
		doubleClickTimer.Tick += doubleClickTimer_Tick;
	}
	inDoubleClickThreshold = true;
	doubleClickTimer.Start();
}
private void StopDoubleClickTimer()
{
	// Clearing the flag lets SetSelectedTimeRange apply selections directly again.
	inDoubleClickThreshold = false;
	if (doubleClickTimer != null)
	{
		doubleClickTimer.Stop();
	}
}
private void doubleClickTimer_Tick(object sender, EventArgs e)
{
	// When the interval elapses, any selection parked during it is committed.
	StopDoubleClickTimer();
	SetDeferredSelection();
}
private void SetDeferredSelection()
{
	// Either end may be parked; the other falls back to the current selection. If the defer
	// conditions still hold, SetSelectedTimeRange parks them again.
	if (deferredSelectionStart != null || deferredSelectionEnd != null)
	{
		SetSelectedTimeRange(deferredSelectionStart ?? BoundedSelectedStartTime,
			deferredSelectionEnd ?? BoundedSelectedEndTime);
	}
}
/// <summary>
/// Disposes the instance.
/// </summary>
public void Dispose()
{
	StopEdgeZoneTimer();
}
/// <summary>
/// Gets or sets the name of a recognized Silverlight theme, used when <see cref="ThemeVariant"/> is set to
/// <see cref="ThemeVariant.Default"/>.
/// </summary>
public string Theme
{
	get { return (string)GetValue(ThemeProperty); }
	set { SetValue(ThemeProperty, value); }
}
public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register("Theme", typeof(string), typeof(TimeNavigator), new PropertyMetadata(null, OnThemeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnThemeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnThemeChanged((string)e.OldValue, (string)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnThemeChanged(string oldValue, string newValue)
{
	// Before Loaded, theme changes are skipped; TimeNavigator_Loaded applies the theme then.
	if (isLoaded)
	{
		Theming.UpdateTheme(this);
	}
}
/// <summary>
/// Gets a value indicating the name of the Silverlight theme currently in use, used when <see cref="EffectiveThemeVariant"/> is set to
/// <see cref="ThemeVariant.Default"/>.
/// </summary>
public string EffectiveTheme
{
	get { return (string)GetValue(EffectiveThemeProperty); }
	set { SetValue(EffectiveThemeProperty, value); }
}
public static readonly DependencyProperty EffectiveThemeProperty = DependencyProperty.Register("EffectiveTheme", typeof(string), typeof(TimeNavigator), new PropertyMetadata(null, OnEffectiveThemeChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnEffectiveThemeChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnEffectiveThemeChanged((string)e.OldValue, (string)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnEffectiveThemeChanged(string oldValue, string newValue)
{
}
/// <summary>
/// Gets or sets a value classifying a visual theme as light or dark, used when <see cref="Theme"/> is set to
/// <see cref="ThemeVariant.Default"/>.
/// </summary>
public ThemeVariant ThemeVariant
{
	get { return (ThemeVariant)GetValue(ThemeVariantProperty); }
	set { SetValue(ThemeVariantProperty, value); }
}
public static readonly DependencyProperty ThemeVariantProperty = DependencyProperty.Register("ThemeVariant", typeof(ThemeVariant), typeof(TimeNavigator), new PropertyMetadata(ThemeVariant.Default, OnThemeVariantChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnThemeVariantChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnThemeVariantChanged((ThemeVariant)e.OldValue, (ThemeVariant)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnThemeVariantChanged(ThemeVariant oldValue, ThemeVariant newValue)
{
	// Same rule as for Theme.
	if (isLoaded)
	{
		Theming.UpdateTheme(this);
	}
}
/// <summary>
/// Gets a value classifying a theme as light or dark, default is based on background color.
/// </summary>
public ThemeVariant EffectiveThemeVariant
{
	get { return (ThemeVariant)GetValue(EffectiveThemeVariantProperty); }
	set { SetValue(EffectiveThemeVariantProperty, value); }
}
public static readonly DependencyProperty EffectiveThemeVariantProperty = DependencyProperty.Register("EffectiveThemeVariant", typeof(ThemeVariant), typeof(TimeNavigator), new PropertyMetadata(ThemeVariant.Default, OnEffectiveThemeVariantChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnEffectiveThemeVariantChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnEffectiveThemeVariantChanged((ThemeVariant)e.OldValue, (ThemeVariant)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnEffectiveThemeVariantChanged(ThemeVariant oldValue, ThemeVariant newValue)
{
}
/// <summary>
/// Gets or sets a collection of named colors to use when the control is in a palette or when a color is not set on the different objects that compose the control.
/// </summary>
public Palette Palette
{
	get { return (Palette)GetValue(PaletteProperty); }
	set { SetValue(PaletteProperty, value); }
}
public static readonly DependencyProperty PaletteProperty = DependencyProperty.Register("Palette", typeof(Palette), typeof(TimeNavigator), new PropertyMetadata(null, OnPaletteChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnPaletteChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnPaletteChanged((Palette)e.OldValue, (Palette)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnPaletteChanged(Palette oldValue, Palette newValue)
{
	// Recomputes EffectivePalette from the new palette.
	Palette.UpdateEffectivePalette(this);
}
/// <summary>
/// Gets or sets a value indicating the effective Palette.
/// </summary>
public Palette EffectivePalette
{
	get { return (Palette)GetValue(EffectivePaletteProperty); }
	set { SetValue(EffectivePaletteProperty, value); }
}
public static readonly DependencyProperty EffectivePaletteProperty = DependencyProperty.Register("EffectivePalette", typeof(Palette), typeof(TimeNavigator), new PropertyMetadata(null, OnEffectivePaletteChanged));
/// <summary>
/// Called when the dependency property changes.
/// </summary>
/// <param name="o">The reference of the object for which the value changed.</param>
/// <param name="e">Event arguments for the property change event.</param>
private static void OnEffectivePaletteChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
{
	var source = (TimeNavigator)o;
	source.OnEffectivePaletteChanged((Palette)e.OldValue, (Palette)e.NewValue);
}
/// <summary>
/// Called when the dependency property has changed.
/// </summary>
/// <param name="oldValue">The previous value.</param>
/// <param name="newValue">The new value.</param>
/// <returns>A "changed" notifier.</returns>
private void OnEffectivePaletteChanged(Palette oldValue, Palette newValue)
{
}
void ITimeNavigatorRenderer.UpdateLayout()
{
	// In case the viewport range changed. We shouldn't get a UI "refresh" without an update to the viewport, after all...
	if (AutoDrillOnZoom)
	{
		UpdateOptimalDrillLevel();
		return;
	}
	UpdateElementsLayout();
}
Rect ITimeNavigatorRenderer.GetBackgroundRect()
{
	return new Rect(0, 0, ActualWidth, ActualHeight);
}
Rect ITimeNavigatorRenderer.GetViewportRect()
{
	if (viewportPanel == null)
	{
		return new Rect();
	}
	// Viewport bounds in this control's coordinates, or an empty rect before the template is
	// applied.
	return viewportPanel.TransformToVisual(this).TransformBounds(new Rect(0, 0, viewportPanel.ActualWidth, viewportPanel.ActualHeight));
}
Rect ITimeNavigatorRenderer.GetRangeRect()
{
	Rect rect = new Rect();
	if (bodyPanel != null && viewportPanel != null)
	{
		// Body bounds in viewport coordinates, with X reset to 0, so it gives the body's size and
		// vertical offset only.
		rect = bodyPanel.TransformToVisual(viewportPanel).TransformBounds(new Rect(0, 0, bodyPanel.ActualWidth, bodyPanel.ActualHeight));
		rect.X = 0;
	}
	return rect;
}
Rect ITimeNavigatorRenderer.GetScrollBarRect()
{
	if (scrollBar == null)
	{
		return new Rect();
	}
	return scrollBar.TransformToVisual(this).TransformBounds(new Rect(0, 0, scrollBar.ActualWidth, scrollBar.ActualHeight));
}
Rect ITimeNavigatorRenderer.GetItemsRect()
{
	if (itemCanvas == null || bodyPanel == null)
	{
		return new Rect();
	}
	return itemCanvas.TransformToVisual(bodyPanel).TransformBounds(new Rect(0, 0, itemCanvas.ActualWidth, itemCanvas.ActualHeight));
}
Rect ITimeNavigatorRenderer.GetGroupsRect()
{
	if (groupCanvas == null || bodyPanel == null)
	{
		return new Rect();
	}
	return groupCanvas.TransformToVisual(bodyPanel).TransformBounds(new Rect(0, 0, groupCanvas.ActualWidth, groupCanvas.ActualHeight));
}
IEnumerable<TimeRangeMetric> ITimeNavigatorRenderer.GetItemMetrics()
{
	var metrics = new List<TimeRangeMetric>();
	if (itemCanvas != null)
	{
		// Reports each visible item's node range and its width clipped to the body. An item
		// starting at -30 px with a width of 100 reports 70.
		double viewportWidth = bodyPanel.ActualWidth;
		foreach (var child in itemCanvas.Children)
		{
			var element = child as FrameworkElement;
			if (element.Visibility == Visibility.Visible)
			{
				var node = element.Tag as TimeNode;
				var metric = new TimeRangeMetric { StartTime = node.Start, EndTime = node.End };
				double width = element.ActualWidth;
				double offset = Canvas.GetLeft(element);
				// Clip to visible body region
				if (offset < 0)
				{
					width += offset;
				}
				else if (offset + width > viewportWidth)
				{
					width = viewportWidth - offset;
				}
				metric.Width = Math.Min(viewportWidth, Math.Max(0, width));
				metrics.Add(metric);
			}
		}
	}
	return metrics;
}
IEnumerable<TimeRangeMetric> ITimeNavigatorRenderer.GetGroupMetrics()
{
	var metrics = new List<TimeRangeMetric>();
	if (itemCanvas != null)
	{
		// Same clipping as for items, applied to group elements.
		foreach (var child in groupCanvas.Children)
		{
			var element = child as FrameworkElement;
			double viewportWidth = bodyPanel.ActualWidth;
			if (element.Visibility == Visibility.Visible)
			{
				var node = element.Tag as TimeNode;
				var metric = new TimeRangeMetric { StartTime = node.Start, EndTime = node.End };
				double width = element.ActualWidth;
				double offset = Canvas.GetLeft(element);
				// Clip to visible body region
				if (offset < 0)
				{
					width += offset;
				}
				else if (offset + width > viewportWidth)
				{
					width = viewportWidth - offset;
				}
				metric.Width = Math.Min(viewportWidth, Math.Max(0, width));
				metrics.Add(metric);
			}
		}
	}
	return metrics;
}
Dictionary<string, object> ITimeNavigatorRenderer.GetBackgroundObject()
{
	// The sketchy TimeNavigator pretty much gets replaced on virtualized scroll,
	// not to mention that it introduces extra null checking code during setup.
	bool reset = UseVirtualizedScrolling;
	if (reset)
	{
		UseVirtualizedScrolling = false;
	}
	var data = new Dictionary<string, object>();
	data["ElementType"] = "TimeNavigator";
	data["Width"] = bodyPanel.Width;
	data["Height"] = bodyPanel.ActualHeight;
	// Background, so we can grow the component without overflowing into the background
	var contentElement = Content as FrameworkElement;
	data["ContentHeight"] = (contentElement != null) ? contentElement.ActualHeight : 0.0;
	// Aggregate everything
	data["GroupHeight"] = groupAnnotations.Canvas.ActualHeight;
	data["GroupCoords"] = groupAnnotations.JSCoords;
	data["GroupTexts"] = groupAnnotations.JStexts;
	data["ItemHeight"] = itemAnnotations.Canvas.ActualHeight;
	data["ItemCoords"] = itemAnnotations.JSCoords;
	data["ItemTexts"] = itemAnnotations.JStexts;
	data["ThemeVariant"] = EffectiveThemeVariant.ToString();
	if (Background is SolidColorBrush)
	{
		data["Background"] = FormatColor(((SolidColorBrush)Background).Color);
	}
	// Use MethodInfo in case Content is null or has the method defined.
	var methodInfo = Content != null ? Content.GetType().GetMethod("GetJSOutput") : null;
	if (methodInfo != null)
	{
		var jsonObject = methodInfo.Invoke(Content, null);
		data["Children"] = new[] { jsonObject };
	}
	UseVirtualizedScrolling = reset;
	return data;
}
private string FormatColor(Color color)
{
	// Opaque colours become #rrggbb hex. Translucent ones become rgba with alpha scaled to 0..1,
	// so A = 128 gives 0.502.
	return color.A != 255
		? string.Format(System.Globalization.CultureInfo.InvariantCulture, "rgba({0}, {1}, {2}, {3:0.0##})", color.R, color.G, color.B, color.A / (double)255)
		: string.Format("#{0:x2}{1:x2}{2:x2}", color.R, color.G, color.B);
}
}
}
