using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.IO;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    private void ShowLayout()
    {
        if (!CheckFeatureAccess()) return;
        var horizontalOffset = layoutHost?.HorizontalOffset ?? 0d;
        var verticalOffset = layoutHost?.VerticalOffset ?? 0d;
        LeaveColorScreen();
        SetWorkspaceHeader("Макет");
        var root = ScreenWithBottomButton("Фотография", out var settings, out var preview, "Печатать…", PrintAsync, 248,
            "Сохранить с ЦК", ExportAdjustedPhotosAsync,
            OpenPrintSettingsAsync);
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
        Detach(sheetList); sheetList.Background = Brushes.Transparent; sheetList.BorderThickness = new(0);
        UiMotion.SmoothScroll(sheetList, horizontal: false);
        ScrollViewer.SetHorizontalScrollBarVisibility(sheetList, ScrollBarVisibility.Disabled);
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
        ListReorder.Enable<FrameTemplate>(framesScroll, MoveFrameTemplate);
        Grid.SetRow(framesScroll, 3); left.Children.Add(framesScroll);
        var createFrame = Button("Действия", ShowFrameActionsMenu);
        frameActionsButton = createFrame;
        createFrame.Margin = new(8, 8, 8, 10);
        Grid.SetRow(createFrame, 4); left.Children.Add(createFrame);
        var back = Button("← Назад", ShowPhotos); back.Margin = new(10, 4, 10, 10);
        Grid.SetRow(back, 5); left.Children.Add(back);
        left.Children.Clear();
        left.RowDefinitions.Clear();
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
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
        Grid.SetRow(sheetList, 1);
        left.Children.Add(sheetList);
        Grid.SetRow(framesScroll, 1);
        left.Children.Add(framesScroll);
        Grid.SetRow(createFrame, 2);
        left.Children.Add(createFrame);
        ShowFrameLibrary(showFrameLibrary);
        var leftPanel = AppTheme.Surface(left); leftPanel.Margin = new(0, 0, 12, 0); screen.Children.Add(leftPanel);

        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition());
        var rightSurface = new Grid();
        rightSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightSurface.RowDefinitions.Add(new RowDefinition());
        rightSurface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var viewTools = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(8) };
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

        layoutHost = SurfaceHost(layoutSurface);
        layoutHost.Background = Brushes.Transparent;
        layoutHost.HorizontalContentAlignment = HorizontalAlignment.Center;
        layoutHost.VerticalContentAlignment = VerticalAlignment.Center;
        Grid.SetRow(layoutHost, 1); rightSurface.Children.Add(layoutHost);

        var nav = new Grid { Margin = new(12, 4, 12, 12) };
        nav.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new());
        nav.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        previousSheetButton = Button("←", () => MoveBySelection(-1));
        nextSheetButton = Button("→", () => MoveBySelection(1));
        previousSheetButton.ToolTip = "Предыдущий лист";
        nextSheetButton.ToolTip = "Следующий лист";
        AutomationProperties.SetName(previousSheetButton, "Предыдущий лист");
        AutomationProperties.SetName(nextSheetButton, "Следующий лист");
        previousSheetButton.Width = nextSheetButton.Width = 80;
        sheetPosition = new() { Foreground = AppTheme.TextSecondary, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        nav.Children.Add(previousSheetButton);
        Grid.SetColumn(sheetPosition, 1);
        nav.Children.Add(sheetPosition);
        Grid.SetColumn(nextSheetButton, 2);
        nav.Children.Add(nextSheetButton);
        Grid.SetRow(nav, 2);
        rightSurface.Children.Add(nav);

        var rightPanel = AppTheme.Surface(rightSurface); rightPanel.Background = AppTheme.InsetBackground; right.Children.Add(rightPanel);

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
        Detach(photoScale); settings.Children.Add(photoScale); Detach(photoZoom); settings.Children.Add(photoZoom);
        settings.Children.Add(SectionLabel("КАДРИРОВАНИЕ"));
        var turn90Modes = new Grid();
        turn90Modes.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        turn90Modes.ColumnDefinitions.Add(new() { Width = new GridLength(46) });
        turn90Modes.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var rotateAllMode = false;
        var rotateMinus = Button("↶ 90°", () => Rotate90(-1));
        var rotatePlus = Button("↷ 90°", () => Rotate90(1));
        turn90Modes.Children.Add(rotateMinus);
        Grid.SetColumn(rotatePlus, 2);
        turn90Modes.Children.Add(rotatePlus);
        settings.Children.Add(turn90Modes);
        settings.Children.Add(Button("Вписать / заполнить", FillOrFit));

        var rotatePad = new Grid { Margin = new(0, 12, 0, 12), HorizontalAlignment = HorizontalAlignment.Center };
        rotatePad.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rotatePad.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rotatePad.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rotatePad.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        rotatePad.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        rotatePad.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var rotMin = Button("▲", () => AdjustSelectedAngle(-1));
        rotMin.Width = 40; rotMin.Height = 40; rotMin.Margin = new(0, 0, 4, 0);
        Grid.SetRow(rotMin, 0); Grid.SetColumn(rotMin, 1); rotatePad.Children.Add(rotMin);
        var rot90Min = Button("◄", () => AdjustSelectedAngleBy90(-1));
        rot90Min.Width = 40; rot90Min.Height = 40; rot90Min.Margin = new(0, 4, 4, 4);
        Grid.SetRow(rot90Min, 1); Grid.SetColumn(rot90Min, 0); rotatePad.Children.Add(rot90Min);
        var rotReset = Button("⊙", ResetSelectedAngle);
        rotReset.Width = 40; rotReset.Height = 40; rotReset.Margin = new(0, 4, 4, 4);
        Grid.SetRow(rotReset, 1); Grid.SetColumn(rotReset, 1); rotatePad.Children.Add(rotReset);
        var rot90Plus = Button("►", () => AdjustSelectedAngleBy90(1));
        rot90Plus.Width = 40; rot90Plus.Height = 40; rot90Plus.Margin = new(0, 4, 0, 4);
        Grid.SetRow(rot90Plus, 1); Grid.SetColumn(rot90Plus, 2); rotatePad.Children.Add(rot90Plus);
        var rotPlus = Button("▼", () => AdjustSelectedAngle(1));
        rotPlus.Width = 40; rotPlus.Height = 40; rotPlus.Margin = new(0, 0, 4, 0);
        Grid.SetRow(rotPlus, 2); Grid.SetColumn(rotPlus, 1); rotatePad.Children.Add(rotPlus);
        int angleIndex = settings.Children.Count - 2;
        rotatePad.Children.Clear();
        var rotate = new UniformGrid { Rows = 1, Columns = 5, Margin = new(0, 8, 0, 8) };
        foreach (var button in new[] { rot90Min, rotMin, rotReset, rotPlus, rot90Plus })
        {
            button.Width = double.NaN;
            button.Height = 34;
            button.Margin = new(2, 0, 2, 0);
            rotate.Children.Add(button);
        }
        settings.Children.Insert(angleIndex, rotate);

        AddField(settings, "Угол, °", photoAngle);
        Detach(photoAngleSlider); settings.Children.Add(photoAngleSlider);
        turn90Modes.ColumnDefinitions.RemoveAt(1);
        Grid.SetColumn(rotatePlus, 1);
        var turnScope = new Grid
        {
            Margin = new(0, 8, 0, 4),
            ToolTip = "К каким фотографиям применяются кнопки поворота на 90°"
        };
        turnScope.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        turnScope.ColumnDefinitions.Add(new ColumnDefinition());

        var singlePhoto = Button("Выбранное фото", () => { });
        var wholeSheet = Button("Весь лист", () => { });
        foreach (var button in new[] { singlePhoto, wholeSheet })
        {
            button.FontSize = 11;
            button.Padding = new(6, 7, 6, 7);
            button.Margin = new(0);
        }
        singlePhoto.Margin = new(0, 0, 4, 0);
        singlePhoto.Click += (_, _) => rotateAllMode = false; wholeSheet.Click += (_, _) => rotateAllMode = true; SetRotateScope(false);
        turnScope.Children.Add(singlePhoto);
        Grid.SetColumn(wholeSheet, 1);
        turnScope.Children.Add(wholeSheet);
        settings.Children.Insert(settings.Children.IndexOf(turn90Modes), turnScope);

        content.Content = root;
        RenderFrameTiles();
        RefreshSheetList();
        UpdatePhotoFields();
        layoutHost.Loaded += (_, _) =>
        {
            FitLayoutSheet();
            layoutHost.ScrollToHorizontalOffset(horizontalOffset);
            layoutHost.ScrollToVerticalOffset(verticalOffset);
        };
        status.Text = $"{AllCopies().Count()} фото · {sheets.Count} листов";
    }
    internal void ClampPhotoOffset(FrameCell cell, PhotoCopy photo)
    {
        var w = (double)photo.Source.Thumbnail.PixelWidth;
        var h = (double)photo.Source.Thumbnail.PixelHeight;
        var baseScale = (photo.Fill ? Math.Max(cell.Width / w, cell.Height / h) : Math.Min(cell.Width / w, cell.Height / h)) * photo.Zoom;
        var scaledW = w * baseScale;
        var scaledH = h * baseScale;
        var quarterTurn = photo.Angle % 180d != 0d;
        var rotatedW = quarterTurn ? scaledH : scaledW;
        var rotatedH = quarterTurn ? scaledW : scaledH;
        var maxX = Math.Max(0d, (rotatedW - cell.Width) / 2d);
        var maxY = Math.Max(0d, (rotatedH - cell.Height) / 2d);
        photo.OffsetX = Math.Clamp(photo.OffsetX, -maxX, maxX);
        photo.OffsetY = Math.Clamp(photo.OffsetY, -maxY, maxY);
    }

    private PhotoCopy RequireSelectedPhoto()
    {
        var photo = layoutSurface.Selected?.Photo;
        if (photo == null) throw new InvalidOperationException("Выбери фотографию на листе.");
        return photo;
    }

    private void CommitPhotoZoom()
    {
        if (updatingPhotoControls || layoutSurface.Selected?.Photo == null) return;
        if (TryNumber(photoZoom.Text, out var value)) { value = Math.Clamp(Math.Round(value), 5, 2000); layoutSurface.SetPhotoZoom(value / 100d); }
        UpdatePhotoFields();
    }

    private void CommitPhotoAngle()
    {
        if (updatingPhotoControls || layoutSurface.Selected?.Photo is not {} photo) return;
        if (TryNumber(photoAngle.Text.Replace('−', '-'), out var value))
        { photo.Angle = Math.Round((value % 360d + 540d) % 360d - 180d, 2); layoutSurface.InvalidateVisual(); }
        photoAngle.Text = Format((photo.Angle % 360d + 540d) % 360d - 180d);
        updatingPhotoControls = true;
        try { photoAngleSlider.Value = (photo.Angle % 360d + 540d) % 360d - 180d; }
        finally { updatingPhotoControls = false; }
    }

    private void UpdatePhotoFields()
    {
        var cell = layoutSurface.Selected;
        var photo = cell?.Photo;
        updatingPhotoControls = true;
        try
        {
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
        photo.Angle = ((photo.Angle + degrees) % 360 + 360) % 360;
        layoutSurface.InvalidateVisual();
        UpdatePhotoFields();
    }

    private void ZoomSurface(SheetSurface surface, double factor)
    {
        DependencyObject? item = surface;
        while (item != null && item is not ScrollViewer) item = VisualTreeHelper.GetParent(item);
        if (item is not ScrollViewer scroller) return;

        if (ReferenceEquals(surface, layoutSurface)) layoutAutoFit = false;
        var targetScale = Math.Clamp(ViewZoomMotion.Target(scroller, surface.Zoom) * factor, 0.05, 2.5);
        ViewZoomMotion.ZoomTo(scroller, surface, surface.Zoom, targetScale, value => surface.Zoom = value);
    }

    private void FitLayoutSheet()
    {
        if (layoutHost == null || currentSheet == null ||
            layoutHost.ActualWidth <= 0 || layoutHost.ActualHeight <= 0) return;
        layoutAutoFit = true;
        ViewZoomMotion.Cancel(layoutHost);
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
        hasManualPlacement = true;
        orderedCopies.Clear();
        orderedCopies.AddRange(AllCopies());
        RefreshSheetList();
    }

    private void MoveSheet(PrintSheet source, PrintSheet target, bool after)
    {
        if (MoveListItem(sheets, source, target, after)) RecordManualPlacement();
    }
}
