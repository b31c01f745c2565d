/*
 * The selection block of the time navigator. Its template holds three thumbs, PART_LeftHandle,
 * PART_RightHandle and PART_Thumb (the block itself); their drag events are passed on as the
 * handle and thumb drag events the navigator listens to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ComponentArt.Win.DataVisualization.TimeNavigator
{
    /// <summary>
    /// The three TemplatePart attributes name the Thumb parts that OnApplyTemplate looks up. A
    /// template may leave any of them out, and then that part's three events are never raised.
    /// </summary>
    [TemplatePart(Name = "PART_LeftHandle", Type = typeof(Thumb))]
    [TemplatePart(Name = "PART_RightHandle", Type = typeof(Thumb))]
    [TemplatePart(Name = "PART_Thumb", Type = typeof(Thumb))]
    public class TimeNavigatorSelection : Control
    {
        /// <summary>
        /// The Thumb fields hold what the most recent OnApplyTemplate found. They are kept so the
        /// handlers can be detached from those thumbs when another template is applied, and each is
        /// null when the template has no matching Thumb.
        /// </summary>
        private Thumb leftHandle;
        private Thumb rightHandle;
        private Thumb thumb;

        static TimeNavigatorSelection()
        {
            // Replacing the default style key makes the control use the default style keyed by
            // TimeNavigatorSelection, and the template inside it, instead of the one keyed by
            // Control.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TimeNavigatorSelection), new FrameworkPropertyMetadata(typeof(TimeNavigatorSelection)));
        }

        /// <summary>
        /// Each public event re-raises the matching Thumb event with this control as the sender and
        /// the same event args, so listeners can still read the drag offsets from the args.
        /// </summary>
        public event DragStartedEventHandler LeftHandleDragStarted;
        public event DragDeltaEventHandler LeftHandleDragDelta;
        public event DragCompletedEventHandler LeftHandleDragCompleted;
        public event DragStartedEventHandler RightHandleDragStarted;
        public event DragDeltaEventHandler RightHandleDragDelta;
        public event DragCompletedEventHandler RightHandleDragCompleted;
        public event DragStartedEventHandler ThumbDragStarted;
        public event DragDeltaEventHandler ThumbDragDelta;
        public event DragCompletedEventHandler ThumbDragCompleted;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The handlers are detached from the previous template's thumbs before the fields are
            // overwritten. Without this, a thumb from an old template would keep forwarding its
            // drags to this control.
            if (leftHandle != null)
            {
                leftHandle.DragStarted -= LeftHandle_DragStarted;
                leftHandle.DragDelta -= LeftHandle_DragDelta;
                leftHandle.DragCompleted -= LeftHandle_DragCompleted;
            }
            if (rightHandle != null)
            {
                rightHandle.DragStarted -= RightHandle_DragStarted;
                rightHandle.DragDelta -= RightHandle_DragDelta;
                rightHandle.DragCompleted -= RightHandle_DragCompleted;
            }
            if (thumb != null)
            {
                thumb.DragStarted -= Thumb_DragStarted;
                thumb.DragDelta -= Thumb_DragDelta;
                thumb.DragCompleted -= Thumb_DragCompleted;
            }
            // The "as" cast gives null when a part is missing or is not a Thumb, and the null
            // checks below then skip wiring that part.
            leftHandle = GetTemplateChild("PART_LeftHandle") as Thumb;
            rightHandle = GetTemplateChild("PART_RightHandle") as Thumb;
            thumb = GetTemplateChild("PART_Thumb") as Thumb;
            if (leftHandle != null)
            {
                leftHandle.DragStarted += LeftHandle_DragStarted;
                leftHandle.DragDelta += LeftHandle_DragDelta;
                leftHandle.DragCompleted += LeftHandle_DragCompleted;
            }
            if (rightHandle != null)
            {
                rightHandle.DragStarted += RightHandle_DragStarted;
                rightHandle.DragDelta += RightHandle_DragDelta;
                rightHandle.DragCompleted += RightHandle_DragCompleted;
            }
            if (thumb != null)
            {
                thumb.DragStarted += Thumb_DragStarted;
                thumb.DragDelta += Thumb_DragDelta;
                thumb.DragCompleted += Thumb_DragCompleted;
            }
        }

        private void LeftHandle_DragStarted(object sender, DragStartedEventArgs e)
        {
            // Nothing is raised when there are no subscribers. The inner thumb passed in as sender
            // is replaced by this, and e is passed on as it came.
            if (LeftHandleDragStarted != null) LeftHandleDragStarted(this, e);
        }

        private void LeftHandle_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (LeftHandleDragDelta != null) LeftHandleDragDelta(this, e);
        }

        private void LeftHandle_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (LeftHandleDragCompleted != null) LeftHandleDragCompleted(this, e);
        }

        private void RightHandle_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (RightHandleDragStarted != null) RightHandleDragStarted(this, e);
        }

        private void RightHandle_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (RightHandleDragDelta != null) RightHandleDragDelta(this, e);
        }

        private void RightHandle_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (RightHandleDragCompleted != null) RightHandleDragCompleted(this, e);
        }

        /// <summary>
        /// These three handlers forward drags of the selection block itself (PART_Thumb), while the
        /// handlers above forward drags of the edge handles.
        /// </summary>
        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (ThumbDragStarted != null) ThumbDragStarted(this, e);
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (ThumbDragDelta != null) ThumbDragDelta(this, e);
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            if (ThumbDragCompleted != null) ThumbDragCompleted(this, e);
        }
    }
}
