/*
 * Builds the photo-selection screen, loads JPEG thumbnails from a chosen folder and lets the user
 * set copy counts per photo with the mouse and keyboard. OpenFolderAsync and RefreshPhotosAsync
 * feed a folder into LoadPhotosFromFolderAsync, which keeps unchanged photos, loads new or changed
 * ones in the background and re-renders the tiles as each arrives. ShowPhotos rebuilds the whole
 * screen on each call and stores the new ListBox in photoTiles. Its closures compare photoTiles
 * with their own captured list, so handlers from an older screen stop writing shared state such as
 * galleryScrollOffset. Keyboard shortcuts act on the tile under the mouse through PhotoAtMouse.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PhotoAtelier;

public sealed partial class MainWindow
{
    /// <summary>
    /// Rebuilds the screen from scratch each time it is called, replacing content.Content, so every
    /// control, handler and local flag here belongs to one build of the screen. It is called again
    /// when a load starts from an empty tile list, so it must stay cheap enough to run repeatedly.
    /// </summary>
    private void ShowPhotos()
    {
        LeaveColorScreen();
        SetWorkspaceHeader("Фотографии");
        Grid mainGrid = new()
        {
            Margin = new Thickness(12, 0, 12, 0)
        };
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition());

        Grid actionGrid = new()
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());

        // The buttons are kept in photoOpenButton and photoNextButton so other code can reach the
        // controls of the current screen.
        Button openTopButton = AsyncButton("Открыть папку…", OpenFolderAsync);
        openTopButton.Margin = new Thickness(0);
        openTopButton.HorizontalAlignment = HorizontalAlignment.Left;
        actionGrid.Children.Add(openTopButton);
        photoOpenButton = openTopButton;

        TextBlock panelTitle = new()
        {
            Text = "Фотографии",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = AppTheme.TextPrimary
        };
        Grid.SetColumn(panelTitle, 1);
        actionGrid.Children.Add(panelTitle);

        // Moving to the layout step needs at least one photo with copies; with a count of zero it
        // only shows a notice and stays on this screen.
        Button nextTopButton = AsyncButton("Далее →", async () =>
        {
            if (selectedPhotoCount == 0)
            {
                MessageBox.Show("Выберите хотя бы одно фото.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await OpenLayoutAsync();
        });
        nextTopButton.Tag = "primary";
        nextTopButton.Width = 140;
        nextTopButton.Padding = new Thickness(16, 9, 16, 9);
        nextTopButton.Margin = new Thickness(0);
        nextTopButton.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(nextTopButton, 2);
        actionGrid.Children.Add(nextTopButton);
        photoNextButton = nextTopButton;

        mainGrid.Children.Add(actionGrid);

        // selectionSummary is one TextBlock shared by every build of the screen, and a WPF element
        // can have only one parent, so it is taken from its old panel before being added here.
        Detach(selectionSummary);
        selectionSummary.FontSize = 12;
        selectionSummary.Foreground = AppTheme.TextSecondary;
        selectionSummary.Margin = new Thickness(16, 0, 0, 0);
        selectionSummary.VerticalAlignment = VerticalAlignment.Center;

        Grid toolbar = new()
        {
            Margin = new Thickness(0, 0, 0, 12)
        };
        toolbar.ColumnDefinitions.Add(new ColumnDefinition());
        toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel summaryPanel = new() { Orientation = Orientation.Horizontal };
        summaryPanel.Children.Add(selectionSummary);
        toolbar.Children.Add(summaryPanel);

        StackPanel actionsPanel = new() { Orientation = Orientation.Horizontal };
        // SelectedIndex starts from photoSort, so the chosen sort survives a rebuild; the three
        // entries match the indexes 0, 1 and 2 that OrderedPhotos handles.
        ComboBox sorting = new ComboBox
        {
            ItemsSource = new[] { "Имя · А–Я", "Имя · Я–А", "Сначала новые" },
            SelectedIndex = photoSort,
            Width = 160,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        sorting.SelectionChanged += (_, _) =>
        {
            if (sorting is not null)
            {
                RenderPhotoTiles(sorting.SelectedIndex);
            }
        };
        actionsPanel.Children.Add(sorting);

        Button clearButton = Button("Снять выбор", ClearSelection);
        clearButton.Tag = "quiet";
        clearButton.Margin = new Thickness(0, 0, 8, 0);
        actionsPanel.Children.Add(clearButton);

        Button refreshButton = AsyncButton("Обновить (F5)", RefreshPhotosAsync);
        // Refresh starts enabled only when a folder was opened before and still exists on disk.
        refreshButton.IsEnabled = !string.IsNullOrEmpty(lastPhotoFolder) && Directory.Exists(lastPhotoFolder);
        refreshButton.Margin = new Thickness(0);
        actionsPanel.Children.Add(refreshButton);
        Grid.SetColumn(actionsPanel, 1);
        toolbar.Children.Add(actionsPanel);

        Grid.SetRow(toolbar, 1);
        mainGrid.Children.Add(toolbar);

        // The toolbar row is dropped and its two panels are moved into the header next to the
        // brand label. This leaves two rows, the header and the gallery, which is why bottomGrid
        // goes into row 1.
        mainGrid.Children.Remove(toolbar);
        mainGrid.RowDefinitions.RemoveAt(1);

        actionGrid.Children.Clear();
        actionGrid.ColumnDefinitions.Clear();
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
        actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel brandPanel = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        brandPanel.Children.Add(BrandLabel(124));
        openTopButton.Margin = new Thickness(0, 0, 12, 0);
        brandPanel.Children.Add(openTopButton);

        toolbar.Children.Remove(summaryPanel);
        toolbar.Children.Remove(actionsPanel);
        selectionSummary.Margin = new Thickness(12, 0, 12, 0);
        brandPanel.Children.Add(summaryPanel);

        sorting.Width = 140;
        clearButton.Content = new LucideIcon("x", 16);
        clearButton.ToolTip = "Снять выбор";
        clearButton.Width = 34;
        clearButton.Padding = new Thickness(4);
        refreshButton.Content = new LucideIcon("refresh-cw", 16);
        refreshButton.ToolTip = "Обновить (F5)";
        refreshButton.Width = 34;
        refreshButton.Padding = new Thickness(4);
        brandPanel.Children.Add(actionsPanel);
        actionGrid.Children.Add(brandPanel);

        nextTopButton.Width = 120;
        nextTopButton.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(nextTopButton, 1);
        actionGrid.Children.Add(nextTopButton);
        actionGrid.Margin = new Thickness(0, 0, 0, 8);

        ContentControl photoGallery = new()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        Border photoBorder = AppTheme.Surface(photoGallery);

        Grid bottomGrid = new();
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition());
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottomGrid.Children.Add(photoBorder);
        // The selected-photos panel sits in an auto-width column to the right of the gallery and
        // takes only the width it needs.
        Border reusedSelectedPhotosPanel = CreateSelectedPhotosPanel(true);
        Grid.SetColumn(reusedSelectedPhotosPanel, 1);
        bottomGrid.Children.Add(reusedSelectedPhotosPanel);
        Grid.SetRow(bottomGrid, 1);
        mainGrid.Children.Add(bottomGrid);

        // Virtualization with recycling and item-based scrolling keeps large folders responsive,
        // because only visible rows get containers. Each row item is drawn by PhotoRowElement.
        photoTiles = new ListBox
        {
            Margin = new Thickness(12),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false
        };
        photoTiles.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
        photoTiles.SetValue(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Item);
        photoTiles.SetValue(VirtualizingPanel.VirtualizationModeProperty, VirtualizationMode.Recycling);
        photoTiles.SetValue(ScrollViewer.CanContentScrollProperty, true);
        UiMotion.SmoothScroll(photoTiles, false, true);
        // currentTiles pins this build's ListBox for the local functions below. The two flags
        // belong to this call only, so a rebuild starts with a fresh resize queue and a fresh
        // scroll subscription.
        ListBox currentTiles = photoTiles;
        bool resizeQueued = false;
        bool scrollSubscribed = false;
        currentTiles.Loaded += OnScrollReady;
        photoTiles.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        photoTiles.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        photoTiles.ItemTemplate = new DataTemplate
        {
            VisualTree = new FrameworkElementFactory(typeof(PhotoRowElement))
        };
        photoGallery.Content = photoTiles;
        photoTiles.ItemContainerStyle = new Style(typeof(ListBoxItem))
        {
            Setters =
            {
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(MarginProperty, new Thickness(0)),
                new Setter(BackgroundProperty, Brushes.Transparent),
                new Setter(BorderThicknessProperty, new Thickness(0)),
                new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(FocusableProperty, false),
                new Setter(TemplateProperty, CreatePlainListBoxItemTemplate())
            }
        };
        // Any size change may change how many tile columns fit; the resize is handled later and
        // only once for each burst of events.
        photoTiles.SizeChanged += (_, _) => ScheduleTileResize();

        content.Content = mainGrid;
        // Keys act on the photo under the mouse pointer. Space toggles between 0 and 1 copies,
        // Backspace sets 0, and the digit keys on either keyboard row set that many copies. F5
        // reloads the folder through RunActionAsync.
        mainGrid.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Space:
                    TogglePhotoAtMouse();
                    e.Handled = true;
                    break;
                case Key.Back:
                    RemoveAtMouse();
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    AssignAtMouse(0);
                    e.Handled = true;
                    break;
                case Key.D1:
                case Key.NumPad1:
                    AssignAtMouse(1);
                    e.Handled = true;
                    break;
                case Key.D2:
                case Key.NumPad2:
                    AssignAtMouse(2);
                    e.Handled = true;
                    break;
                case Key.D3:
                case Key.NumPad3:
                    AssignAtMouse(3);
                    e.Handled = true;
                    break;
                case Key.D4:
                case Key.NumPad4:
                    AssignAtMouse(4);
                    e.Handled = true;
                    break;
                case Key.D5:
                case Key.NumPad5:
                    AssignAtMouse(5);
                    e.Handled = true;
                    break;
                case Key.D6:
                case Key.NumPad6:
                    AssignAtMouse(6);
                    e.Handled = true;
                    break;
                case Key.D7:
                case Key.NumPad7:
                    AssignAtMouse(7);
                    e.Handled = true;
                    break;
                case Key.D8:
                case Key.NumPad8:
                    AssignAtMouse(8);
                    e.Handled = true;
                    break;
                case Key.D9:
                case Key.NumPad9:
                    AssignAtMouse(9);
                    e.Handled = true;
                    break;
                case Key.F5:
                    _ = RunActionAsync("Обновить (F5)", RefreshPhotosAsync);
                    e.Handled = true;
                    break;
            }
        };
        mainGrid.Focusable = true;
        // The grid is made focusable and focused so that its KeyDown handler receives keys without
        // the user clicking first.
        mainGrid.Focus();

        RenderPhotoTiles(photoSort);

        // Loaded can fire more than once for the same list, for example when it re-enters the
        // visual tree. The saved offset is restored each time, but the ScrollChanged handler is
        // attached only once. That handler writes galleryScrollOffset only while this list is
        // still the current one, so an old screen cannot overwrite the position of a new one.
        void OnScrollReady(object sender, RoutedEventArgs e)
        {
            ScrollViewer? scrollViewer = UiMotion.FindScrollViewer(currentTiles);
            if (scrollViewer is null)
            {
                return;
            }

            scrollViewer.ScrollToVerticalOffset(galleryScrollOffset);
            if (scrollSubscribed)
            {
                return;
            }

            scrollSubscribed = true;
            scrollViewer.ScrollChanged += (_, _) =>
            {
                if (photoTiles == currentTiles)
                {
                    galleryScrollOffset = scrollViewer.VerticalOffset;
                }
            };
        }

        // Coalesces resize work. The first SizeChanged queues one Background-priority callback and
        // later ones return early until it runs. The callback re-renders only when the column
        // count has changed, for example from 4 to 5, so a resize that keeps 4 columns costs
        // nothing.
        void ScheduleTileResize()
        {
            if (resizeQueued)
            {
                return;
            }

            resizeQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                resizeQueued = false;
                if (photoTiles == currentTiles && GetPhotoColumns() != photoColumns)
                {
                    RenderPhotoTiles(photoSort);
                }
            }));
        }
    }

    /// <summary>
    /// A cancelled dialog returns with the folder and photos unchanged. Otherwise the folder is
    /// stored first, so Refresh and F5 target it, and the screen is rebuilt before loading starts.
    /// </summary>
    private async Task OpenFolderAsync()
    {
        root.IsEnabled = true;
        OpenFolderDialog dialog = new()
        {
            Title = "Папка с фотографиями JPG"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        lastPhotoFolder = dialog.FolderName;
        ShowPhotos();
        await LoadPhotosFromFolderAsync(lastPhotoFolder);
    }

    private async Task RefreshPhotosAsync()
    {
        if (string.IsNullOrEmpty(lastPhotoFolder))
        {
            return;
        }

        await LoadPhotosFromFolderAsync(lastPhotoFolder);
    }

    /// <summary>
    /// Reloads the folder while keeping state where possible. A photo whose size and last-write
    /// time match the previous load keeps its thumbnails, copy count and layout flag. Every other
    /// file is decoded in the background and inserted in sorted position as it completes.
    /// </summary>
    private async Task LoadPhotosFromFolderAsync(string folderPath)
    {
        // Cancelling the previous token stops an earlier load that is still running, so two loads
        // never insert into photos at the same time.
        loadingCancellation?.Cancel();
        loadingCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = loadingCancellation.Token;

        // Only files directly in the folder with a .jpg or .jpeg extension, in any case, are
        // listed. They are sorted by full path with the same current-culture, case-insensitive
        // rule used later for insertion.
        string[] filePaths = Directory.EnumerateFiles(folderPath)
            .Where(path => Path.GetExtension(path).Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                           Path.GetExtension(path).Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // The old state is captured before photos is cleared, keyed by path without regard to
        // case, so a file whose name differs only in case still counts as the same photo.
        var oldData = photos.ToDictionary(
            photo => photo.Path,
            photo => (photo.Copies, photo.ZeroedInLayout, photo.CatalogThumbnail, photo.Thumbnail, photo.FullPreviewLoaded, photo.FileSize, photo.LastWriteUtc),
            StringComparer.OrdinalIgnoreCase);

        int reused = 0;
        int failed = 0;
        int processed = 0;
        // A file needs loading when it is new or its size or write time changed. For example, an
        // edit that changes 2 048 000 bytes to 2 051 300 bytes causes a reload, while an untouched
        // file is reused.
        string[] filesToLoad = filePaths.Where(path =>
        {
            if (!oldData.TryGetValue(path, out var old)) return true;
            FileInfo info = new(path);
            return old.FileSize != info.Length || old.LastWriteUtc != info.LastWriteTimeUtc;
        }).ToArray();

        if (filesToLoad.Length > 0)
        {
            status.Text = $"Загрузка фотографий: 0/{filesToLoad.Length}";
        }
        else
        {
            status.Text = "Обновление списка...";
        }

        photos.Clear();

        foreach (string filePath in filePaths)
        {
            FileInfo info = new(filePath);
            if (oldData.TryGetValue(filePath, out var old) &&
                old.FileSize == info.Length &&
                old.LastWriteUtc == info.LastWriteTimeUtc)
            {
                // A reused photo is a new PhotoItem with the old values copied in. Its
                // CopiesChanged callback re-renders the tiles so counts set by keys or clicks
                // appear at once.
                photos.Add(new PhotoItem
                {
                    Path = filePath,
                    CatalogThumbnail = old.CatalogThumbnail,
                    Thumbnail = old.Thumbnail,
                    FullPreviewLoaded = old.FullPreviewLoaded,
                    FileSize = old.FileSize,
                    LastWriteUtc = old.LastWriteUtc,
                    Copies = old.Copies,
                    ZeroedInLayout = old.ZeroedInLayout,
                    CopiesChanged = _ => RenderPhotoTiles(photoSort)
                });
                reused++;
            }
        }
        // The screen is rebuilt only when reused photos exist; otherwise the first loaded
        // thumbnail triggers the build further down.
        if (photos.Count > 0)
        {
            ShowPhotos();
        }
        // At most five files are read and decoded at the same time.
        SemaphoreSlim semaphore = new(5, 5);

        IEnumerable<Task> loadingTasks = filesToLoad.Select(async path =>
        {
            // The wait is outside the try, so a cancellation before the slot is taken skips the
            // Release in finally, which is correct because nothing was acquired. The exception
            // then reaches the Task.WhenAll catch.
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                using CancellationTokenSource timeoutCts = new(TimeSpan.FromSeconds(10));
                using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                // Decoding runs on the thread pool. The linked token, cancelled by a new load or
                // after ten seconds, is checked only before LoadThumbnail starts. A null result
                // adds nothing and counts as neither loaded nor failed.
                BitmapSource? loadedThumb = await Task.Run(() =>
                {
                    linkedCts.Token.ThrowIfCancellationRequested();
                    return PhotoEngine.LoadThumbnail(path);
                }, linkedCts.Token);

                if (loadedThumb is not null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The check runs again on the UI thread because a newer load may have
                        // cleared photos while this decode was running.
                        if (cancellationToken.IsCancellationRequested) return;
                        // The photo goes before the first entry whose path compares greater. For
                        // example, inserting b.jpg into a.jpg and c.jpg gives index 1, and a path
                        // greater than all the others goes at the end.
                        int insertIndex = photos.Count;
                        for (int index = 0; index < photos.Count; index++)
                        {
                            if (string.Compare(path, photos[index].Path, StringComparison.CurrentCultureIgnoreCase) < 0)
                            {
                                insertIndex = index;
                                break;
                            }
                        }
                        FileInfo info = new(path);
                        photos.Insert(insertIndex, new PhotoItem
                        {
                            Path = path,
                            CatalogThumbnail = loadedThumb,
                            Thumbnail = loadedThumb,
                            FullPreviewLoaded = true,
                            FileSize = info.Length,
                            LastWriteUtc = info.LastWriteTimeUtc,
                            Copies = 0,
                            CopiesChanged = _ => RenderPhotoTiles(photoSort)
                        });
                        // A null photoTiles means no screen exists yet, so the first arriving
                        // photo builds it and later ones only re-render.
                        if (photoTiles is null)
                        {
                            ShowPhotos();
                        }
                        else
                        {
                            RenderPhotoTiles(photoSort);
                        }
                        // The counter is shared by all load tasks. Because this code runs on the
                        // dispatcher, the status shows a steadily rising count such as 3/12.
                        int count = Interlocked.Increment(ref processed);
                        status.Text = $"Загрузка: {count}/{filesToLoad.Length}";
                    });
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception)
            {
                // Any other error, such as an unreadable file, counts as a failure and leaves that
                // file out of the list.
                Interlocked.Increment(ref failed);
                return;
            }
            finally
            {
                semaphore.Release();
            }
        }).ToArray();

        try
        {
            // A load cancelled by a newer one ends quietly here and still writes the final status
            // line below.
            await Task.WhenAll(loadingTasks);
        }
        catch (OperationCanceledException)
        {
        }

        // The wording depends on whether anything was reused. With 10 photos, 7 reused and 1
        // failure, the first form shows those three numbers.
        status.Text = reused > 0
            ? $"Готово: {photos.Count} фото · Переиспользовано: {reused} · Ошибок: {failed}"
            : $"Загружено: {photos.Count} · Ошибок: {failed}";
    }

    /// <summary>
    /// Resets every photo to zero copies and clears the layout flag too, so no photo keeps a zeroed
    /// state for the layout step.
    /// </summary>
    private void ClearSelection()
    {
        foreach (PhotoItem photo in photos)
        {
            photo.Copies = 0;
            photo.ZeroedInLayout = false;
        }

        RenderPhotoTiles(photoSort);
        status.Text = "Выбор снят";
    }

    /// <summary>
    /// Space gives an unselected photo 1 copy and sets any count above zero back to 0. Nothing
    /// happens when no tile is under the mouse.
    /// </summary>
    private void TogglePhotoAtMouse()
    {
        PhotoItem? photo = PhotoAtMouse();
        photo?.SetCopies(photo.Copies > 0 ? 0 : 1);
    }

    private void RemoveAtMouse()
    {
        PhotoAtMouse()?.SetCopies(0);
    }

    /// <summary>
    /// When the hovered photo is selected, every selected photo gets the same count. The list is
    /// copied first because SetCopies triggers a re-render while the loop is running.
    /// </summary>
    private void AssignAtMouse(int copies)
    {
        PhotoItem? photo = PhotoAtMouse();
        if (photo is null)
        {
            return;
        }

        foreach (PhotoItem target in photo.Selected ? photos.Where(item => item.Selected).ToList() : [photo])
        {
            target.SetCopies(copies);
        }
    }

    /// <summary>
    /// Hit-tests at the mouse position and walks up the visual tree to the first Border whose Tag
    /// is a PhotoItem, which is how a tile carries its photo. The result is null when the pointer
    /// is over no tile.
    /// </summary>
    private PhotoItem? PhotoAtMouse()
    {
        if (photoTiles is null)
        {
            return null;
        }

        DependencyObject? current = VisualTreeHelper.HitTest(photoTiles, Mouse.GetPosition(photoTiles))?.VisualHit;
        while (current != null)
        {
            if (current is Border { Tag: PhotoItem photo })
            {
                return photo;
            }
            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Index 1 sorts names descending. Index 2 sorts newest write time first, with ties broken by
    /// ascending name. Index 0 and any other value sort names ascending. Only the file name is
    /// compared, not the folder path.
    /// </summary>
    private IEnumerable<PhotoItem> OrderedPhotos()
    {
        return photoSort switch
        {
            1 => photos.OrderByDescending(photo => Path.GetFileName(photo.Path), PhotoNameComparer),
            2 => photos.OrderByDescending(photo => photo.LastWriteUtc).ThenBy(photo => Path.GetFileName(photo.Path), PhotoNameComparer),
            _ => photos.OrderBy(photo => Path.GetFileName(photo.Path), PhotoNameComparer)
        };
    }
}
