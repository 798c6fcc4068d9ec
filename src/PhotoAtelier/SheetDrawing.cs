/*
 * Records describe templates, cells and prepared photos; DrawPhoto paints one bitmap into a
 * placement's frame, scaled, shifted, rotated and clipped to the frame's shape.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Size = System.Windows.Size;
using static PhotoAtelier.PhotoEngine;

namespace PhotoAtelier;

public sealed record CellData(double X,double Y,double Width,double Height,bool IsRound=false);
public sealed record TemplateData(string Name,bool Landscape,List<CellData> Cells);
public sealed record PreparedPhoto(BitmapSource Image,Placement Placement);
public sealed record PreparedSheet(Size Size,IReadOnlyList<PreparedPhoto> Photos);

public static class SheetDrawing
{
    public static void DrawPhoto(DrawingContext dc, BitmapSource image, Placement p)
    {
        Rect frame = FrameRect(p);
        double a = frame.Width / image.PixelWidth, b = frame.Height / image.PixelHeight;
        // Fill takes the larger ratio so the image covers the frame and the clip crops it;
        // otherwise the smaller ratio shows it whole. For 1000x500 into 100x100: fill 0.2, fit
        // 0.1, then times Zoom.
        double scale = (p.Fill ? Math.Max(a, b) : Math.Min(a, b)) * p.Zoom;
        double width = image.PixelWidth * scale, height = image.PixelHeight * scale;
        dc.PushClip(FrameGeometry(p));
        // The frame centre plus the millimetre offsets becomes the origin, so the rotation turns
        // the image about that point.
        dc.PushTransform(new TranslateTransform(frame.X + frame.Width / 2 + p.OffsetX * DipPerMm, frame.Y + frame.Height / 2 + p.OffsetY * DipPerMm));
        dc.PushTransform(new RotateTransform(p.Angle));
        dc.DrawImage(image, new Rect(-width / 2, -height / 2, width, height));
        dc.Pop(); dc.Pop(); dc.Pop();
    }
}
