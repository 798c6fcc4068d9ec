/*
 * Builds the collapsible panel of selected photos and lets the user change how many copies of each
 * one exist. In catalog mode, entries come from photos flagged IsInCatalogSelection and counts
 * come from PhotoItem.Copies. In layout mode, both are derived from the copies placed in the
 * layout (AllCopies), grouped by source. panelEntries maps each source photo to a representative
 * PhotoCopy and persists across renders, so a photo whose last copy is removed keeps a card with
 * count 0 until it becomes stale. Each card's − and + buttons reach AdjustSelectedCopies through
 * SelectedPhotoCard; that method edits the copy list and pushes it back through
 * UpdateLayoutCopies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PhotoAtelier;

public sealed partial class MainWindow
{
    private sealed class SelectedPhotosPanel
    {
        /// <summary>
        /// Switches between catalog mode and layout mode; Render, AdjustSelectedCopies and IsStale
        /// all branch on it.
        /// </summary>
        public bool catalog;
        public MainWindow window = null!;
        /// <summary>
        /// Maps each source photo to the copy whose settings the + button clones. In layout mode
        /// this is the last placed copy of that source.
        /// </summary>
        public Dictionary<PhotoItem, PhotoCopy> panelEntries = null!;
        public Button toggle = null!;
        public ScrollViewer scroll = null!;
        public bool expanded;
        /// <summary>
        /// While true, the scroll view stays visible and cards are built even if expanded is false.
        /// </summary>
        public bool panelTransition;
        public Panel cards = null!;
        public Border panel = null!;
        public int transitionVersion;

        internal void Render()
        {
            // In catalog mode placed stays empty, so no counts come from the layout.
            Dictionary<PhotoItem, List<PhotoCopy>> placed = catalog ? new Dictionary<PhotoItem, List<PhotoCopy>>() :
                window.AllCopies().GroupBy(copy => copy.Source).ToDictionary(group => group.Key, group => group.ToList());
            if (catalog)
            {
                // Adds a fresh PhotoCopy for each newly selected catalog photo. Existing entries
                // are kept, so their settings survive re-renders.
                foreach (PhotoItem photo in window.photos.Where(item => item.IsInCatalogSelection))
                    if (!panelEntries.ContainsKey(photo)) panelEntries.Add(photo, new PhotoCopy { Source = photo });
            }
            // The last copy wins. With copies A1 and A2 of photo A in AllCopies order, the entry
            // becomes A2.
            foreach (KeyValuePair<PhotoItem, List<PhotoCopy>> pair in placed)
                panelEntries[pair.Key] = pair.Value[pair.Value.Count - 1];
            // ToList snapshots the stale keys first, so entries can be removed without changing
            // the dictionary during enumeration.
            foreach (PhotoItem stale in panelEntries.Keys.Where(IsStale).ToList())
                panelEntries.Remove(stale);

            // The catalog total sums Copies over all photos, not only the selected ones.
            int copies = catalog ? window.photos.Sum(item => item.Copies) : placed.Values.Sum(list => list.Count);
            toggle.ToolTip = $"Выбранные фото: {panelEntries.Count} · Экземпляров: {copies}";
            scroll.Visibility = expanded || panelTransition ? Visibility.Visible : Visibility.Collapsed;
            // Cards are cleared on every render but rebuilt only while the panel is expanded or
            // transitioning. The tooltip and visibility above are updated either way.
            cards.Children.Clear();
            if (!expanded && !panelTransition) return;

            foreach (KeyValuePair<PhotoItem, PhotoCopy> entry in panelEntries.ToList())
            {
                SelectedPhotoCard card = new() { panel = this, source = entry.Key };
                // A layout-mode entry with no placed copies shows 0.
                int count = catalog ? card.source.Copies : placed.TryGetValue(card.source, out List<PhotoCopy>? list) ? list.Count : 0;

                StackPanel content = new();
                Image image = new() { Source = card.source.Thumbnail, Height = 96, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                content.Children.Add(new Border
                {
                    Child = image,
                    Height = 104,
                    Background = AppTheme.InsetBackground,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(4)
                });
                content.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(card.source.Path),
                    ToolTip = card.source.Path,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 11,
                    Foreground = AppTheme.TextPrimary,
                    Margin = new Thickness(2, 6, 2, 6)
                });

                // Three columns: a 44-wide minus button, the count in the star-width middle
                // column, and a 44-wide plus button. Minus stays in column 0 by default.
                Grid counter = new();
                counter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                counter.ColumnDefinitions.Add(new ColumnDefinition());
                counter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
                TextBlock countText = new()
                {
                    Text = count.ToString(),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 14,
                    FontWeight = FontWeights.Medium,
                    Foreground = AppTheme.TextPrimary
                };
                Grid.SetColumn(countText, 1);
                counter.Children.Add(countText);
                Button minus = window.Button("−", card.RemoveCopy);
                Button plus = window.Button("+", card.AddCopy);
                // Minus is disabled at zero, which matches AdjustSelectedCopies ignoring a
                // decrement when no copy is placed.
                minus.IsEnabled = count > 0;
                minus.MinHeight = plus.MinHeight = 26;
                minus.Padding = plus.Padding = new Thickness(0, 3, 0, 3);
                minus.Margin = plus.Margin = new Thickness(0);
                counter.Children.Add(minus);
                Grid.SetColumn(plus, 2);
                counter.Children.Add(plus);
                content.Children.Add(counter);

                cards.Children.Add(new Border
                {
                    Child = content,
                    Width = double.NaN,
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = AppTheme.RaisedBackground,
                    BorderBrush = AppTheme.PanelBorder,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(18),
                    Padding = new Thickness(6),
                    Margin = new Thickness(4, 4, 4, 0)
                });
            }
        }

        /// <summary>
        /// In catalog mode this only changes PhotoItem.Copies, floored at 0 (Copies 0 with delta -1
        /// stays 0). It clears ZeroedInLayout and re-renders the tiles with the current sort.
        /// </summary>
        internal void AdjustSelectedCopies(PhotoItem source, int delta)
        {
            if (catalog)
            {
                source.ZeroedInLayout = false;
                source.Copies = Math.Max(0, source.Copies + delta);
                window.RenderPhotoTiles(window.photoSort);
                return;
            }
            // Runs before AllCopies is read, so both the list and any clone reflect the committed
            // zoom state.
            window.CommitPhotoZoom();
            List<PhotoCopy> copies = window.AllCopies().ToList();
            PhotoCopy? last = copies.LastOrDefault(copy => ReferenceEquals(copy.Source, source));
            // A new copy is cloned from the last placed copy, or from the panel entry when none is
            // placed. In that second case source must be a key of panelEntries, or the dictionary
            // indexer throws.
            PhotoCopy selected = last ?? panelEntries[source];
            if (delta < 0)
            {
                // A decrement with nothing placed does nothing. Otherwise the removed copy becomes
                // the panel entry, so its settings seed the next +.
                if (last is null) return;
                panelEntries[source] = last;
                copies.Remove(last);
            }
            else
            {
                // The new copy takes over all the display settings of selected, for the same
                // source.
                PhotoCopy copy = new()
                {
                    Source = source, Adjustments = selected.Adjustments, Preview = selected.Preview, Zoom = selected.Zoom, OffsetX = selected.OffsetX, OffsetY = selected.OffsetY, Angle = selected.Angle, Fill = selected.Fill
                };
                // The new copy goes right after the last copy of the same source, or at the end
                // when none exists. For example, [A1, B1, A2, C1] with + on A gives [A1, B1, A2,
                // A3, C1].
                copies.Insert(last is null ? copies.Count : copies.IndexOf(last) + 1, copy);
            }
            // Recounts Copies for every photo from the edited list, so each count matches the new
            // layout.
            foreach (PhotoItem photo in window.photos) photo.Copies = copies.Count(copy => ReferenceEquals(copy.Source, photo));
            source.ZeroedInLayout = source.Copies == 0;
            // The edited list is handed to UpdateLayoutCopies. The surface selection is then
            // cleared before the photo fields and status line are refreshed with the new totals.
            window.UpdateLayoutCopies(copies);
            window.layoutSurface.Selected = null;
            window.UpdatePhotoFields();
            window.status.Text = $"{copies.Count} фото · {window.sheets.Count} листов";
        }

        /// <summary>
        /// An entry is stale when its photo is no longer in window.photos, or, in catalog mode
        /// only, when it is no longer selected. &amp;&amp; binds tighter than ||.
        /// </summary>
        internal bool IsStale(PhotoItem photo) =>
            !window.photos.Contains(photo) || catalog && !photo.IsInCatalogSelection;
    }

    /// <summary>
    /// Carries the panel and the source photo for one card's buttons. RemoveCopy and AddCopy pass
    /// -1 and +1.
    /// </summary>
    private sealed class SelectedPhotoCard
    {
        public SelectedPhotosPanel panel = null!;
        public PhotoItem source = null!;

        internal void RemoveCopy() => panel.AdjustSelectedCopies(source, -1);

        internal void AddCopy() => panel.AdjustSelectedCopies(source, 1);
    }
}
