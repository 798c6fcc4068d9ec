/*
 * Builds a maximized photo viewer window and lays photo copies out onto print sheets cut from a
 * frame template. The viewer keeps its own ordered photo list, current index and zoom factor in
 * locals captured by event handlers, and a single LoadIndex routine refreshes the shown image,
 * name and counter. The sheet layout shares window state (sheets, orderedCopies, activeTemplate,
 * hasManualPlacement) across methods: BuildSheets turns each photo's copy count into a list of
 * copy objects, and UpdateLayoutCopies either reflows everything through ReflowOrder or keeps
 * manual placements and fills only the gaps. ApplyFrameTemplate re-runs the reflow against the
 * active template and refreshes tiles, fields and the status line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns an unshown window owned by this one, or null when feature access is refused or the
    /// selected photo is not in OrderedPhotos; the caller is expected to show it. The parameter
    /// selected is reassigned later as the user navigates, so handlers always act on the photo
    /// currently on screen.
    /// </summary>
    async Task<Window?> CreatePhotoViewerAsync(PhotoItem selected)
    {
        if (!CheckFeatureAccess())
        {
            return null;
        }

        await EnsurePreviewLoadedAsync(selected);
        var ordered = OrderedPhotos().ToList();
        // A photo missing from the ordered list gives -1, which ends the method before any UI is
        // built.
        var index = ordered.IndexOf(selected);
        if (index < 0 || ordered.Count == 0)
        {
            return null;
        }

        var grid = new Grid
        {
            Margin = new Thickness(12, 10, 12, 12),
            Background = AppTheme.WindowBackground
        };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var viewerHost = new Grid();
        bool isDragging = false;
        Point? dragStart = default;
        Point? scrollStart = default;

        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Background = Brushes.Transparent
        };

        var viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        var image = new Image();
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.Fant);

        // Shared by the resize, button and Ctrl+wheel handlers; the image area is limited to the
        // viewport size times this factor, so 1.0 fits the photo to the visible area.
        double zoom = 1.0;
        
        scrollViewer.HorizontalContentAlignment = HorizontalAlignment.Center;
        scrollViewer.VerticalContentAlignment = VerticalAlignment.Center;
        
        scrollViewer.SizeChanged += (_, _) =>
        {
            // The larger of viewport and actual size is used because the viewport can still be
            // zero before layout; when both are zero the limit is set to 0 rather than a negative
            // or undefined size.
            var vW = Math.Max(scrollViewer.ViewportWidth, scrollViewer.ActualWidth);
            var vH = Math.Max(scrollViewer.ViewportHeight, scrollViewer.ActualHeight);
            viewbox.MaxWidth = vW > 0 ? vW * zoom : 0;
            viewbox.MaxHeight = vH > 0 ? vH * zoom : 0;
            // Clearing any fixed size back to NaN (auto) leaves MaxWidth and MaxHeight as the only
            // limits, so the Viewbox rescales with the window.
            viewbox.Width = double.NaN;
            viewbox.Height = double.NaN;
        };
        
        // Applies the same limits once the control is first laid out, so the initial zoom takes
        // effect before any resize happens.
        scrollViewer.Loaded += (_, _) =>
        {
            var vW = Math.Max(scrollViewer.ViewportWidth, scrollViewer.ActualWidth);
            var vH = Math.Max(scrollViewer.ViewportHeight, scrollViewer.ActualHeight);
            viewbox.MaxWidth = vW > 0 ? vW * zoom : 0;
            viewbox.MaxHeight = vH > 0 ? vH * zoom : 0;
        };

        viewbox.Child = image;
        scrollViewer.Content = viewbox;
        viewerHost.Children.Add(scrollViewer);
        var imageFrame = AppTheme.Surface(viewerHost);
        imageFrame.Background = AppTheme.InsetBackground;
        imageFrame.Margin = new Thickness(0, 10, 0, 10);
        Grid.SetRow(imageFrame, 1);
        grid.Children.Add(imageFrame);

        var topBar = new Border { Background = Brushes.Transparent };
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        var closeViewer = new Button { Content = "← Назад", Height = 38, Margin = new Thickness(0) };
        LucideIcons.Apply(closeViewer);
        headerGrid.Children.Add(closeViewer);
        
        var fileNameText = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var counterBadge = new Border
        {
            Background = AppTheme.RaisedBackground,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock
            {
                FontSize = 12,
                Foreground = AppTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
   
        // Despite its name and label, this button removes the current photo through
        // DeleteSelectedPhotosAsync; see its Click handler below.
        var deleteViewer = new Button 
        { 
            Content = "Штамп", 
            Height = 36, 
            MinWidth = 100, 
            Padding = new Thickness(16, 0, 16, 0), 
            Margin = new Thickness(20, 0, 0, 0), 
            HorizontalAlignment = HorizontalAlignment.Right
        };
        LucideIcons.Apply(deleteViewer);
        
        Grid.SetColumn(fileNameText, 1);
        headerGrid.Children.Add(fileNameText);
        var rightActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        counterBadge.VerticalAlignment = VerticalAlignment.Center;
        deleteViewer.Margin = new Thickness(0);
        rightActions.Children.Add(counterBadge);
        rightActions.Children.Add(deleteViewer);
        Grid.SetColumn(rightActions, 2);
        headerGrid.Children.Add(rightActions);
        topBar.Child = headerGrid;
        grid.Children.Add(topBar);

        var bottomBar = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        
        var bottomGrid = new Grid();
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bottomGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        
        var leftNav = new Button { Content = "← Предыдущая", Height = 44, MinWidth = 120, Padding = new Thickness(20, 0, 20, 0), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0) };
        LucideIcons.Apply(leftNav);
        leftNav.Width = 180;
        leftNav.HorizontalAlignment = HorizontalAlignment.Left;
        leftNav.Margin = new Thickness(0);
        Grid.SetColumn(leftNav, 0);
        bottomGrid.Children.Add(leftNav);
        
        var scaleControlPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        
        var minusButton = new Button { Content = "−", Width = 44, Height = 44, FontSize = 22, Padding = new Thickness(0), Margin = new Thickness(0, 0, 12, 0) };
        LucideIcons.Apply(minusButton);
        var countText = new TextBlock
        {
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Foreground = AppTheme.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 36,
            TextAlignment = TextAlignment.Center
        };
        var countBadge = new Border
        {
            Background = AppTheme.RaisedBackground,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(0, 0, 0, 0),
            Child = countText
        };
        var plusButton = new Button { Content = "+", Width = 44, Height = 44, FontSize = 22, Padding = new Thickness(0), Margin = new Thickness(12, 0, 0, 0) };
        LucideIcons.Apply(plusButton);

        scaleControlPanel.Children.Add(minusButton);
        scaleControlPanel.Children.Add(countBadge);
        scaleControlPanel.Children.Add(plusButton);
        Grid.SetColumn(scaleControlPanel, 1);
        bottomGrid.Children.Add(scaleControlPanel);
        
        var rightNav = new Button { Content = "Следующая →", Height = 44, MinWidth = 120, Padding = new Thickness(20, 0, 20, 0), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 10, 0) };
        LucideIcons.Apply(rightNav);
        rightNav.Width = 180;
        rightNav.HorizontalAlignment = HorizontalAlignment.Right;
        rightNav.Margin = new Thickness(0);
        Grid.SetColumn(rightNav, 2);
        bottomGrid.Children.Add(rightNav);
        
        bottomBar.Child = bottomGrid;
        Grid.SetRow(bottomBar, 2);
        grid.Children.Add(bottomBar);

        // Indexes outside 0..Count-1 are ignored, so Previous on the first photo and Next on the
        // last do nothing instead of wrapping. A new TextBlock replaces the counter badge's child
        // each time, giving text such as "3 из 7" for index 2 of 7 photos.
        void LoadIndex(int next)
        {
            if (next < 0 || next >= ordered.Count)
            {
                return;
            }

            selected = ordered[next];
            index = next;
            fileNameText.Text = selected.FileName;
            LoadPreview(image, selected);
            counterBadge.Child = new TextBlock 
            { 
                Text = $"{index + 1} из {ordered.Count}",
                FontSize = 12,
                Foreground = AppTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        var viewer = new Window
        {
            Owner = this,
            WindowState = WindowState.Maximized,
            Background = AppTheme.WindowBackground,
            FontFamily = AppTheme.Font,
            FontSize = 13,
            MinWidth = 900,
            MinHeight = 480,
            UseLayoutRounding = true,
            Content = grid
        };
        AppTheme.StyleTitleBar(viewer);
        closeViewer.Click += (_, _) => viewer.Close();
        deleteViewer.Click += async (_, _) =>
        {
            // After removal the same index points at the following photo, clamped to the new last
            // item: with 5 photos and index 4, the list shrinks to 4 and LoadIndex(3) shows the
            // new last one; removing the only photo closes the viewer.
            await DeleteSelectedPhotosAsync([selected]);
            ordered.Remove(selected);
            if (ordered.Count == 0)
            {
                viewer.Close();
            }
            else
            {
                LoadIndex(Math.Min(index, ordered.Count - 1));
            }
        };
        minusButton.Click += (_, _) =>
        {
            // The limit is checked before the 0.3 step, so zoom can end somewhat below 0.7;
            // starting from 1.0 the sequence is about 0.7, then about 0.4, after which the guard
            // stops further steps.
            if (zoom > 0.7)
            {
                zoom -= 0.3;
                var vW = Math.Max(scrollViewer.ViewportWidth, scrollViewer.ActualWidth);
                var vH = Math.Max(scrollViewer.ViewportHeight, scrollViewer.ActualHeight);
                viewbox.MaxWidth = vW * zoom;
                viewbox.MaxHeight = vH * zoom;
            }
        };
        plusButton.Click += (_, _) =>
        {
            // Likewise the upper check runs before adding, so from 1.0 the steps go 1.3, 1.6 … 2.8
            // and then about 3.1, slightly above 3.0.
            if (zoom < 3.0)
            {
                zoom += 0.3;
                var vW = Math.Max(scrollViewer.ViewportWidth, scrollViewer.ActualWidth);
                var vH = Math.Max(scrollViewer.ViewportHeight, scrollViewer.ActualHeight);
                viewbox.MaxWidth = vW * zoom;
                viewbox.MaxHeight = vH * zoom;
            }
        };
        leftNav.Click += (_, _) => LoadIndex(index - 1);
        rightNav.Click += (_, _) => LoadIndex(index + 1);

        // Handled on the window's preview event so Ctrl+wheel zooms in 0.2 steps with the same
        // limits as the buttons; marking it handled keeps the ScrollViewer from also scrolling,
        // while a wheel without Ctrl passes through and scrolls normally.
        viewer.PreviewMouseWheel += (_, e) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                {
                    if (zoom < 3.0)
                    {
                        zoom += 0.2;
                        var vW = Math.Max(scrollViewer.ViewportWidth, scrollViewer.ActualWidth);
                        var vH = Math.Max(scrollViewer.ViewportHeight, scrollViewer.ActualHeight);
                        viewbox.MaxWidth = vW * zoom;
                        viewbox.MaxHeight = vH * zoom;
                    }
                }
                else
                {
                    if (zoom > 0.7)
                    {
                        zoom -= 0.2;
                        var vW = Math.Max(scrollViewer.ViewportWidth, scrollViewer.ActualWidth);
                        var vH = Math.Max(scrollViewer.ViewportHeight, scrollViewer.ActualHeight);
                        viewbox.MaxWidth = vW * zoom;
                        viewbox.MaxHeight = vH * zoom;
                    }
                }
                e.Handled = true;
            }
        };

        // Dragging pans the zoomed image: the press point and the scroll offsets at that moment
        // are saved, and the mouse is captured so moves keep arriving while the button is held.
        scrollViewer.MouseDown += (_, e) =>
        {
            isDragging = true;
            dragStart = e.GetPosition(scrollViewer);
            scrollStart = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            scrollViewer.CaptureMouse();
            e.Handled = true;
        };
        scrollViewer.MouseMove += (_, e) =>
        {
            if (isDragging && dragStart is { } start && scrollStart is { } origin)
            {
                var current = e.GetPosition(scrollViewer);
                // The offset moves opposite to the pointer, so dragging 50 pixels right lowers the
                // horizontal offset by 50 and the image follows the hand.
                var dx = start.X - current.X;
                var dy = start.Y - current.Y;
                scrollViewer.ScrollToHorizontalOffset(origin.X + dx);
                scrollViewer.ScrollToVerticalOffset(origin.Y + dy);
            }
        };
        // Releasing the button or leaving the control both end the drag and release capture, so a
        // later move without a press does not scroll.
        scrollViewer.MouseUp += (_, _) =>
        {
            isDragging = false;
            scrollViewer.ReleaseMouseCapture();
        };
        scrollViewer.MouseLeave += (_, _) =>
        {
            isDragging = false;
            scrollViewer.ReleaseMouseCapture();
        };

        // Left and Right arrows navigate with the same bounds as the buttons, and Escape closes
        // the viewer.
        viewer.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left)
            {
                LoadIndex(index - 1);
            }
            else if (e.Key == Key.Right)
            {
                LoadIndex(index + 1);
            }
            else if (e.Key == Key.Escape)
            {
                viewer.Close();
            }
        };

        // Fills the name, image and counter for the starting photo before the window is returned.
        LoadIndex(index);
        return viewer;
    }

    /// <summary>
    /// Lazily yields the copies placed in sheet cells, in sheet order and then cell order, skipping
    /// empty cells; callers that store the result materialize it at once.
    /// </summary>
    IEnumerable<PhotoCopy> AllCopies() => sheets
        .SelectMany(sheet => sheet.Cells)
        .Where(cell => cell.Photo is not null)
        .Select(cell => cell.Photo!);

    /// <summary>
    /// Turns each photo's copy count into a list of copy objects and redoes the layout only when
    /// that list differs from the current one; it throws when no photo has any copies.
    /// </summary>
    void BuildSheets()
    {
        if (!CheckFeatureAccess())
        {
            return;
        }

        if (photos.Sum(photo => photo.Copies) == 0)
        {
            throw new InvalidOperationException("Выбери фотографии.");
        }

        layoutPhotoEntries.Clear();
        // Copies already on sheets are queued per source path, ignoring case, so existing copy
        // objects are reused in their placed order and their manual positions can survive.
        var remainingBySource = AllCopies()
            .GroupBy(photo => photo.Source.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => new Queue<PhotoCopy>(group),
                StringComparer.OrdinalIgnoreCase);

        var copies = new List<PhotoCopy>();
        foreach (var photo in OrderedPhotos())
        {
            remainingBySource.TryGetValue(photo.Path, out var remaining);
            for (var index = 0; index < photo.Copies; index++)
            {
                // Reuses a placed copy while the queue has any, otherwise creates a new one: a
                // photo with 3 copies and 2 already placed keeps those 2 and gets 1 new copy.
                // Placed copies beyond a photo's current count are not carried over.
                copies.Add(remaining is { Count: > 0 } ? remaining.Dequeue() : new PhotoCopy { Source = photo });
            }
        }

        // Compares by reference, so the layout is kept only when the same copy objects appear in
        // the same order.
        var sameOrder = copies.Count == orderedCopies.Count &&
                        copies.Zip(orderedCopies).All(pair => ReferenceEquals(pair.First, pair.Second));

        activeTemplate ??= templates[0];
        if (!sameOrder)
        {
            UpdateLayoutCopies(copies);
        }

        // The layout view is shown whether or not the copy list changed.
        ShowLayout();
    }

    /// <summary>
    /// Without manual placement the whole layout is rebuilt in the given order. With manual
    /// placement, copies still present stay in their cells, cells holding removed copies are
    /// emptied, and new copies fill the empty cells.
    /// </summary>
    void UpdateLayoutCopies(List<PhotoCopy> copies)
    {
        if (!hasManualPlacement)
        {
            orderedCopies.Clear();
            orderedCopies.AddRange(copies);
            ReflowOrder();
            return;
        }

        var copySet = copies.ToHashSet();
        var emptyCells = new Queue<FrameCell>();
        foreach (var cell in sheets.SelectMany(sheet => sheet.Cells))
        {
            // Removing from the set marks a copy as placed, so a copy seen in a second cell fails
            // the removal and that cell is emptied too.
            if (cell.Photo is not { } photoCopy || !copySet.Remove(photoCopy))
            {
                cell.Photo = null;
                emptyCells.Enqueue(cell);
            }
        }

        // Only copies not yet placed remain in the set; they fill empty cells in sheet and cell
        // order, and a new sheet from the active template is added whenever the empty cells run
        // out.
        foreach (var copy in copies.Where(copySet.Contains))
        {
            if (emptyCells.Count == 0)
            {
                var sheet = CreateLayoutSheet(activeTemplate ?? templates[0]);
                sheets.Add(sheet);
                foreach (var cell in sheet.Cells)
                {
                    emptyCells.Enqueue(cell);
                }
            }

            emptyCells.Dequeue().Photo = copy;
        }

        // With copies present, sheets left fully empty are dropped; with no copies, only the first
        // sheet is kept so at least one sheet remains when there was one.
        if (copies.Count > 0)
        {
            sheets.RemoveAll(sheet => sheet.Cells.All(cell => cell.Photo is null));
        }
        else if (sheets.Count > 1)
        {
            sheets.RemoveRange(1, sheets.Count - 1);
        }

        // orderedCopies is rebuilt from the sheets, so it follows the placement order rather than
        // the input list order.
        orderedCopies.Clear();
        orderedCopies.AddRange(AllCopies());
        RefreshSheetList();
    }

    /// <summary>
    /// Orders cells top to bottom and then left to right: cells at (0,0), (100,0) and (0,50) are
    /// filled as (0,0), (100,0), (0,50).
    /// </summary>
    static PrintSheet CreateLayoutSheet(FrameTemplate template)
    {
        var sheet = PrintSheet.FromTemplate(template);
        sheet.Cells = [.. sheet.Cells.OrderBy(cell => cell.Y).ThenBy(cell => cell.X)];
        return sheet;
    }

    /// <summary>
    /// Discards every placement and pours orderedCopies into fresh sheets of the active template in
    /// sequence; it throws when the template has no cells, which would otherwise never use up the
    /// copies.
    /// </summary>
    void ReflowOrder()
    {
        var template = activeTemplate ?? templates[0];
        if (template.Cells.Count == 0)
        {
            throw new InvalidOperationException("В рамке нет ячеек.");
        }

        hasManualPlacement = false;
        layoutAutoFit = true;
        sheets.Clear();
        var next = 0;
        // The do-while always adds at least one sheet, even for no copies. With 5 copies and a
        // 4-cell template, the first sheet gets 4, the second gets 1 and keeps 3 empty cells.
        do
        {
            var sheet = CreateLayoutSheet(template);
            foreach (var cell in sheet.Cells)
            {
                if (next >= orderedCopies.Count)
                {
                    break;
                }

                cell.Photo = orderedCopies[next++];
            }

            sheets.Add(sheet);
        } while (next < orderedCopies.Count);

        // The first sheet becomes the current one after every reflow, whatever was selected
        // before.
        currentSheet = sheets[0];
        RefreshSheetList();
    }

    /// <summary>
    /// Re-lays every copy onto sheets of the active template and refreshes the display; it does
    /// nothing when no template is chosen.
    /// </summary>
    void ApplyFrameTemplate()
    {
        if (activeTemplate is null)
        {
            return;
        }

        // When no order is stored yet, the copies already on the sheets are taken as the order, so
        // switching templates keeps them.
        if (orderedCopies.Count == 0)
        {
            orderedCopies.AddRange(AllCopies());
        }

        ReflowOrder();
        RenderFrameTiles();
        UpdatePhotoFields();
        // The status shows the template name and sheet count, such as "Name · 2 листов".
        status.Text = $"{activeTemplate.Name} · {sheets.Count} листов";
    }
}
