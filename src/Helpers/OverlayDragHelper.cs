using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AccessibleGameControls.Helpers
{
    /// <summary>
    /// Drag-and-drop simple d'un élément d'overlay.
    /// - Mise à jour des coordonnées X/Y bindées en temps réel pendant le drag.
    /// - Verrouillage : si isLocked() renvoie true, l'élément ne peut pas être déplacé.
    /// </summary>
    public static class OverlayDragHelper
    {
        public static void Attach(FrameworkElement element,
                                  Func<bool> isLocked,
                                  Func<Point> getPosition,
                                  Action<Point> setPosition,
                                  Action onPositionChanged)
        {
            bool dragging = false;
            Vector dragOffset = new(0, 0);

            void BeginDrag(MouseButtonEventArgs e)
            {
                if (isLocked != null && isLocked()) return;
                // Positions are measured relative to the parent, so the offset stays constant
                // while the element itself moves.
                var container = (element.Parent as IInputElement) ?? element;
                var mousePos = e.GetPosition(container);
                var currentPos = getPosition != null
                    ? getPosition()
                    : new Point(double.IsNaN(Canvas.GetLeft(element)) ? 0 : Canvas.GetLeft(element),
                                double.IsNaN(Canvas.GetTop(element))  ? 0 : Canvas.GetTop(element));
                // Keeping the grab offset stops the element from snapping its corner to the
                // cursor.
                dragOffset = currentPos - mousePos;
                dragging = true;
                // Raised while dragging, then set back to 100 at the end, whatever z-index it had
                // before.
                Panel.SetZIndex(element, 1000);
                // Capture keeps MouseMove and button-up coming even when the cursor leaves the
                // element.
                element.CaptureMouse();
            }

            void MoveDrag(MouseEventArgs e)
            {
                if (!dragging) return;
                var container = (element.Parent as IInputElement) ?? element;
                var mousePos = e.GetPosition(container);
                var newPos = new Point(mousePos.X + dragOffset.X, mousePos.Y + dragOffset.Y);
                setPosition?.Invoke(newPos);
                onPositionChanged?.Invoke();
            }

            void EndDrag()
            {
                if (!dragging) return;
                dragging = false;
                try { element.ReleaseMouseCapture(); } catch { }
                Panel.SetZIndex(element, 100);
                onPositionChanged?.Invoke();
            }

            // Le tunneling déclenche PreviewMouseLeftButtonDown AVANT que le Button ne reçoive
            // l'événement bubbling MouseLeftButtonDown. Sans ça, le Button peut réagir à la
            // souris brièvement (z-order, focus, hover) au premier clic, ce qui fait que
            // l'élément "saute au-dessus du suivant" avant que le drag ne démarre.
            element.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((s, e) =>
            {
                if (isLocked != null && isLocked()) return;
                BeginDrag(e);
                // Marking the event handled stops the underlying control from also treating the
                // press as a click.
                e.Handled = true;
            }), true);

            // handledEventsToo=true lets the drag still receive events that child controls have
            // already handled.
            element.AddHandler(UIElement.MouseMoveEvent, new MouseEventHandler((s, e) =>
            {
                MoveDrag(e);
                if (dragging) e.Handled = true;
            }), true);

            element.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((s, e) =>
            {
                if (!dragging) return;
                EndDrag();
                e.Handled = true;
            }), true);

            // Lost capture, for example from Alt+Tab, ends the drag so the element never stays
            // stuck following the mouse.
            element.AddHandler(UIElement.LostMouseCaptureEvent, new MouseEventHandler((s, e) => EndDrag()), true);
            element.AddHandler(UIElement.MouseLeaveEvent, new MouseEventHandler((s, e) => EndDrag()), true);
        }
    }
}
