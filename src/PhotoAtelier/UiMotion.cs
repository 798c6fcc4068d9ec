/*
 * Adds eased animations to WPF wheel scrolling and zooming. Each element gets one scroll motion,
 * kept in a weak table so that it goes away with the element. The motion takes over the mouse
 * wheel, sets a target offset and moves the nearest ScrollViewer toward it on every render frame
 * with a cubic ease-out. Zoom motions are keyed by ScrollViewer. They call back with each value
 * and re-scroll so that the point under the viewport centre stays in place. Both are hooked to
 * CompositionTarget.Rendering only while running.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace PhotoAtelier;

internal static class UiMotion
{
    private const double ScrollDuration = 150;
    private const double PixelsPerLine = 16;
    private static readonly ConditionalWeakTable<FrameworkElement, ScrollMotion> scrolls = new();

    public static void SmoothScroll(FrameworkElement element, bool horizontal, bool itemScrolling = false)
    {
        // A repeat call only updates the direction and the mode, so the handlers are never
        // attached twice.
        if (scrolls.TryGetValue(element, out ScrollMotion? existing))
        {
            existing.Horizontal = horizontal;
            existing.ItemScrolling = itemScrolling;
            return;
        }
        var motion = new ScrollMotion(element) { Horizontal = horizontal, ItemScrolling = itemScrolling };
        scrolls.Add(element, motion);
        element.PreviewMouseWheel += motion.OnPreviewMouseWheel;
        // The viewer is looked up on every Loaded, and at once if the element is already loaded.
        // Unloading stops a running animation.
        element.Loaded += (_, _) => motion.Scroller = FindScrollViewer(element);
        element.Unloaded += (_, _) => motion.Stop();
        if (element.IsLoaded) motion.Scroller = FindScrollViewer(element);
    }

    /// <summary>
    /// A depth-first search that returns the element itself or the first ScrollViewer found among
    /// its visual descendants.
    /// </summary>
    public static ScrollViewer? FindScrollViewer(DependencyObject element)
    {
        if (element is ScrollViewer scroller) return scroller;
        if (element is not Visual and not Visual3D) return null;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            if (FindScrollViewer(VisualTreeHelper.GetChild(element, i)) is { } found) return found;
        }
        return null;
    }

    private sealed class ScrollMotion(FrameworkElement element)
    {
        private readonly Stopwatch clock = new();
        private double start;
        private double target;
        private bool running;

        public bool Horizontal { get; set; }
        public bool ItemScrolling { get; set; }
        public ScrollViewer? Scroller { get; set; }

        public void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl with the wheel is not intercepted.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
            ScrollViewer? scroller = Scroller ??= FindScrollViewer(element);
            if (scroller is null || Scrollable(scroller) <= 0) return;
            // Once the viewer scrolls by items, item mode stays on for this element.
            ItemScrolling |= scroller.CanContentScroll;
            // If a slider or a nested scrollable viewer lies between the wheel's source and this
            // scroller, the event is left to that control.
            for (DependencyObject? node = e.OriginalSource as DependencyObject; node is not null && node != scroller; node = Parent(node))
            {
                if (node is Slider || node is ScrollViewer inner && Scrollable(inner) > 0) return;
            }

            double offset = Horizontal ? scroller.HorizontalOffset : scroller.VerticalOffset;
            // Example: one notch gives a Delta of 120 over 120, so notches is 1. With 3 wheel
            // lines the step is 48 pixels, or 1 in item mode.
            double notches = e.Delta / (double)Mouse.MouseWheelDeltaForOneLine;
            double step = ItemScrolling ? 1 : Math.Max(1, SystemParameters.WheelScrollLines) * PixelsPerLine;
            // While an animation runs, notches add to the pending target, so a target of 200 plus
            // one notch down becomes 248. The result is clamped to the scrollable range.
            double next = Math.Clamp((running ? target : offset) - notches * step, 0, Scrollable(scroller));
            target = ItemScrolling ? Math.Round(next) : next;
            start = offset;
            clock.Restart();
            if (!running)
            {
                running = true;
                CompositionTarget.Rendering += OnRendering;
            }
            e.Handled = true;
        }

        public void Stop()
        {
            if (!running) return;
            running = false;
            CompositionTarget.Rendering -= OnRendering;
            clock.Reset();
        }

        private double Scrollable(ScrollViewer scroller) => Horizontal ? scroller.ScrollableWidth : scroller.ScrollableHeight;

        private static DependencyObject? Parent(DependencyObject node) =>
            node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);

        private void OnRendering(object? sender, EventArgs e)
        {
            if (Scroller is not { } scroller)
            {
                Stop();
                return;
            }
            double progress = Math.Min(1, clock.Elapsed.TotalMilliseconds / ScrollDuration);
            // Cubic ease-out: at half time 1 - 0.5³ = 0.875, so 87.5% of the distance is already
            // covered.
            double value = start + (target - start) * (1 - Math.Pow(1 - progress, 3));
            // Item-mode offsets count items, so they are rounded to whole numbers.
            if (ItemScrolling) value = Math.Round(value);
            if (Horizontal) scroller.ScrollToHorizontalOffset(value);
            else scroller.ScrollToVerticalOffset(value);
            if (progress >= 1) Stop();
        }
    }
}

internal static class ViewZoomMotion
{
    private const double ZoomDuration = 160;
    private static readonly ConditionalWeakTable<ScrollViewer, ZoomMotion> zooms = new();

    /// <summary>
    /// During a zoom this returns the end value, so a chained zoom builds on the target rather than
    /// on a value from mid-animation.
    /// </summary>
    public static double Target(ScrollViewer scroller, double current) =>
        zooms.TryGetValue(scroller, out ZoomMotion? motion) && motion.Running ? motion.To : current;

    public static void ZoomTo(ScrollViewer scroller, FrameworkElement element, double from, double to, Action<double> apply) =>
        zooms.GetValue(scroller, key => new ZoomMotion(key)).Start(element, from, to, apply);

    public static void Cancel(ScrollViewer scroller)
    {
        if (zooms.TryGetValue(scroller, out ZoomMotion? motion)) motion.Stop();
    }

    private sealed class ZoomMotion(ScrollViewer scroller)
    {
        private readonly Stopwatch clock = new();
        private FrameworkElement? element;
        private Action<double>? apply;
        private double from;

        public double To { get; private set; }
        public bool Running { get; private set; }

        public void Start(FrameworkElement target, double start, double end, Action<double> step)
        {
            element = target;
            apply = step;
            from = start;
            To = end;
            clock.Restart();
            // A restart only replaces the endpoints and the clock. The Rendering handler stays
            // attached exactly once.
            if (Running) return;
            Running = true;
            CompositionTarget.Rendering += OnRendering;
        }

        public void Stop()
        {
            if (!Running) return;
            Running = false;
            CompositionTarget.Rendering -= OnRendering;
            clock.Reset();
            element = null;
            apply = null;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            if (element is not { } target || apply is not { } step)
            {
                Stop();
                return;
            }
            double progress = Math.Min(1, clock.Elapsed.TotalMilliseconds / ZoomDuration);
            double value = from + (To - from) * (1 - Math.Pow(1 - progress, 3));
            // Outside the scroller, the value is applied without anchoring.
            if (!target.IsDescendantOf(scroller))
            {
                step(value);
                if (progress >= 1) Stop();
                return;
            }

            // Layout is forced before and after applying the value so that the measured bounds
            // reflect each size.
            scroller.UpdateLayout();
            var centre = new Point(scroller.ViewportWidth / 2, scroller.ViewportHeight / 2);
            Rect before = Bounds(target);
            // The anchor is the fraction of the element under the viewport centre. With the centre
            // at 400 and the element at 100, 600 wide, the anchor is 0.5. If the element grows to
            // 1200, the offset grows by 100 + 600 - 400 = 300.
            double anchorX = before.Width > 0 ? (centre.X - before.X) / before.Width : .5;
            double anchorY = before.Height > 0 ? (centre.Y - before.Y) / before.Height : .5;
            step(value);
            scroller.UpdateLayout();
            Rect after = Bounds(target);
            scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset + after.X + anchorX * after.Width - centre.X);
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset + after.Y + anchorY * after.Height - centre.Y);
            if (progress >= 1) Stop();
        }

        private Rect Bounds(FrameworkElement target) =>
            target.TransformToAncestor(scroller).TransformBounds(new Rect(target.RenderSize));
    }
}
