/*
 * Plain data classes for a photo print layout: a catalog photo with its copy count and thumbnails,
 * a placed copy with its own adjustments and framing, a frame cell that may hold one copy, named
 * templates of cells, and printable sheets. A sheet is built from a template by copying only the
 * cell geometry and roundness, so the new sheet's cells start empty and editing them never changes
 * the template. Each cell turns its geometry plus the held copy's zoom, offset, angle and fill
 * into a Placement.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace PhotoAtelier;

public sealed class PhotoItem
{
    public string Path { get; set; } = "";
    public string FileName => System.IO.Path.GetFileName(Path);
    public BitmapSource CatalogThumbnail { get; set; } = null!;
    public BitmapSource Thumbnail { get; set; } = null!;
    public bool FullPreviewLoaded { get; set; }
    public long FileSize { get; set; }
    public DateTime LastWriteUtc { get; set; }
    public int Copies { get; set; }
    public bool ZeroedInLayout { get; set; }
    public bool Selected { get; set; }
    /// <summary>
    /// A photo stays in the catalog selection at zero copies while ZeroedInLayout is set, so copies
    /// zeroed from the layout remain listed.
    /// </summary>
    public bool IsInCatalogSelection => Copies > 0 || ZeroedInLayout;
    public Action<PhotoItem>? CopiesChanged { get; init; }

    public void SetCopies(int copies)
    {
        // Negative counts clamp to 0, so -3 becomes 0. The zeroed flag is cleared, so a photo set
        // to 0 here leaves the catalog selection. The callback fires even when the count did not
        // change.
        Copies = Math.Max(0, copies);
        ZeroedInLayout = false;
        CopiesChanged?.Invoke(this);
    }
}

public sealed class PhotoCopy
{
    public PhotoItem Source { get; set; } = null!;
    public Adjustments Adjustments { get; set; } = new();
    public BitmapSource? Preview { get; set; }
    public double Zoom { get; set; } = 1;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double Angle { get; set; }
    public bool Fill { get; set; } = true;
}

public sealed class FrameCell
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool IsRound { get; set; }
    public PhotoCopy? Photo { get; set; }

    /// <summary>
    /// An empty cell gives zoom 1, no offset or rotation, and fill on, which are the same values a
    /// new PhotoCopy starts with.
    /// </summary>
    public Placement GetPlacement() => new(X, Y, Width, Height,
        Photo?.Zoom ?? 1, Photo?.OffsetX ?? 0, Photo?.OffsetY ?? 0, Photo?.Angle ?? 0, Photo?.Fill ?? true, IsRound);
}

public sealed class FrameTemplate
{
    public string Name { get; set; } = "";
    public bool Landscape { get; set; }
    public List<FrameCell> Cells { get; set; } = new();
}

public sealed class PrintSheet
{
    public List<FrameCell> Cells { get; set; } = new();
    public bool Landscape { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The sheet is A4 in millimetres, 210 by 297, with the sides swapped for landscape.
    /// </summary>
    public Size SizeMm => Landscape ? new Size(297, 210) : new Size(210, 297);

    public static PrintSheet FromTemplate(FrameTemplate template) => new()
    {
        Landscape = template.Landscape,
        Cells = template.Cells.Select(cell => new FrameCell { X = cell.X, Y = cell.Y, Width = cell.Width, Height = cell.Height, IsRound = cell.IsRound }).ToList()
    };
}
