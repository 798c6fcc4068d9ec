/*
 * Builds the window's layout screen and keeps it in sync with the list of print sheets. ShowLayout
 * assembles three areas. On the left, a tabbed area switches between the sheet list and the frame
 * template tiles. In the middle sits a scrollable sheet surface with zoom, rotate and
 * previous/next controls. On the right is a settings column for the selected photo's scale, crop,
 * position and angle. The methods share state through fields: sheets, currentSheet, layoutSurface,
 * layoutAutoFit and the updatingPhotoControls guard. RefreshSheetList keeps currentSheet pointing
 * at an existing sheet and pushes it to the surface. The Commit and Update methods pass values
 * between the text fields, the slider and the selected PhotoCopy.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    private void ShowLayout()
    {
        // When the access check fails, nothing is built and the current content stays on screen.
        if (!CheckFeatureAccess()) return;
        // Reads the scroll offsets of the previous host before layoutHost is replaced further
        // down; both are zero on the first visit. The view gets the new host's Loaded handler
        // below.
        var view = new LayoutView { window = this, horizontalOffset = layoutHost?.HorizontalOffset ?? 0d, verticalOffset = layoutHost?.VerticalOffset ?? 0d };
        LeaveColorScreen();
        SetWorkspaceHeader("Макет");
        // Returns the outer grid and hands out the settings stack and the preview slot as out
        // parameters. 248 is the fixed width of the settings column.
        var root = ScreenWithBottomButton("Фотография", out var settings, out var preview, "Печатать…", PrintAsync, 248,
            "Сохранить с ЦК", ExportAdjustedPhotosAsync,
            OpenPrintSettingsAsync);
        // Removes the preview frame's fill and border, so the nested left and right panels draw
        // their own surfaces.
        if (preview.Parent is Border previewBorder) { previewBorder.Background = Brushes.Transparent; previewBorder.BorderThickness = new(0); }

        var screen = new Grid();
        screen.ColumnDefinitions.Add(new() { Width = new GridLength(200) });
        screen.ColumnDefinitions.Add(new());

        var left = new Grid();
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.RowDefinitions.Add(new() { Height = new(180) });
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });
        left.RowDefinitions.Add(new() { Height = GridLength.Auto });

        var sheetsLabel = SectionLabel("ЛИСТЫ"); sheetsLabel.Margin = new(14, 12, 14, 6);
        left.Children.Add(sheetsLabel);
        // A WPF element can have only one parent, so the shared sheetList is taken out of whatever
        // screen held it before. The same applies to every Detach call below.
        Detach(sheetList); sheetList.Background = Brushes.Transparent; sheetList.BorderThickness = new(0);
        UiMotion.SmoothScroll(sheetList, horizontal: false);
        ScrollViewer.SetHorizontalScrollBarVisibility(sheetList, ScrollBarVisibility.Disabled);
        sheetList.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Unsubscribes before subscribing, so repeated visits to this screen never attach the
        // handler twice.
        sheetList.SelectionChanged -= SheetSelectionChanged;
        sheetList.SelectionChanged += SheetSelectionChanged;
        Grid.SetRow(sheetList, 1); left.Children.Add(sheetList);
        var framesLabel = SectionLabel("РАМКИ"); framesLabel.Margin = new(14, 12, 14, 6);
        Grid.SetRow(framesLabel, 2); left.Children.Add(framesLabel);
        Detach(frameTiles);
        var framesScroll = new ScrollViewer
        {
            Content = frameTiles,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        UiMotion.SmoothScroll(framesScroll, horizontal: false);
        // Registers MoveFrameTemplate as the reorder callback for the frame tiles hosted in
        // framesScroll.
        ListReorder.Enable<FrameTemplate>(framesScroll, MoveFrameTemplate);
        Grid.SetRow(framesScroll, 3); left.Children.Add(framesScroll);
        var frameActions = Button("Действия", ShowFrameActionsMenu);
        // Stored in a field so ShowFrameLibrary can show or hide it together with the frames tab.
        frameActionsButton = frameActions;
        frameActions.Margin = new(8, 8, 8, 10);
        Grid.SetRow(frameActions, 4); left.Children.Add(frameActions);
        var back = Button("← Назад", ShowPhotos); back.Margin = new(10, 4, 10, 10);
        Grid.SetRow(back, 5); left.Children.Add(back);
        // The left grid is reduced to three rows: the tab switcher, one list area shared by
        // sheetList and framesScroll, and the actions button. framesScroll, frameActions and the
        // sheetList handler created above carry over.
        left.Children.Clear();
        left.RowDefinitions.Clear();
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // ShowFrameLibrary finds this switcher as the first Grid child of the left grid, so it
        // must stay the only Grid added there.
        var switcher = new Grid { Margin = new Thickness(8) };
        switcher.ColumnDefinitions.Add(new ColumnDefinition());
        switcher.ColumnDefinitions.Add(new ColumnDefinition());
        var sheetsTab = new Button { Content = "Листы", Margin = new Thickness(0, 0, 4, 0) };
        var framesTab = new Button { Content = "Рамки", Margin = new Thickness(4, 0, 0, 0) };
        sheetsTab.Click += (_, _) => ShowFrameLibrary(false);
        framesTab.Click += (_, _) => ShowFrameLibrary(true);
        switcher.Children.Add(sheetsTab);
        Grid.SetColumn(framesTab, 1);
        switcher.Children.Add(framesTab);
        left.Children.Add(switcher);
        // The sheet list and the frames scroller share row 1. ShowFrameLibrary collapses whichever
        // one is not active.
        Grid.SetRow(sheetList, 1);
        left.Children.Add(sheetList);
        Grid.SetRow(framesScroll, 1);
        left.Children.Add(framesScroll);
        Grid.SetRow(frameActions, 2);
        left.Children.Add(frameActions);
        // Reopens whichever tab was active the last time this screen was shown.
        ShowFrameLibrary(showFrameLibrary);
        var leftPanel = AppTheme.Surface(left); leftPanel.Margin = new(0, 0, 12, 0); screen.Children.Add(leftPanel);

        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition());
        var rightSurface = new Grid();
        rightSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightSurface.RowDefinitions.Add(new RowDefinition());
        rightSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var viewTools = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(8) };
        // The zoom steps are not exact inverses: 0.85 × 1.18 ≈ 1.003, so an out-and-in pair drifts
        // slightly upward.
        var minus = Button("−", () => ZoomSurface(layoutSurface, 0.85));
        var plus = Button("+", () => ZoomSurface(layoutSurface, 1.18));
        minus.ToolTip = "Уменьшить масштаб";
        plus.ToolTip = "Увеличить масштаб";
        var fit = Button("Вписать лист", FitLayoutSheet);
        var rotateRight = Button("↻", () => layoutSurface.RotateSheetBy(90d));
        var rotateLeft = Button("↺", () => layoutSurface.RotateSheetBy(-90d));
        minus.Width = plus.Width = rotateRight.Width = rotateLeft.Width = 35;
        minus.Margin = plus.Margin = fit.Margin = rotateRight.Margin = new Thickness(0, 0, 6, 0);
        rotateLeft.Margin = new Thickness(0);
        viewTools.Children.Add(minus);
        viewTools.Children.Add(plus);
        viewTools.Children.Add(fit);
        viewTools.Children.Add(rotateRight);
        viewTools.Children.Add(rotateLeft);
        rightSurface.Children.Add(viewTools);

        // A fresh ScrollViewer is made on each visit. SurfaceHost first detaches layoutSurface
        // from the old one.
        layoutHost = SurfaceHost(layoutSurface);
        layoutHost.Background = Brushes.Transparent;
        layoutHost.HorizontalContentAlignment = HorizontalAlignment.Center;
        layoutHost.VerticalContentAlignment = VerticalAlignment.Center;
        Grid.SetRow(layoutHost, 1); rightSurface.Children.Add(layoutHost);

        var nav = new Grid { Margin = new(12, 4, 12, 12) };
        nav.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new());
        nav.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // These buttons only change the list selection, so the actual sheet switch runs through
        // SheetSelectionChanged.
        previousSheetButton = Button("←", () => MoveBySelection(-1));
        nextSheetButton = Button("→", () => MoveBySelection(1));
        previousSheetButton.ToolTip = "Предыдущий лист";
        nextSheetButton.ToolTip = "Следующий лист";
        AutomationProperties.SetName(previousSheetButton, "Предыдущий лист");
        AutomationProperties.SetName(nextSheetButton, "Следующий лист");
        previousSheetButton.Width = nextSheetButton.Width = 80;
        // The text is filled in by UpdateSheetPosition, for example "2 из 5".
        sheetPosition = new() { Foreground = AppTheme.TextSecondary, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        nav.Children.Add(previousSheetButton);
        Grid.SetColumn(sheetPosition, 1);
        nav.Children.Add(sheetPosition);
        Grid.SetColumn(nextSheetButton, 2);
        nav.Children.Add(nextSheetButton);
        Grid.SetRow(nav, 2);
        rightSurface.Children.Add(nav);

        var rightPanel = AppTheme.Surface(rightSurface); rightPanel.Background = AppTheme.InsetBackground; right.Children.Add(rightPanel);

        // The sheet view takes the remaining width, and the selected-photos panel sizes to its own
        // content.
        right.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        right.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var selectedPhotos = CreateSelectedPhotosPanel(false);
        Grid.SetColumn(selectedPhotos, 1);
        right.Children.Add(selectedPhotos);

        Grid.SetColumn(right, 1);
        screen.Children.Add(right);
        preview.Content = screen;

        Detach(selectedInfo);
        var scaleLabel = SectionLabel("МАСШТАБ");
        scaleLabel.Margin = new(0, 0, 0, 5);
        settings.Children.Add(scaleLabel);
        // The existing scale controls are moved into this screen's settings column rather than
        // recreated.
        Detach(photoScale); settings.Children.Add(photoScale); Detach(photoZoom); settings.Children.Add(photoZoom);
        settings.Children.Add(SectionLabel("КАДРИРОВАНИЕ"));
        // Starts with three columns. The 46 px middle gap is removed further down.
        var turn90Modes = new Grid();
        turn90Modes.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        turn90Modes.ColumnDefinitions.Add(new() { Width = new GridLength(46) });
        turn90Modes.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var rotateMinus = Button("↶ 90°", view.RotateLeft);
        var rotatePlus = Button("↷ 90°", view.RotateRight);
        turn90Modes.Children.Add(rotateMinus);
        Grid.SetColumn(rotatePlus, 2);
        turn90Modes.Children.Add(rotatePlus);
        settings.Children.Add(turn90Modes);
        settings.Children.Add(Button("Вписать / заполнить", view.ToggleFill));

        var movePad = new Grid { Margin = new(0, 12, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };
        movePad.RowDefinitions.Add(new() { Height = GridLength.Auto });
        movePad.RowDefinitions.Add(new() { Height = GridLength.Auto });
        movePad.RowDefinitions.Add(new() { Height = GridLength.Auto });
        movePad.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        movePad.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        movePad.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var moveUp = Button("▲", view.MoveUp);
        moveUp.Width = 40; moveUp.Height = 40; moveUp.Margin = new(0, 0, 4, 0);
        Grid.SetRow(moveUp, 0); Grid.SetColumn(moveUp, 1); movePad.Children.Add(moveUp);
        var moveLeft = Button("◄", view.MoveLeft);
        moveLeft.Width = 40; moveLeft.Height = 40; moveLeft.Margin = new(0, 4, 4, 4);
        Grid.SetRow(moveLeft, 1); Grid.SetColumn(moveLeft, 0); movePad.Children.Add(moveLeft);
        var center = Button("⊙", view.ResetOffset);
        center.Width = 40; center.Height = 40; center.Margin = new(0, 4, 4, 4);
        Grid.SetRow(center, 1); Grid.SetColumn(center, 1); movePad.Children.Add(center);
        var moveRight = Button("►", view.MoveRight);
        moveRight.Width = 40; moveRight.Height = 40; moveRight.Margin = new(0, 4, 0, 4);
        Grid.SetRow(moveRight, 1); Grid.SetColumn(moveRight, 2); movePad.Children.Add(moveRight);
        var moveDown = Button("▼", view.MoveDown);
        moveDown.Width = 40; moveDown.Height = 40; moveDown.Margin = new(0, 0, 4, 0);
        Grid.SetRow(moveDown, 2); Grid.SetColumn(moveDown, 1); movePad.Children.Add(moveDown);
        // At this point settings holds six children: the scale label, photoScale, photoZoom, the
        // crop label, turn90Modes and the fill button. So moveIndex is 4, the position of
        // turn90Modes, and the move buttons are inserted just above it.
        int moveIndex = settings.Children.Count - 2;
        // Releases the five buttons from movePad so they can be given a new parent in the one-row
        // UniformGrid.
        movePad.Children.Clear();
        var moveButtons = new UniformGrid { Rows = 1, Columns = 5, Margin = new(0, 8, 0, 8) };
        foreach (var button in new[] { moveLeft, moveUp, center, moveDown, moveRight })
        {
            // NaN means automatic width, so each button fills its equal UniformGrid cell.
            button.Width = double.NaN;
            button.Height = 34;
            button.Margin = new(2, 0, 2, 0);
            moveButtons.Children.Add(button);
        }
        settings.Children.Insert(moveIndex, moveButtons);

        AddField(settings, "Угол, °", photoAngle);
        Detach(photoAngleSlider); settings.Children.Add(photoAngleSlider);
        // After the gap column is removed, rotatePlus would point past the last column. Moving it
        // to column 1 gives two equal halves.
        turn90Modes.ColumnDefinitions.RemoveAt(1);
        Grid.SetColumn(rotatePlus, 1);
        var turnScope = new Grid
        {
            Margin = new(0, 8, 0, 4),
            ToolTip = "К каким фотографиям применяются кнопки поворота на 90°"
        };
        turnScope.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        turnScope.ColumnDefinitions.Add(new ColumnDefinition());

        // The click actions are empty on purpose. Their behaviour comes from the view handlers
        // wired below, and SetRotateMode(false) sets the initial scope.
        var singlePhoto = Button("Выбранное фото", () => { });
        var wholeSheet = Button("Весь лист", () => { });
        foreach (var button in new[] { singlePhoto, wholeSheet })
        {
            button.FontSize = 11;
            button.Padding = new(6, 7, 6, 7);
            button.Margin = new(0);
        }
        singlePhoto.Margin = new(0, 0, 4, 0);
        view.singlePhoto = singlePhoto; view.wholeSheet = wholeSheet;
        singlePhoto.Click += view.OnSinglePhotoClick; wholeSheet.Click += view.OnWholeSheetClick; view.SetRotateMode(false);
        turnScope.Children.Add(singlePhoto);
        Grid.SetColumn(wholeSheet, 1);
        turnScope.Children.Add(wholeSheet);
        // Placed directly above the 90° buttons it controls. The final order is: move buttons,
        // scope choice, 90° buttons, fill toggle, angle field, slider.
        settings.Children.Insert(settings.Children.IndexOf(turn90Modes), turnScope);

        content.Content = root;
        // Fills the tiles, the sheet list and the photo fields only after the screen is in place.
        // RefreshSheetList may also run FitLayoutSheet, which needs layoutHost to be set.
        RenderFrameTiles();
        RefreshSheetList();
        UpdatePhotoFields();
        // The saved scroll offsets are restored only once the new host has loaded.
        layoutHost.Loaded += view.RestoreLayoutView;
        status.Text = $"{AllCopies().Count()} фото · {sheets.Count} листов";
    }
    /// <summary>
    /// Limits panning so the photo can move only by its overflow beyond the cell. Fill covers the
    /// cell (larger ratio) and fit fits inside it (smaller ratio), then Zoom is applied. Only the
    /// thumbnail's aspect ratio affects the result. Example: a 100×150 cell with a 400×300
    /// thumbnail, Fill, zoom 1, gives scale 0.5 and a 200×150 image, so maxX = 50 and maxY = 0. At
    /// 90° the image is 150×200, so both limits are 25.
    /// </summary>
    internal void ClampPhotoOffset(FrameCell cell, PhotoCopy photo)
    {
        var w = (double)photo.Source.Thumbnail.PixelWidth;
        var h = (double)photo.Source.Thumbnail.PixelHeight;
        var baseScale = (photo.Fill ? Math.Max(cell.Width / w, cell.Height / h) : Math.Min(cell.Width / w, cell.Height / h)) * photo.Zoom;
        var scaledW = w * baseScale;
        var scaledH = h * baseScale;
        // IEEERemainder maps the angle into [-90, 90], so any angle nearer to 90° or 270° than to
        // 0° or 180° swaps width and height.
        var quarterTurn = Math.Abs(Math.IEEERemainder(photo.Angle, 180d)) > 45d;
        var rotatedW = quarterTurn ? scaledH : scaledW;
        var rotatedH = quarterTurn ? scaledW : scaledH;
        var maxX = Math.Max(0d, (rotatedW - cell.Width) / 2d);
        var maxY = Math.Max(0d, (rotatedH - cell.Height) / 2d);
        photo.OffsetX = Math.Clamp(photo.OffsetX, -maxX, maxX);
        photo.OffsetY = Math.Clamp(photo.OffsetY, -maxY, maxY);
    }

    /// <summary>
    /// Throws with a user-facing message when no photo is selected, including when the selected
    /// cell is empty.
    /// </summary>
    private PhotoCopy RequireSelectedPhoto()
    {
        var photo = layoutSurface.Selected?.Photo;
        if (photo == null) throw new InvalidOperationException("Выбери фотографию на листе.");
        return photo;
    }

    private void CommitPhotoZoom()
    {
        // The guard skips commits caused by UpdatePhotoFields writing the controls itself.
        if (updatingPhotoControls || layoutSurface.Selected?.Photo == null) return;
        // The field is a percentage. For example, "150.6" rounds to 151% and becomes a zoom of
        // 1.51, with the range limited to 5–2000%. Unparsable text changes nothing, and the
        // refresh restores the shown value.
        if (TryNumber(photoZoom.Text, out var value)) { value = Math.Clamp(Math.Round(value), 5, 2000); layoutSurface.SetPhotoZoom(value / 100d); }
        UpdatePhotoFields();
    }

    private void CommitPhotoAngle()
    {
        if (updatingPhotoControls || layoutSurface.Selected?.Photo is not {} photo) return;
        // Accepts the typographic minus sign as well as the ASCII hyphen.
        if (TryNumber(photoAngle.Text.Replace('−', '-'), out var value))
        { photo.Angle = Math.Round((value % 360d + 540d) % 360d - 180d, 2); layoutSurface.InvalidateVisual(); }
        photoAngle.Text = Format((photo.Angle % 360d + 540d) % 360d - 180d);
        // Sets the slider under the guard, so its change handler does not commit the value back.
        updatingPhotoControls = true;
        try { photoAngleSlider.Value = (photo.Angle % 360d + 540d) % 360d - 180d; }
        finally { updatingPhotoControls = false; }
    }

    /// <summary>
    /// Writes every control under the guard. The early return for an empty or missing selection
    /// still reaches the finally block that clears it.
    /// </summary>
    private void UpdatePhotoFields()
    {
        var cell = layoutSurface.Selected;
        var photo = cell?.Photo;
        updatingPhotoControls = true;
        try
        {
            // Shows three cases: no selection, an empty cell with its size in mm, or the file name
            // plus the cell size.
            selectedInfo.Text = cell == null ? "Фотография не выбрана" : photo == null ? $"Пустая ячейка · {cell.Width:0.#} × {cell.Height:0.#} мм" : $"{Path.GetFileName(photo.Source.Path)}\n{cell.Width:0.#} × {cell.Height:0.#} мм";
            photoScale.IsEnabled = photo != null; photoZoom.IsEnabled = photo != null; photoAngle.IsEnabled = photo != null; photoAngleSlider.IsEnabled = photo != null;
            if (photo == null) { photoAngle.Text = "0"; photoAngleSlider.Value = 0; return; }
            photoScale.Value = photo.Zoom * 100;
            photoZoom.Text = Format(photo.Zoom * 100);
            photoAngle.Text = Format((photo.Angle % 360d + 540d) % 360d - 180d);
            photoAngleSlider.Value = (photo.Angle % 360d + 540d) % 360d - 180d;
        }
        finally { updatingPhotoControls = false; }
    }

    private void RotateSelected(double degrees)
    {
        var photo = RequireSelectedPhoto();
        // Keeps the stored angle in [0, 360), for example 300 + 90 → 30 and 0 − 90 → 270. The
        // fields still show it in the [-180, 180) form.
        photo.Angle = ((photo.Angle + degrees) % 360 + 360) % 360;
        layoutSurface.InvalidateVisual();
        UpdatePhotoFields();
    }

    private void ZoomSurface(SheetSurface surface, double factor)
    {
        // Walks up the visual tree to the nearest ScrollViewer. If the surface is not hosted in
        // one yet, the zoom does nothing.
        DependencyObject? item = surface;
        while (item != null && item is not ScrollViewer) item = VisualTreeHelper.GetParent(item);
        if (item is not ScrollViewer scroller) return;

        // A manual zoom on the layout sheet turns off auto-fit, so later sheet switches and
        // refreshes keep the chosen scale.
        if (ReferenceEquals(surface, layoutSurface)) layoutAutoFit = false;
        // The scale is clamped to 0.05–2.5 after the factor is applied. For example, 2.3 × 1.18 =
        // 2.714 becomes 2.5.
        var targetScale = Math.Clamp(ViewZoomMotion.Target(scroller, surface.Zoom) * factor, 0.05, 2.5);
        ViewZoomMotion.ZoomTo(scroller, surface, surface.Zoom, targetScale, value => surface.Zoom = value);
    }

    /// <summary>
    /// Needs a measured host and a current sheet. Before layout, ActualWidth is 0 and nothing
    /// happens.
    /// </summary>
    private void FitLayoutSheet()
    {
        if (layoutHost == null || currentSheet == null ||
            layoutHost.ActualWidth <= 0 || layoutHost.ActualHeight <= 0) return;
        layoutAutoFit = true;
        // Stops any running zoom animation first, so it cannot overwrite the fitted value.
        ViewZoomMotion.Cancel(layoutHost);
        // Dividing by the current zoom recovers the unzoomed sheet size. For example, with a host
        // of 808×608 and a sheet of 400×500, the available space is 800×600 and the zoom becomes
        // min(2, 1.2) = 1.2.
        var sheetWidth = layoutSurface.Width / layoutSurface.Zoom;
        var sheetHeight = layoutSurface.Height / layoutSurface.Zoom;
        const double breathingRoom = 8;
        var availableWidth = Math.Max(1, layoutHost.ActualWidth - breathingRoom);
        var availableHeight = Math.Max(1, layoutHost.ActualHeight - breathingRoom);
        layoutSurface.Zoom = Math.Min(
            availableWidth / sheetWidth,
            availableHeight / sheetHeight);
        layoutHost.ScrollToHorizontalOffset(0);
        layoutHost.ScrollToVerticalOffset(0);
    }

    private void RecordManualPlacement()
    {
        // Marks the order as manual and keeps a snapshot of the current copy order from AllCopies.
        hasManualPlacement = true;
        orderedCopies.Clear();
        orderedCopies.AddRange(AllCopies());
        RefreshSheetList();
    }

    private void MoveSheet(PrintSheet source, PrintSheet target, bool after)
    {
        // Records manual placement only when the sheet's index actually changed.
        if (MoveListItem(sheets, source, target, after)) RecordManualPlacement();
    }

    /// <summary>
    /// Moves source next to target and reports whether its index changed. It returns false when
    /// either item is missing or both are the same item. The target's index is read after removal.
    /// Example: in [A,B,C], moving A after B gives [B,A,C] and returns true, while moving A before
    /// B puts it back at 0 and returns false.
    /// </summary>
    private static bool MoveListItem<T>(List<T> list, T source, T target, bool after)
    {
        var from = list.IndexOf(source);
        if (from < 0 || EqualityComparer<T>.Default.Equals(source, target) || !list.Contains(target)) return false;
        list.RemoveAt(from);
        var to = list.IndexOf(target) + (after ? 1 : 0);
        list.Insert(to, source);
        return to != from;
    }

    private void RefreshSheetList()
    {
        // If currentSheet was removed, falls back to the first sheet, or to null when the list is
        // empty.
        if (!sheets.Contains(currentSheet)) currentSheet = sheets.Count > 0 ? sheets[0] : null!;
        sheetList.Items.Clear();
        for (var index = 0; index < sheets.Count; index++)
        {
            var sheet = sheets[index];
            // The Tag ties each card to its sheet, and SheetSelectionChanged reads it from there.
            var card = new Grid { Tag = sheet, Background = Brushes.Transparent, Margin = new(4, 2, 4, 2) };
            card.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            card.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var caption = new StackPanel();
            caption.Children.Add(new TextBlock { Text = $"Лист {index + 1}", FontWeight = FontWeights.SemiBold, Foreground = AppTheme.TextPrimary });
            caption.Children.Add(Text($"Фото: {sheet.Cells.Count(cell => cell.Photo != null)} из {sheet.Cells.Count}"));
            card.Children.Add(caption);
            var print = new CheckBox
            {
                Content = "печать",
                IsChecked = sheet.Enabled,
                Foreground = AppTheme.TextSecondary,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Печатать этот лист"
            };
            // The checkbox writes Enabled straight to the sheet and triggers no refresh.
            print.Checked += (_, _) => sheet.Enabled = true;
            print.Unchecked += (_, _) => sheet.Enabled = false;
            Grid.SetColumn(print, 1);
            card.Children.Add(print);
            sheetList.Items.Add(card);
        }
        // Selecting the current card fires SheetSelectionChanged, which ignores the current sheet,
        // so the selected cell survives. With no sheets the index is −1 and nothing is selected.
        sheetList.SelectedIndex = sheets.IndexOf(currentSheet);

        // Checked before the sheet is pushed to the surface. It is true when the selected cell
        // does not belong to currentSheet, including when currentSheet is null.
        var selectionLost = layoutSurface.Selected is { } selected && currentSheet?.Cells.Contains(selected) != true;
        layoutSurface.Sheet = sheets.Count > 0 ? currentSheet : null;
        if (selectionLost)
        {
            layoutSurface.Selected = null;
            UpdatePhotoFields();
        }
        UpdateSheetPosition();
        refreshSelectedPhotosPanel?.Invoke();
        if (layoutAutoFit) FitLayoutSheet();
        layoutSurface.InvalidateVisual();
    }

    private void SheetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores anything without a PrintSheet tag and re-selection of the current sheet. Any
        // real switch clears the selected cell.
        if (sheetList.SelectedItem is not FrameworkElement { Tag: PrintSheet sheet } || ReferenceEquals(sheet, currentSheet)) return;
        currentSheet = sheet;
        layoutSurface.Sheet = sheet;
        layoutSurface.Selected = null;
        UpdatePhotoFields();
        UpdateSheetPosition();
        if (layoutAutoFit) FitLayoutSheet();
        layoutSurface.InvalidateVisual();
    }

    private void UpdateSheetPosition()
    {
        // The index is −1 when currentSheet is not in the list, which disables both arrows. The
        // null checks cover calls made before ShowLayout has created the controls.
        var index = sheets.IndexOf(currentSheet);
        if (sheetPosition != null) sheetPosition.Text = sheets.Count == 0 ? "Нет листов" : $"{index + 1} из {sheets.Count}";
        if (previousSheetButton != null) previousSheetButton.IsEnabled = index > 0;
        if (nextSheetButton != null) nextSheetButton.IsEnabled = index >= 0 && index < sheets.Count - 1;
    }

    private void MoveBySelection(int delta)
    {
        // Moves to the neighbouring sheet by setting the list selection. Out-of-range moves past
        // the first or last sheet are ignored.
        var index = sheets.IndexOf(currentSheet) + delta;
        if (index < 0 || index >= sheets.Count) return;
        sheetList.SelectedIndex = index;
        sheetList.ScrollIntoView(sheetList.SelectedItem);
    }

    private void ShowFrameLibrary(bool frames)
    {
        // Remembered in a field so the next visit reopens the same tab.
        showFrameLibrary = frames;
        sheetList.Visibility = frames ? Visibility.Collapsed : Visibility.Visible;
        if (frameTiles.Parent is ScrollViewer framesScroll) framesScroll.Visibility = frames ? Visibility.Visible : Visibility.Collapsed;
        if (frameActionsButton != null) frameActionsButton.Visibility = frames ? Visibility.Visible : Visibility.Collapsed;
        if (sheetList.Parent is Grid left && left.Children.OfType<Grid>().FirstOrDefault() is { } switcher)
        {
            var tabs = switcher.Children.OfType<Button>().ToList();
            if (tabs.Count == 2)
            {
                // The "selected" tag marks the active tab, the same convention SetWorkspaceHeader
                // uses for the top buttons.
                tabs[0].Tag = frames ? null : "selected";
                tabs[1].Tag = frames ? "selected" : null;
            }
        }
    }

    private void RenderFrameTiles()
    {
        frameTiles.Children.Clear();
        foreach (var template in templates)
        {
            // The active template gets a bold name, a raised background and a 2 px accent border.
            var active = ReferenceEquals(template, activeTemplate);
            var caption = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            caption.Children.Add(new TextBlock { Text = template.Name, Foreground = AppTheme.TextPrimary, FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis });
            caption.Children.Add(Text($"Ячеек: {template.Cells.Count}"));
            var card = new Border
            {
                Tag = template,
                Child = caption,
                Background = active ? AppTheme.RaisedBackground : Brushes.Transparent,
                BorderBrush = active ? AppTheme.Accent : AppTheme.PanelBorder,
                BorderThickness = new(active ? 2 : 1),
                CornerRadius = new(10),
                Padding = new(8),
                Margin = new(8, 0, 8, 6),
                Cursor = Cursors.Hand,
                ToolTip = template.Name
            };
            card.MouseLeftButtonUp += async (_, e) =>
            {
                // Marks the release as handled, so ancestors of the tile do not also process it.
                e.Handled = true;
                // Runs through RunActionAsync under the template's name. The template becomes
                // active before ApplyFrameTemplate is called.
                await RunActionAsync(template.Name, () =>
                {
                    activeTemplate = template;
                    ApplyFrameTemplate();
                    return Task.CompletedTask;
                });
            };
            frameTiles.Children.Add(card);
        }
    }

    private void MoveFrameTemplate(FrameTemplate source, FrameTemplate target, bool after)
    {
        // A no-op move skips both the re-render and the save.
        if (!MoveListItem(templates, source, target, after)) return;
        RenderFrameTiles();
        // A failed save is reported to the user. The new order stays in memory.
        try { SaveTemplates(); }
        catch (Exception ex) { ShowError("Порядок рамок", ex); }
    }

    private const string AppName = "FrameKit";

    private void BuildNavigation()
    {
        topBar.Margin = new(12, 10, 12, 0);
        topBar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        topBar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var photosButton = Button("Фотографии", ShowPhotos);
        // Button captions double as screen names: SetWorkspaceHeader highlights the button whose
        // Content equals the string it receives, such as "Макет".
        var layoutButton = AsyncButton("Макет", OpenLayoutAsync);
        layoutButton.ToolTip = "Разложить выбранные фотографии по листам";
        foreach (var button in new[] { photosButton, layoutButton })
        {
            button.MinWidth = 110;
            button.Margin = new(0, 0, 6, 0);
            topLeft.Children.Add(button);
        }
        topBar.Children.Add(topLeft);
        Grid.SetColumn(topRight, 1);
        topBar.Children.Add(topRight);
        DockPanel.SetDock(topBar, Dock.Top);
        root.Children.Add(topBar);
    }

    private void SetWorkspaceHeader(string screen)
    {
        currentScreen = screen;
        foreach (var button in topLeft.Children.OfType<Button>())
        {
            // Compares the Content object with the screen string, so only string captions can
            // match.
            var current = Equals(button.Content, screen);
            button.Tag = current ? "selected" : null;
            AutomationProperties.SetHelpText(button, current ? "Выбрано" : "");
        }
    }

    /// <summary>
    /// Removes the element from a Panel or ContentControl parent. Parents of other kinds, or no
    /// parent at all, leave it as it is.
    /// </summary>
    private static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel:
                panel.Children.Remove(element);
                break;
            case ContentControl control when ReferenceEquals(control.Content, element):
                control.Content = null;
                break;
        }
    }

    private static ScrollViewer SurfaceHost(SheetSurface surface)
    {
        Detach(surface);
        return new ScrollViewer
        {
            Content = surface,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    private static void AddField(Panel panel, string label, UIElement input)
    {
        if (input is FrameworkElement element) Detach(element);
        panel.Children.Add(Text(label));
        panel.Children.Add(input);
    }

    /// <summary>
    /// Builds a two-column screen: a stretching preview slot on the left and a settings column of
    /// settingsWidth px on the right. The settings column has a heading, a scrolling stack and a
    /// bottom button group. The secondary button appears only when both its title and its action
    /// are given, and the print-settings button only when its action is given.
    /// </summary>
    private Grid ScreenWithBottomButton(string title, out StackPanel settings, out ContentControl preview, string primaryTitle, Func<Task> primaryAction, double settingsWidth, string? secondaryTitle = null, Func<Task>? secondaryAction = null, Func<Task>? printSettingsAction = null)
    {
        var screen = new Grid { Margin = new(12, 0, 12, 0) };
        screen.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        screen.ColumnDefinitions.Add(new() { Width = new GridLength(settingsWidth) });

        preview = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch, Focusable = false };
        screen.Children.Add(AppTheme.Surface(preview));

        var column = new Grid();
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        column.RowDefinitions.Add(new() { Height = GridLength.Auto });
        column.Children.Add(Heading(title));
        settings = new StackPanel();
        var settingsScroll = new ScrollViewer
        {
            Content = settings,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        UiMotion.SmoothScroll(settingsScroll, horizontal: false);
        Grid.SetRow(settingsScroll, 1);
        column.Children.Add(settingsScroll);

        var buttons = new StackPanel { Margin = new(0, 12, 0, 0) };
        var primary = AsyncButton(primaryTitle, primaryAction);
        // The "primary" tag marks the main action button.
        primary.Tag = "primary";
        buttons.Children.Add(primary);
        if (secondaryTitle != null && secondaryAction != null) buttons.Children.Add(AsyncButton(secondaryTitle, secondaryAction));
        if (printSettingsAction != null) buttons.Children.Add(AsyncButton("Настройки печати…", printSettingsAction));
        // Gives every button in the group the same 6 px top gap, whichever optional buttons were
        // added.
        foreach (var button in buttons.Children.OfType<Button>()) button.Margin = new(0, 6, 0, 0);
        Grid.SetRow(buttons, 2);
        column.Children.Add(buttons);

        var settingsPanel = AppTheme.Surface(column);
        settingsPanel.Padding = new(16, 14, 16, 14);
        settingsPanel.Margin = new(12, 0, 0, 0);
        Grid.SetColumn(settingsPanel, 1);
        screen.Children.Add(settingsPanel);
        return screen;
    }
}
