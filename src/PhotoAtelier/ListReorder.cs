/*
 * Adds drag-to-reorder to a WPF list whose item elements carry their data item in Tag; the caller
 * supplies a move callback that receives the dragged item, the drop target and whether to insert
 * after it. Enable keeps all drag state in locals shared by its event handlers and nested
 * functions. A press records a candidate card, and movement past the system drag threshold starts
 * a blocking DoDragDrop. Drag-over and drop handlers hit-test the item under the pointer, draw an
 * InsertMarker adorner above or below it, and store the final target. A 30 ms timer auto-scrolls
 * near the top and bottom edges. The callback runs only after a completed Move drop.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PhotoAtelier;

internal static class ListReorder {
    private const string DragFormat = "PhotoAtelier.ListReorder";

    public static void Enable<T>(FrameworkElement list, Action<T, T, bool> move) where T : class {
        // Set on mouse down and cleared on release, on a move without the button pressed, or once
        // a drag starts.
        FrameworkElement? pressedCard = null;
        var pressPosition = default(Point);
        // Non-null only while this list's own DoDragDrop is running; CanDrag and UpdateMarker
        // depend on it.
        T? dragged = default;
        (T target, bool after)? drop = null;
        var pointer = default(Point);
        InsertMarker? marker = null;
        AdornerLayer? markerLayer = null;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        timer.Tick += AutoScroll;

        list.AllowDrop = true;
        list.PreviewMouseLeftButtonDown += (_, e) => {
            // Presses on a CheckBox inside a card return null, so clicking the checkbox never
            // starts a drag.
            pressedCard = FindCard(e.OriginalSource as DependencyObject, startingDrag: true);
            pressPosition = e.GetPosition(list);
        };
        // Registered with handledEventsToo, so the state is reset even when a child control
        // handles the event.
        list.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => pressedCard = null), true);
        list.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler((_, e) => {
            if (e.LeftButton != MouseButtonState.Pressed) {
                pressedCard = null;
            }
            if (pressedCard?.Tag is not T item) {
                return;
            }

            // The drag starts only once the pointer has moved past the system drag distance on
            // either axis.
            var delta = e.GetPosition(list) - pressPosition;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) {
                return;
            }

            var card = pressedCard;
            pressedCard = null;
            dragged = item;
            drop = null;
            e.Handled = true;
            DragDropEffects result;
            try {
                // Releases any mouse capture before the blocking drag loop begins.
                Mouse.Capture(null);
                // Blocks until the drop or cancel; the data object only tags the drag with
                // DragFormat so CanDrag can recognise it.
                result = DragDrop.DoDragDrop(card, new DataObject(DragFormat, true), DragDropEffects.Move);
            }
            finally {
                // Runs even if the drag throws, so the timer, marker and dragged state never
                // outlive the operation.
                timer.Stop();
                ClearMarker();
                dragged = default;
            }

            // drop is set only by PreviewDrop, so a cancelled drag or one dropped outside the list
            // moves nothing.
            if (result == DragDropEffects.Move && drop is { } target) {
                move(item, target.target, target.after);
            }
        }), true);
        list.PreviewDragOver += (_, e) => {
            if (!CanDrag(e)) {
                return;
            }
            pointer = e.GetPosition(list);
            // Without a valid card under the pointer, the cursor shows that no drop is allowed.
            e.Effects = UpdateMarker() is null ? DragDropEffects.None : DragDropEffects.Move;
            if (!timer.IsEnabled) {
                timer.Start();
            }
            e.Handled = true;
        };
        list.PreviewDragLeave += (_, e) => {
            if (!CanDrag(e)) {
                return;
            }
            timer.Stop();
            ClearMarker();
        };
        list.PreviewDrop += (_, e) => {
            if (!CanDrag(e)) {
                return;
            }
            pointer = e.GetPosition(list);
            drop = UpdateMarker();
            e.Effects = drop is null ? DragDropEffects.None : DragDropEffects.Move;
            e.Handled = true;
        };

        FrameworkElement? FindCard(DependencyObject? element, bool startingDrag = false) {
            while (element != null && element != list) {
                if (startingDrag && element is CheckBox) {
                    return null;
                }

                if (element is FrameworkElement card && card.Tag is T) {
                    return card;
                }

                // Climbs through the visual tree, or through logical parents for content elements
                // such as text runs that have no visual parent.
                element = element is Visual ? VisualTreeHelper.GetParent(element) : (element as FrameworkContentElement)?.Parent;
            }

            return null;
        }

        void ClearMarker() {
            if (marker != null) {
                markerLayer?.Remove(marker);
            }
            marker = null;
            markerLayer = null;
        }

        (T target, bool after)? UpdateMarker() {
            var card = FindCard(list.InputHitTest(pointer) as DependencyObject);
            // Hovering over the dragged item itself gives no target.
            if (card?.Tag is not T target || target == dragged) {
                ClearMarker();
                return null;
            }

            // The lower half of a card means insert after it, the upper half before it.
            var after = list.TranslatePoint(pointer, card).Y >= card.ActualHeight / 2;
            // The adorner is rebuilt only when the card or the side changes, so repeated drag-over
            // events on the same half keep the existing marker.
            if (marker?.AdornedElement != card || marker.After != after) {
                ClearMarker();
                markerLayer = AdornerLayer.GetAdornerLayer(card);
                if (markerLayer != null) {
                    marker = new InsertMarker(card, after) { IsHitTestVisible = false };
                    markerLayer.Add(marker);
                }
            }
            return (target, after);
        }

        void AutoScroll(object? _, EventArgs __) {
            // Uses the list itself when it is a ScrollViewer, otherwise the ScrollViewer named in
            // its control template.
            var viewer = list as ScrollViewer ?? (list as Control)?.Template?.FindName("PART_ScrollViewer", list) as ScrollViewer;
            if (viewer is null || !new Rect(list.RenderSize).Contains(pointer)) {
                return;
            }
            // Scrolls inside a 34-pixel band at each edge, 0.6 pixels per tick for every pixel of
            // depth. Example: pointer.Y 10 gives −14.4; on a 400-high list, pointer.Y 390 gives
            // +14.4.
            var change = pointer.Y < 34d ? (pointer.Y - 34d) * 0.6 : Math.Max(0, pointer.Y - list.ActualHeight + 34d) * 0.6;
            var offset = Math.Clamp(viewer.VerticalOffset + change, 0, viewer.ScrollableHeight);
            if (offset != viewer.VerticalOffset) {
                viewer.ScrollToVerticalOffset(offset);
                // Layout is updated before UpdateMarker so its hit test sees the scrolled
                // positions.
                viewer.UpdateLayout();
                UpdateMarker();
            }
        }

        bool CanDrag(DragEventArgs e) => dragged != null && e.Data.GetDataPresent(DragFormat);
    }

    /// <summary>
    /// Adorner that draws a 3-pixel line along the top or bottom edge of a card.
    /// </summary>
    private sealed class InsertMarker(UIElement card, bool after) : Adorner(card) {
        private static readonly Pen Line = new(Brushes.DodgerBlue, 3);
        public bool After { get; } = after;

        protected override void OnRender(DrawingContext dc) {
            // Drawing 1.5 pixels in from the edge keeps the whole 3-pixel line inside the card's
            // bounds.
            var y = After ? RenderSize.Height - 1.5 : 1.5;
            dc.DrawLine(Line, new Point(0, y), new Point(RenderSize.Width, y));
        }
    }
}
