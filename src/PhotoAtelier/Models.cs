/*
 * Holds two immutable records: eleven image adjustment amounts, all zero by default, with a range
 * check, and a photo's placement with position, size, zoom, offsets, angle and fill or round
 * flags.
 */
using System;
using System.Linq;
using System.Windows;

namespace PhotoAtelier;

public sealed record Adjustments(
    double Exposure = 0, double Contrast = 0, double Highlights = 0,
    double Shadows = 0, double Whites = 0, double Blacks = 0,
    double Temperature = 0, double Tint = 0, double Vibrance = 0,
    double Saturation = 0, double Sharpness = 0)
{
    /// <summary>
    /// True only when every value is finite and within ±200; Contrast -200 passes, but 200.5 or NaN
    /// fails.
    /// </summary>
    public bool IsValid =>
        new[] { Exposure, Contrast, Highlights, Shadows, Whites, Blacks, Temperature, Tint, Vibrance, Saturation, Sharpness }
        .All(v => double.IsFinite(v) && Math.Abs(v) <= 200);
}

public sealed record Placement(
    double X = 20,
    double Y = 20,
    double Width = 100,
    double Height = 150,
    double Zoom = 1,
    double OffsetX = 0,
    double OffsetY = 0,
    double Angle = 0,
    bool Fill = true,
    bool IsRound = false);
