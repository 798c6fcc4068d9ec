/*
 * Draws a named SVG icon from an embedded resource as WPF geometries stroked in the foreground
 * brush. The constructor parses each child element of the SVG root into a Geometry once per name
 * and shares the result through a static cache. OnRender scales the 24-unit icon grid to the
 * element's actual size and strokes each shape without a fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Linq;

namespace PhotoAtelier;

// Renders Lucide icons directly as Windows geometry.
internal sealed class LucideIcon : FrameworkElement {
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(LucideIcon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Foreground {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Keyed by icon name and shared by all instances, so each SVG is read and parsed once per
    /// name.
    /// </summary>
    private static readonly Dictionary<string, Geometry[]> cache = [];
    private readonly Geometry[] geometry;

    public LucideIcon(string name, double size = 16) {
        Width = Height = size;
        IsHitTestVisible = false;
        VerticalAlignment = VerticalAlignment.Center;
        // Foreground follows the nearest ancestor Control's Foreground, so the icon takes its
        // host's text color; if there is no such ancestor, the default white applies.
        SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1)
        });

        if (!cache.TryGetValue(name, out var parsed)) {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"PhotoAtelier.Assets.Icons.Lucide.{name}.svg")
                ?? throw new InvalidOperationException($"Missing Lucide icon: {name}");
            parsed = [.. XDocument.Load(stream).Root!.Elements().Select(Parse)];
            foreach (var item in parsed) {
                // Freezing makes the cached geometries read-only so every instance can share them.
                item.Freeze();
            }
            cache[name] = parsed;
        }
        geometry = parsed;
    }

    private static Geometry Parse(XElement element) {
        // Parses with the invariant culture so "1.5" reads the same in any locale; a missing
        // attribute yields the fallback.
        double D(string key, double fallback = 0) => element.Attribute(key) is { } value ? double.Parse(value.Value, System.Globalization.CultureInfo.InvariantCulture) : fallback;
        return element.Name.LocalName switch {
            "path" => Geometry.Parse((string?)element.Attribute("d")),
            "circle" => new EllipseGeometry(new Point(D("cx"), D("cy")), D("r"), D("r")),
            "ellipse" => new EllipseGeometry(new Point(D("cx"), D("cy")), D("rx"), D("ry")),
            "rect" => new RectangleGeometry(new Rect(D("x"), D("y"), D("width"), D("height")), D("rx"), D("ry", D("rx"))),
            "line" => new LineGeometry(new Point(D("x1"), D("y1")), new Point(D("x2"), D("y2"))),
            "polygon" or "polyline" => Geometry.Parse("M" + (string?)element.Attribute("points") + (element.Name.LocalName == "polygon" ? " Z" : "")),
            _ => throw new InvalidOperationException($"Unsupported SVG element: {element.Name}")
        };
    }

    protected override void OnRender(DrawingContext dc) {
        var pen = new Pen(Foreground, 1.8) {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
        };
        // Maps a 24 by 24 grid onto the element; at size 16 the scale is 16/24, about 0.67, so the
        // 1.8 stroke draws about 1.2 pixels wide.
        dc.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        foreach (var shape in geometry) {
            dc.DrawGeometry(null, pen, shape);
        }
        dc.Pop();
    }
}
