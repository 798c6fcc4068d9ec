/*
 * Prints a fixed list of prepared sheets as a WPF document, building each page on demand as a
 * white sheet-sized background with each photo drawn over it, in list order, through
 * SheetDrawing.DrawPhoto.
 */
using System.Collections.Generic;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace PhotoAtelier;

public sealed class MultiPagePrinter(IReadOnlyList<PreparedSheet> pages) : DocumentPaginator
{
    public override bool IsPageCountValid => true;

    public override int PageCount => pages.Count;

    public override IDocumentPaginatorSource? Source => null;

    public override Size PageSize { get; set; }

    public override DocumentPage GetPage(int pageNumber)
    {
        // Numbers out of range, and any number when the list is empty, give DocumentPage.Missing.
        if (pageNumber < 0 || pageNumber >= pages.Count)
            return DocumentPage.Missing;

        PreparedSheet sheet = pages[pageNumber];
        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(sheet.Size));
            foreach (PreparedPhoto photo in sheet.Photos)
                SheetDrawing.DrawPhoto(context, photo.Image, photo.Placement);
        }
        Rect bounds = new(sheet.Size);
        // Page size, bleed box and content box all equal the sheet's own size.
        return new DocumentPage(visual, sheet.Size, bounds, bounds);
    }
}
