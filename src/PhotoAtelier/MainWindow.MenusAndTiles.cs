/*
 * Drives the catalog grid of photo tiles, plus the context menus for catalog tiles and for cells
 * on layout sheets. RenderPhotoTiles is the central refresh: it splits the ordered photos into
 * rows sized to the visible width, rebuilds the list's items, then calls UpdateSelectionStatus to
 * recount copies and update the status texts. Tile clicks, the copy buttons, deleting, renaming
 * and saves from the clone stamp editor all change PhotoItem state and then call RenderPhotoTiles.
 * The layout menu removes a copy and repacks all remaining copies across the sheets in order. It
 * can also copy and paste colour correction and transform through the shared copiedStyle and
 * copiedPlacement fields. Before the layout is built, previews for photos with copies are loaded
 * one at a time, off the UI thread.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Drawing = System.Drawing;
using PhotoAtelier.Licensing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Collections.Generic;
using System.Linq;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a fresh context menu on every right-click for the given catalog photo, with delete,
    /// rename and stamp items, and opens it anchored to the clicked tile.
    /// </summary>
    private void ShowPhotoContextMenu(PhotoItem photo, UIElement target)
    {
        var menu = new ContextMenu
        {
            Background = AppTheme.PanelBackground,
            BorderBrush = AppTheme.PanelBorder,
            BorderThickness = new Thickness(1),
            MinWidth = 200
        };

        var removeItem = new MenuItem
        {
            Header = "Удалить фотографию",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        removeItem.Click += async (_, _) =>
        {
            // The user must confirm first. The delete goes through the Visual Basic FileSystem
            // helper so the file lands in the recycle bin, and with OnlyErrorDialogs only error
            // dialogs are shown.
            var res = MessageBox.Show(this, "Удалить файл \"" + Path.GetFileName(photo.Path) + "\"?\n\nФайл будет перемещен в корзину.",
                "Удаление фотографии", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res == MessageBoxResult.Yes)
            {
                try
                {
                    FileSystem.DeleteFile(photo.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    // The photo leaves the in-memory list only after the file operation returns
                    // without throwing, so a failed delete keeps the tile.
                    photos.Remove(photo);
                    RenderPhotoTiles(photoSort);
                    status.Text = "Фотография удалена";
                }
                catch (Exception ex)
                {
                    Notify("Не удалось удалить файл:\n" + ex.Message);
                }
            }
        };
        menu.Items.Add(removeItem);
        menu.Items.Add(new Separator());

        var renameItem = new MenuItem
        {
            Header = "Переименовать",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        renameItem.Click += (_, _) =>
        {
            // The rename dialog is built in code and shown modally. The OK handler closes it only
            // after a successful move, so a validation or IO error leaves it open for another try.
            var dialog = new Window
            {
                Owner = this,
                Width = 400,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = AppTheme.WindowBackground,
                Title = "Переименовать фотографию",
                FontFamily = AppTheme.Font,
                ResizeMode = ResizeMode.NoResize
            };
            AppTheme.StyleTitleBar(dialog);
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "Новое имя файла:",
                Foreground = AppTheme.TextPrimary,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The box starts with the name without its extension. The original extension is
            // appended again on OK, so the user cannot change it here.
            var textBox = new TextBox
            {
                Text = Path.GetFileNameWithoutExtension(photo.Path),
                FontSize = 14,
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 0, 16)
            };
            panel.Children.Add(textBox);
            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = Button("Отмена", () => dialog.Close());
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.MinWidth = 80;
            var ok = Button("OK", () =>
            {
                // Surrounding whitespace is trimmed, so input made only of spaces counts as empty
                // and is rejected.
                var newName = textBox.Text.Trim();
                if (string.IsNullOrEmpty(newName))
                {
                    Notify("Имя файла не может быть пустым");
                    return;
                }
                var ext = Path.GetExtension(photo.Path);
                // The new file stays in the same folder. For example, C:\a\IMG_1.jpg with the
                // input "beach" becomes C:\a\beach.jpg.
                var newPath = Path.Combine(Path.GetDirectoryName(photo.Path)!, newName + ext);
                // A clash is reported only when the target is a different file. Because the path
                // comparison ignores case, renaming IMG_1 to img_1 passes this check and reaches
                // File.Move.
                if (File.Exists(newPath) && !newPath.Equals(photo.Path, StringComparison.OrdinalIgnoreCase))
                {
                    Notify("Файл с таким именем уже существует");
                    return;
                }
                try
                {
                    File.Move(photo.Path, newPath);
                    // The stored path changes only after File.Move succeeds, so after an exception
                    // the item still points at the existing file.
                    photo.Path = newPath;
                    RenderPhotoTiles(photoSort);
                    status.Text = "Фотография переименована";
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    Notify("Не удалось переименовать файл:\n" + ex.Message);
                }
            });
            ok.MinWidth = 80;
            buttonRow.Children.Add(cancel);
            buttonRow.Children.Add(ok);
            panel.Children.Add(buttonRow);
            dialog.Content = panel;
            // The text is focused and fully selected so that typing replaces the old name at once.
            textBox.Focus();
            textBox.SelectAll();
            dialog.ShowDialog();
        };
        menu.Items.Add(renameItem);
        menu.Items.Add(new Separator());

        var stampItem = new MenuItem
        {
            Header = "Штамп",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        stampItem.Click += (_, _) =>
        {
            // Access checks and the reload after saving happen inside ShowCloneStampEditor.
            ShowCloneStampEditor(photo);
        };
        menu.Items.Add(stampItem);

        menu.PlacementTarget = target;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Context menu for one cell on a layout sheet. It opens anchored to layoutHost rather than the
    /// cell, and each handler reads cell.Photo when clicked, so an empty cell makes the item do
    /// nothing.
    /// </summary>
    private void ShowLayoutPhotoContextMenu(FrameCell cell)
    {
        var menu = new ContextMenu
        {
            Background = AppTheme.PanelBackground,
            BorderBrush = AppTheme.PanelBorder,
            BorderThickness = new Thickness(1),
            MinWidth = 220
        };

        var removeItem = new MenuItem
        {
            Header = "Удалить фото",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        removeItem.Click += (_, _) =>
        {
            if (cell.Photo != null)
            {
                // The photo's copy count drops by one, and ZeroedInLayout records whether this
                // removal took its last copy.
                PhotoItem removed = cell.Photo.Source;
                cell.Photo = null;
                removed.Copies--;
                removed.ZeroedInLayout = removed.Copies == 0;
                // Every remaining copy is gathered in sheet and cell order, all cells are cleared,
                // and the copies are laid back from the first cell, which closes the gap. For
                // example, with sheets [p1,p2][p3,p4] and p2 removed, the result is
                // [p1,p3][p4,empty].
                var allPhotos = new List<PhotoCopy>();
                foreach (var s in sheets)
                    foreach (var c in s.Cells)
                        if (c.Photo is { } p) allPhotos.Add(p);

                foreach (var s in sheets)
                    foreach (var c in s.Cells)
                        c.Photo = null;

                var i = 0;
                foreach (var s in sheets)
                {
                    foreach (var c in s.Cells)
                    {
                        // The inner break stops filling once the copies run out, and the outer
                        // check below ends the sheet loop too. Cells after that point stay null.
                        if (i >= allPhotos.Count) break;
                        c.Photo = allPhotos[i];
                        i++;
                    }
                    if (i >= allPhotos.Count) break;
                }

                // Sheets left with no photo are dropped. The loop runs backwards so RemoveAt does
                // not shift sheets that have not been checked yet. With one cell per sheet,
                // [p1][p2] minus p1 repacks to [p2][empty], and the second sheet is removed.
                for (var si = sheets.Count - 1; si >= 0; si--)
                {
                    if (!sheets[si].Cells.Any(c => c.Photo != null))
                        sheets.RemoveAt(si);
                }

                // When the sheet on screen was one of those removed, the view falls back to the
                // first sheet, or to none if no sheets remain.
                if (currentSheet != null && !sheets.Contains(currentSheet))
                {
                    currentSheet = sheets.Count > 0 ? sheets[0] : null;
                    layoutSurface.Sheet = currentSheet;
                }
                // orderedCopies is rebuilt after the repack so it follows the new cell order. The
                // panels, the sheet list, the surface and the photo fields are then refreshed from
                // that state.
                orderedCopies.Clear();
                orderedCopies.AddRange(AllCopies());
                refreshSelectedPhotosPanel?.Invoke();
                RefreshSheetList();
                layoutSurface.InvalidateVisual();
                UpdatePhotoFields();
                status.Text = $"Фото удалено · {sheets.Count} листов";
            }
        };
        menu.Items.Add(removeItem);
        menu.Items.Add(new Separator());

        var copyStyle = new MenuItem
        {
            Header = "Скопировать цветокоррекцию",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        copyStyle.Click += (_, _) =>
        {
            var photo = cell.Photo;
            if (photo != null)
            {
                // Only a reference to the adjustments is kept here. The paste handlers hand it to
                // SetStyleAsync.
                copiedStyle = photo.Adjustments;
                status.Text = "Цветокоррекция скопирована";
            }
        };
        menu.Items.Add(copyStyle);

        var copyTransform = new MenuItem
        {
            Header = "Скопировать трансформацию",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        copyTransform.Click += (_, _) =>
        {
            var photo = cell.Photo;
            if (photo != null)
            {
                // Only the Zoom, OffsetX, OffsetY, Angle and Fill values of this Placement are
                // read back by the paste handlers in this menu.
                copiedPlacement = new Placement(0, 0, 100, 150, photo.Zoom, photo.OffsetX, photo.OffsetY, photo.Angle, photo.Fill, false);
                status.Text = "Трансформация скопирована";
            }
        };
        menu.Items.Add(copyTransform);

        var copyBoth = new MenuItem
        {
            Header = "Скопировать всё",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        copyBoth.Click += (_, _) =>
        {
            var photo = cell.Photo;
            if (photo != null)
            {
                copiedStyle = photo.Adjustments;
                copiedPlacement = new Placement(0, 0, 100, 150, photo.Zoom, photo.OffsetX, photo.OffsetY, photo.Angle, photo.Fill, false);
                status.Text = "Цветокоррекция и трансформация скопированы";
            }
        };
        menu.Items.Add(copyBoth);

        menu.Items.Add(new Separator());

        var pasteStyle = new MenuItem
        {
            Header = "Вставить цветокоррекцию",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        // SetStyleAsync is awaited before the surface is invalidated, so the redraw picks up the
        // applied correction.
        pasteStyle.Click += async (_, _) =>
        {
            // Without an earlier copy, the paste only shows a hint in the status bar.
            if (copiedStyle == null)
            {
                status.Text = "Сначала скопируй цветокоррекцию";
                return;
            }
            var photo = cell.Photo;
            if (photo != null)
            {
                await SetStyleAsync(photo, copiedStyle);
                layoutSurface.InvalidateVisual();
                status.Text = "Цветокоррекция вставлена";
            }
        };
        menu.Items.Add(pasteStyle);

        var pasteTransform = new MenuItem
        {
            Header = "Вставить трансформацию",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        pasteTransform.Click += (_, _) =>
        {
            if (copiedPlacement == null)
            {
                status.Text = "Сначала скопируй трансформацию";
                return;
            }
            var photo = cell.Photo;
            if (photo != null)
            {
                // The five copied transform values overwrite the cell's photo, and the surface and
                // the photo fields are refreshed to show them.
                photo.Zoom = copiedPlacement.Zoom;
                photo.OffsetX = copiedPlacement.OffsetX;
                photo.OffsetY = copiedPlacement.OffsetY;
                photo.Angle = copiedPlacement.Angle;
                photo.Fill = copiedPlacement.Fill;
                layoutSurface.InvalidateVisual();
                UpdatePhotoFields();
                status.Text = "Трансформация вставлена";
            }
        };
        menu.Items.Add(pasteTransform);

        var pasteBoth = new MenuItem
        {
            Header = "Вставить всё",
            Foreground = AppTheme.TextPrimary,
            Background = AppTheme.PanelBackground,
            Padding = new Thickness(10, 6, 10, 6)
        };
        pasteBoth.Click += async (_, _) =>
        {
            // Either part may be missing. Each one is pasted only if it was copied, and the menu
            // stops early only when neither was.
            var hasStyle = copiedStyle != null;
            var hasPlacement = copiedPlacement != null;
            if (!hasStyle && !hasPlacement)
            {
                status.Text = "Нечего вставлять";
                return;
            }
            var photo = cell.Photo;
            if (photo != null)
            {
                if (hasStyle) await SetStyleAsync(photo, copiedStyle!);
                if (hasPlacement)
                {
                    photo.Zoom = copiedPlacement!.Zoom;
                    photo.OffsetX = copiedPlacement.OffsetX;
                    photo.OffsetY = copiedPlacement.OffsetY;
                    photo.Angle = copiedPlacement.Angle;
                    photo.Fill = copiedPlacement.Fill;
                }
                layoutSurface.InvalidateVisual();
                UpdatePhotoFields();
                status.Text = "Цветокоррекция и трансформация вставлены";
            }
        };
        menu.Items.Add(pasteBoth);

        menu.PlacementTarget = layoutHost;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens the clone stamp editor modally after the feature access check. The editor gets a
    /// callback that reads license.Status.CanUse each time it is invoked, not a value taken once.
    /// Only a reported save triggers a thumbnail reload.
    /// </summary>
    private void ShowCloneStampEditor(PhotoItem photo)
    {
        if (!CheckFeatureAccess()) return;

        try
        {
            var editor = new CloneStampEditor(photo.Path, () => license.Status.CanUse);
            editor.ShowDialog();
            if (editor.ImageSaved)
            {
                RefreshPhotoThumbnail(photo);
                status.Text = "Изображение \"" + Path.GetFileName(photo.Path) + "\" сохранено";
            }
        }
        catch (Exception ex)
        {
            Notify("Ошибка при открытии редактора:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Fire-and-forget reload of a photo's thumbnail after its file has changed on disk.
    /// </summary>
    private void RefreshPhotoThumbnail(PhotoItem photo)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // The file is read 100 ms later, on a thread-pool thread.
                await Task.Delay(100);
                var newThumb = PhotoEngine.LoadThumbnail(photo.Path);
                // PhotoItem properties and the tile re-render are changed on the UI thread through
                // Dispatcher.Invoke. The new image serves as both the catalog thumbnail and the
                // preview, and FullPreviewLoaded is set so EnsurePreviewLoadedAsync will not
                // decode it again.
                Dispatcher.Invoke(() =>
                {
                    var fi = new FileInfo(photo.Path);
                    photo.CatalogThumbnail = newThumb;
                    photo.Thumbnail = newThumb;
                    photo.FullPreviewLoaded = true;
                    // Size and write time are read again from disk so they match the saved file.
                    photo.FileSize = fi.Length;
                    photo.LastWriteUtc = fi.LastWriteTimeUtc;
                    RenderPhotoTiles(photoSort);
                });
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// The sort value is stored even when the list control does not exist yet, so a later render
    /// uses it.
    /// </summary>
    private void RenderPhotoTiles(int sort)
    {
        // This is computed before photoSort is overwritten. Only a change of sort order scrolls
        // back to the top; a refresh with the same sort keeps the scroll position.
        var scrollToTop = photoSort != sort;
        photoSort = sort;
        if (photoTiles == null)
        {
            return;
        }

        if (photos.Count == 0)
        {
            // With no photos, the list shows a single message row instead of tiles.
            photoTiles.ItemsSource = new[] { PhotoRow.Message("Открой папку с фотографиями") };
            UpdateSelectionStatus();
            return;
        }

        var columns = GetPhotoColumns();
        photoColumns = columns;

        // Each row holds up to `columns` photos in display order. For example, 10 photos at 4
        // columns give rows of 4, 4 and 2.
        photoTiles.ItemsSource = OrderedPhotos().Chunk(columns).Select(photos => new PhotoRow(photos, null, columns)).ToList();
        if (scrollToTop && photoTiles.Items.Count > 0)
        {
            photoTiles.ScrollIntoView(photoTiles.Items[0]);
        }

        UpdateSelectionStatus();
    }

    /// <summary>
    /// The item template is just a stretched ContentPresenter, so list items draw only their
    /// content and none of the ListBoxItem chrome.
    /// </summary>
    private static ControlTemplate CreatePlainListBoxItemTemplate()
    {
        var template = new ControlTemplate(typeof(ListBoxItem));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        template.VisualTree = presenter;
        return template;
    }

    /// <summary>
    /// Computes how many 180-pixel tile slots fit across the list.
    /// </summary>
    private int GetPhotoColumns()
    {
        var width = photoTiles?.ActualWidth ?? 0;
        if (photoTiles != null)
        {
            var scrollViewer = UiMotion.FindScrollViewer(photoTiles);
            if (scrollViewer != null && scrollViewer.ViewportWidth > 0)
            {
                // The smaller of the control width and the viewport width is used, so space taken
                // by a vertical scrollbar is not counted.
                width = Math.Min(width, scrollViewer.ViewportWidth);
            }
        }
        // Before layout the width is 0, so the last computed column count is reused.
        if (width <= 0)
        {
            return photoColumns;
        }
        // Two pixels are reserved before dividing. A width of 722 gives floor(720/180) = 4
        // columns, and a width of 100 gives 0, which Max raises to 1.
        return Math.Max(1, (int)Math.Floor((width - 2) / 180));
    }

    private UIElement CreateMessageRow(string message)
    {
        return new TextBlock
        {
            Text = message,
            FontSize = 22,
            Foreground = AppTheme.TextSecondary,
            Margin = new Thickness(28, 38, 28, 20)
        };
    }

    /// <summary>
    /// Builds one catalog tile: a clickable thumbnail, the file name, and −/+ buttons for the copy
    /// count. The photo is kept in the border's Tag.
    /// </summary>
    private Border CreatePhotoTile(PhotoItem photo)
    {
        var stackPanel = new StackPanel();
        var image = new Image
        {
            Source = photo.CatalogThumbnail,
            Height = 144,
            Stretch = Stretch.Uniform,
            Cursor = Cursors.Hand
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // A left click on the image opens the viewer and is marked handled, so it does not also
        // toggle selection on the border.
        image.MouseDown += (_, args) =>
        {
            if (args.ChangedButton == MouseButton.Left)
            {
                args.Handled = true;
                _ = ShowPhotoViewerAsync(photo);
            }
        };
        stackPanel.Children.Add(new Border
        {
            Child = image,
            Height = 156,
            Background = AppTheme.InsetBackground,
            CornerRadius = new CornerRadius(6)
        });
        stackPanel.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(photo.Path),
            ToolTip = Path.GetFileName(photo.Path),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = AppTheme.TextPrimary,
            FontSize = 11,
            Margin = new Thickness(2, 8, 2, 5)
        });
        var count = new TextBlock
        {
            Text = photo.Copies.ToString(),
            FontSize = 16,
            FontWeight = FontWeights.Medium,
            Foreground = AppTheme.TextPrimary,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var controls = new Grid();
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        // The buttons only call SetCopies with the count one lower or higher. How the result is
        // bounded and shown is up to PhotoItem and later refreshes.
        var down = Button("−", () => photo.SetCopies(photo.Copies - 1));
        var up = Button("+", () => photo.SetCopies(photo.Copies + 1));
        down.Padding = new Thickness(0);
        up.Padding = new Thickness(0);
        down.MinHeight = 28;
        up.MinHeight = 28;
        Grid.SetColumn(count, 1);
        Grid.SetColumn(up, 2);
        controls.Children.Add(down);
        controls.Children.Add(count);
        controls.Children.Add(up);
        stackPanel.Children.Add(controls);
        var border = new Border
        {
            Child = stackPanel,
            Width = 192,
            Padding = new Thickness(10),
            Margin = new Thickness(4),
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = photo
        };
        border.MouseDown += (_, args) =>
        {
            // Non-left buttons are ignored, and so are clicks that started inside a Button, such
            // as − and +. This is found by walking up the visual tree from the original source.
            if (args.ChangedButton != MouseButton.Left || args.OriginalSource is Visual source && FindParent<Button>(source) != null)
            {
                return;
            }
            // A click on a photo that belongs to a multi-photo selection clears the whole
            // selection instead of toggling just this one. Any other click toggles only this
            // photo.
            if (photos.Count(item => item.Selected) > 1 && photo.Selected)
            {
                foreach (var item in photos)
                {
                    item.Selected = false;
                }
                border.Background = AppTheme.SurfaceMuted;
                border.BorderBrush = AppTheme.SurfaceMuted;
                RenderPhotoTiles(photoSort);
            }
            else
            {
                ToggleSelection(photo);
            }
        };
        // The right-click is marked handled, and the photo menu opens anchored to this tile.
        border.MouseRightButtonUp += (_, args) =>
        {
            args.Handled = true;
            ShowPhotoContextMenu(photo, border);
        };
        UpdateTileSelection(border, photo);
        return border;
    }

    private void ToggleSelection(PhotoItem photo)
    {
        photo.Selected = !photo.Selected;
        RenderPhotoTiles(photoSort);
    }

    private static void UpdateTileSelection(Border border, PhotoItem photo)
    {
        // Selected tiles get the raised background and an accent border. Unselected tiles use the
        // muted colour for both, so no border shows.
        border.Background = photo.Selected ? AppTheme.RaisedBackground : AppTheme.SurfaceMuted;
        border.BorderBrush = photo.Selected ? AppTheme.Accent : AppTheme.SurfaceMuted;
    }

    /// <summary>
    /// The walk starts at the element itself, so a child that is already a T is returned. It gives
    /// null after passing the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        for (var current = child; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }
        return null;
    }

    /// <summary>
    /// Recomputes totals and button states after any catalog change.
    /// </summary>
    private void UpdateSelectionStatus()
    {
        // While the catalog panel callback exists, each photo in the catalog selection gets a
        // PhotoCopy entry if it has none. Entries are not removed here.
        if (refreshCatalogSelectedPhotosPanel != null)
        {
            foreach (var photo in photos.Where(item => item.IsInCatalogSelection))
            {
                if (!catalogPhotoEntries.ContainsKey(photo))
                {
                    catalogPhotoEntries.Add(photo, new PhotoCopy
                    {
                        Source = photo
                    });
                }
            }
        }
        // Repeated calls in one burst queue a single Background-priority panel refresh. The flag
        // is cleared before the refresh runs, so later changes can queue another one.
        if (refreshCatalogSelectedPhotosPanel != null && !catalogSelectionRefreshQueued)
        {
            catalogSelectionRefreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                catalogSelectionRefreshQueued = false;
                refreshCatalogSelectedPhotosPanel?.Invoke();
            }));
        }
        // This counts copies, not photos: two photos with 3 and 2 copies show 5.
        var copies = photos.Sum(photo => photo.Copies);
        selectionSummary.Text = $"{copies} экз.";
        if (photoNextButton != null) UpdateNextButton(copies);
        // The open button is marked primary only while no photos are loaded.
        if (photoOpenButton != null) photoOpenButton.Tag = photos.Count == 0 ? "primary" : null;
        status.Text = $"{photos.Count} файлов · Выбрано: {copies}";
    }

    /// <summary>
    /// Counts photos that have at least one copy, whatever their total number of copies.
    /// </summary>
    private int selectedPhotoCount => photos.Count(photo => photo.Copies > 0);

    private void UpdateNextButton(int copies)
    {
        photoNextButton.Tag = copies > 0 ? "primary" : null;
        photoNextButton.ToolTip = copies > 0 ? $"К макету · Экземпляров: {copies}" : "Выберите хотя бы одно фото";
    }

    private async Task OpenLayoutAsync()
    {
        // Previews must be loaded before BuildSheets runs.
        await EnsureSelectedPreviewsAsync();
        BuildSheets();
    }

    private async Task EnsureSelectedPreviewsAsync()
    {
        // The list is taken once, so it covers only photos that had copies and no full preview
        // when the call began.
        var selected = photos.Where(photo => photo.Copies > 0 && !photo.FullPreviewLoaded).ToList();
        if (selected.Count == 0)
        {
            return;
        }
        var loaded = 0;
        foreach (var photo in selected)
        {
            loaded++;
            status.Text = $"Подготовка фото: {loaded}/{selected.Count}";
            await EnsurePreviewLoadedAsync(photo);
            // Yielding at Background priority between photos lets the UI repaint the progress
            // text.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }
    }

    private async Task EnsurePreviewLoadedAsync(PhotoItem photo)
    {
        if (photo.FullPreviewLoaded)
        {
            return;
        }
        // Decoding runs on the thread pool. The result is stored after the await, on the calling
        // context.
        var preview = await Task.Run(() => PhotoEngine.LoadThumbnail(photo.Path));
        photo.Thumbnail = preview;
        photo.FullPreviewLoaded = true;
    }

    /// <summary>
    /// async void: exceptions from loading are caught here and reported through Notify, so they do
    /// not escape the event loop.
    /// </summary>
    private async void LoadPreview(Image image, PhotoItem photo)
    {
        // The Tag acts as a token. If the same Image is given a different photo while this load is
        // awaited, the Tag no longer matches and the stale result is not shown.
        image.Tag = photo;
        if (!photo.FullPreviewLoaded)
        {
            // The catalog thumbnail is shown at once while the full preview loads.
            image.Source = photo.CatalogThumbnail;
            try
            {
                await EnsurePreviewLoadedAsync(photo);
            }
            catch (Exception ex)
            {
                Notify("Не удалось загрузить фото \"" + photo.FileName + "\":\n" + ex.Message);
                return;
            }
        }
        if (ReferenceEquals(image.Tag, photo))
        {
            image.Source = photo.Thumbnail;
        }
    }

    /// <summary>
    /// CreatePhotoViewerAsync can return null, and then nothing opens. After the modal viewer
    /// closes, the tiles are rebuilt to reflect any changes.
    /// </summary>
    private async Task ShowPhotoViewerAsync(PhotoItem selected)
    {
        var viewer = await CreatePhotoViewerAsync(selected);
        if (viewer == null)
        {
            return;
        }
        viewer.ShowDialog();
        RenderPhotoTiles(photoSort);
    }

    /// <summary>
    /// Deletes the given photos to the recycle bin after one confirmation, worded for one file or
    /// many.
    /// </summary>
    private async Task DeleteSelectedPhotosAsync(IReadOnlyCollection<PhotoItem> selection)
    {
        if (selection.Count == 0)
        {
            return;
        }
        var question = selection.Count == 1
            ? "Удалить файл \"" + selection.First().FileName + "\"?\n\nФайл будет перемещен в корзину."
            : $"Удалить выбранные фотографии ({selection.Count})?\n\nФайлы будут перемещены в корзину.";
        if (MessageBox.Show(question, "Удаление фотографии", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        var deleted = new List<PhotoItem>();
        Exception? error = null;
        // The loop stops at the first failure. For example, with 5 selected and the third failing,
        // the first two are removed from the lists, the error is shown, and the last two stay as
        // they were.
        foreach (var photo in selection)
        {
            try
            {
                FileSystem.DeleteFile(photo.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                deleted.Add(photo);
            }
            catch (Exception ex)
            {
                error = ex;
                break;
            }
        }
        foreach (var photo in deleted)
        {
            photos.Remove(photo);
            // catalogPhotoEntries is cleaned up here, together with the photo list, because
            // UpdateSelectionStatus only ever adds to it.
            catalogPhotoEntries.Remove(photo);
        }
        // The tiles are redrawn only when at least one file was deleted, even if an error follows.
        if (deleted.Count > 0)
        {
            RenderPhotoTiles(photoSort);
        }
        if (error != null)
        {
            Notify("Не удалось удалить файл:\n" + error.Message);
            return;
        }
        status.Text = deleted.Count == 1 ? "Фотография удалена" : $"Удалено фотографий: {deleted.Count}";
    }
}
