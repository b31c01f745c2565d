/*
 * Stands in for ComponentArt's ManipulationManager: one pointer-and-gesture event model over an
 * element's WPF mouse and touch-manipulation events. Mouse events come out as pointer events; a
 * press, drag and release as a one-point manipulation (Starting, Started, Delta per move,
 * Completed); a release without movement as Tapped, a second click as DoubleTapped; WPF touch
 * manipulations as multi-point deltas carrying their scale. Positions are relative to the element.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace ComponentArt.Win.DataVisualization.Input
{
    /// <summary>
    /// A press records the press point and clears the moved flag before Starting and Started fire,
    /// and each later move while pressed sends the change since the previous move, with any axis
    /// whose Translate flag is off set to zero and a scale of 1. Moved latches once the pointer
    /// strays more than 4 units from the press point, so a release fires Completed and then, only
    /// if it never moved, DoubleTapped when ClickCount is at least 2 or else Tapped. Touch deltas
    /// are wired only when Scale is in the modes; they pass the X scale factor, count as
    /// multi-point with more than one manipulator, and are marked handled.
    /// </summary>
    [Flags]
    public enum ManipulationModes
    {
        None = 0,
        TranslateX = 1,
        TranslateY = 2,
        Scale = 4
    }

    public class PointerPoint
    {
        public PointerPoint(Point position, PointerPointProperties properties)
        {
            Position = position;
            Properties = properties;
        }

        public Point Position { get; private set; }

        public PointerPointProperties Properties { get; private set; }
    }

    public class PointerPointProperties
    {
        public bool IsLeftButtonPressed { get; set; }

        public bool IsRightButtonPressed { get; set; }
    }

    public class PointerEventArgs : EventArgs
    {
        private readonly MouseEventArgs mouseEventArgs;

        public PointerEventArgs(MouseEventArgs mouseEventArgs)
        {
            this.mouseEventArgs = mouseEventArgs;
        }

        public PointerPoint GetCurrentPoint(UIElement relativeTo)
        {
            return new PointerPoint(mouseEventArgs.GetPosition(relativeTo), new PointerPointProperties
            {
                IsLeftButtonPressed = mouseEventArgs.LeftButton == MouseButtonState.Pressed,
                IsRightButtonPressed = mouseEventArgs.RightButton == MouseButtonState.Pressed
            });
        }

        public bool Handled
        {
            get { return mouseEventArgs.Handled; }
            set { mouseEventArgs.Handled = value; }
        }
    }

    public class TappedEventArgs : EventArgs
    {
        private readonly MouseEventArgs mouseEventArgs;

        public TappedEventArgs(MouseEventArgs mouseEventArgs)
        {
            this.mouseEventArgs = mouseEventArgs;
        }

        public Point GetPosition(UIElement relativeTo)
        {
            return mouseEventArgs.GetPosition(relativeTo);
        }
    }

    public class ManipulationStartingEventArgs : EventArgs
    {
        public ManipulationModes Mode { get; set; }
    }

    public class ManipulationStartedEventArgs : EventArgs
    {
        public ManipulationStartedEventArgs(Point position)
        {
            Position = position;
        }

        public Point Position { get; private set; }
    }

    public class ManipulationDelta
    {
        public ManipulationDelta(Vector translation, double scale)
        {
            Translation = translation;
            Scale = scale;
        }

        public Vector Translation { get; private set; }

        public double Scale { get; private set; }
    }

    public class ManipulationDeltaEventArgs : EventArgs
    {
        public ManipulationDeltaEventArgs(Point position, ManipulationDelta delta, bool isMultiPoint)
        {
            Position = position;
            Delta = delta;
            IsMultiPoint = isMultiPoint;
        }

        public Point Position { get; private set; }

        public ManipulationDelta Delta { get; private set; }

        public bool IsMultiPoint { get; private set; }
    }

    public class ManipulationCompletedEventArgs : EventArgs
    {
        public ManipulationCompletedEventArgs(Point position)
        {
            Position = position;
        }

        public Point Position { get; private set; }
    }

    public class ManipulationManager
    {
        private const double TapDistance = 4;

        private readonly UIElement element;
        private readonly ManipulationModes modes;
        private bool isPressed;
        private Point pressPosition;
        private Point lastPosition;
        private bool moved;

        public ManipulationManager(UIElement element, ManipulationModes modes)
        {
            this.element = element;
            this.modes = modes;
            element.MouseEnter += Element_MouseEnter;
            element.MouseLeave += Element_MouseLeave;
            element.MouseMove += Element_MouseMove;
            element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
            element.MouseLeftButtonUp += Element_MouseLeftButtonUp;
            if ((modes & ManipulationModes.Scale) != 0)
            {
                element.IsManipulationEnabled = true;
                element.ManipulationDelta += Element_ManipulationDelta;
            }
        }

        public event EventHandler<PointerEventArgs> PointerEntered;
        public event EventHandler<PointerEventArgs> PointerExited;
        public event EventHandler<PointerEventArgs> PointerMoved;
        public event EventHandler<PointerEventArgs> PointerPressed;
        public event EventHandler<PointerEventArgs> PointerReleased;
        public event EventHandler<ManipulationStartingEventArgs> ManipulationStarting;
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;
        public event EventHandler<TappedEventArgs> Tapped;
        public event EventHandler<TappedEventArgs> DoubleTapped;

        public void CapturePointer()
        {
            element.CaptureMouse();
        }

        public void ReleasePointer()
        {
            element.ReleaseMouseCapture();
        }

        private void Element_MouseEnter(object sender, MouseEventArgs e)
        {
            if (PointerEntered != null) PointerEntered(this, new PointerEventArgs(e));
        }

        private void Element_MouseLeave(object sender, MouseEventArgs e)
        {
            if (PointerExited != null) PointerExited(this, new PointerEventArgs(e));
        }

        private void Element_MouseMove(object sender, MouseEventArgs e)
        {
            if (PointerMoved != null) PointerMoved(this, new PointerEventArgs(e));
            if (!isPressed)
                return;
            Point position = e.GetPosition(element);
            if ((position - pressPosition).Length > TapDistance)
                moved = true;
            Vector translation = position - lastPosition;
            if ((modes & ManipulationModes.TranslateX) == 0)
                translation.X = 0;
            if ((modes & ManipulationModes.TranslateY) == 0)
                translation.Y = 0;
            lastPosition = position;
            if (ManipulationDelta != null) ManipulationDelta(this, new ManipulationDeltaEventArgs(position, new ManipulationDelta(translation, 1), false));
        }

        private void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PointerPressed != null) PointerPressed(this, new PointerEventArgs(e));
            isPressed = true;
            moved = false;
            pressPosition = lastPosition = e.GetPosition(element);
            if (ManipulationStarting != null) ManipulationStarting(this, new ManipulationStartingEventArgs { Mode = modes });
            if (ManipulationStarted != null) ManipulationStarted(this, new ManipulationStartedEventArgs(pressPosition));
        }

        private void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (PointerReleased != null) PointerReleased(this, new PointerEventArgs(e));
            if (!isPressed)
                return;
            isPressed = false;
            if (ManipulationCompleted != null) ManipulationCompleted(this, new ManipulationCompletedEventArgs(e.GetPosition(element)));
            if (!moved)
            {
                if (e.ClickCount >= 2)
                {
                    if (DoubleTapped != null) DoubleTapped(this, new TappedEventArgs(e));
                }
                else if (Tapped != null)
                {
                    Tapped(this, new TappedEventArgs(e));
                }
            }
        }

        private void Element_ManipulationDelta(object sender, System.Windows.Input.ManipulationDeltaEventArgs e)
        {
            if (e.Manipulators == null)
                return;
            int points = 0;
            foreach (var manipulator in e.Manipulators)
                points++;
            var delta = e.DeltaManipulation;
            if (ManipulationDelta != null) ManipulationDelta(this, new ManipulationDeltaEventArgs(e.ManipulationOrigin, new ManipulationDelta(delta.Translation, delta.Scale.X), points > 1));
            e.Handled = true;
        }
    }
}
