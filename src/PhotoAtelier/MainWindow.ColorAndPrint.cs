/*
 * Runs the colour-correction screen for one photo copy, renders its preview, exports corrected
 * files and prints enabled layout sheets. Slider moves feed UpdateColorAsync, which waits out a
 * short pause and uses the colorRequest counter to drop stale renders, then stores the result as
 * the copy's Preview. Every preview render goes through the colorProcessing semaphore, so
 * PhotoEngine.Process runs for one preview at a time. Export and print first call
 * CommitColorInputs or the photo commit helpers so that typed but unconfirmed values are used.
 * Printing checks all enabled sheets and the driver's validated ticket before any job is sent,
 * then sends each sheet as its own job.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Windows.Automation;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Wraps CompareLogicalNames as an IComparer so LINQ OrderBy can sort preset names with it.
    /// </summary>
    private static readonly IComparer<string> PhotoNameComparer = Comparer<string>.Create((left, right) => CompareLogicalNames(left, right));

    /// <summary>
    /// Builds Adjustments from the eleven sliders in a fixed order; it throws KeyNotFoundException
    /// if the slider dictionary has not been filled by ShowColorScreen.
    /// </summary>
    private Adjustments ReadColor()
    {
        return new Adjustments(
            colorSliders["Exposure"].Value,
            colorSliders["Contrast"].Value,
            colorSliders["Highlights"].Value,
            colorSliders["Shadows"].Value,
            colorSliders["Whites"].Value,
            colorSliders["Blacks"].Value,
            colorSliders["Temperature"].Value,
            colorSliders["Tint"].Value,
            colorSliders["Vibrance"].Value,
            colorSliders["Saturation"].Value,
            colorSliders["Sharpness"].Value);
    }

    private void SetColorControls(Adjustments settings)
    {
        // The flag is raised for the duration of the assignments and cleared in finally, so it
        // cannot stay set if an assignment throws.
        settingColors = true;
        try
        {
            colorSliders["Exposure"].Value = settings.Exposure;
            colorSliders["Contrast"].Value = settings.Contrast;
            colorSliders["Highlights"].Value = settings.Highlights;
            colorSliders["Shadows"].Value = settings.Shadows;
            colorSliders["Whites"].Value = settings.Whites;
            colorSliders["Blacks"].Value = settings.Blacks;
            colorSliders["Temperature"].Value = settings.Temperature;
            colorSliders["Tint"].Value = settings.Tint;
            colorSliders["Vibrance"].Value = settings.Vibrance;
            colorSliders["Saturation"].Value = settings.Saturation;
            colorSliders["Sharpness"].Value = settings.Sharpness;
            // Text boxes are refreshed from the sliders, not from settings, so they show the value
            // after the slider's range coercion: an Exposure of 150 becomes 100 on the slider and
            // in its box.
            foreach (KeyValuePair<string, Slider> item in colorSliders) colorInputs[item.Key].Text = Format(item.Value.Value);
        }
        finally { settingColors = false; }
    }

    private void CommitColorInputs()
    {
        // The count check returns early unless all eleven sliders exist, since ReadColor below
        // indexes each of them.
        if (editingPhoto is null || colorSliders.Count != 11) return;
        settingColors = true;
        try
        {
            // Each box is parsed, rounded and clamped to its slider's range; unparsable text is
            // replaced by the slider's current value. Example: "150,7" becomes 150.7, rounds to
            // 151 and clamps to 100. Math.Round rounds halves to even, so 2.5 becomes 2.
            foreach ((string key, TextBox input) in colorInputs)
            {
                Slider slider = colorSliders[key];
                if (TryNumber(input.Text, out double number))
                    slider.Value = Math.Clamp(Math.Round(number), slider.Minimum, slider.Maximum);
                input.Text = Format(slider.Value);
            }

            // The photo's Adjustments are taken from the sliders after every box has been applied,
            // so the model matches what is shown.
            editingPhoto.Adjustments = ReadColor();
        }
        finally { settingColors = false; }
    }

    /// <summary>
    /// The semaphore serialises preview renders; the work runs on a pool thread and the semaphore
    /// is released in finally even if Process throws.
    /// </summary>
    private async Task<BitmapSource> ProcessColorPreviewAsync(BitmapSource source, Adjustments settings)
    {
        await colorProcessing.WaitAsync();
        try { return await Task.Run(() => PhotoEngine.Process(source, settings)); }
        finally { colorProcessing.Release(); }
    }

    private async Task UpdateColorAsync()
    {
        // Does nothing unless the colour screen is open with a full slider set for a photo.
        if (editingPhoto is null || colorSliders.Count != 11 || !colorScreenOpen) return;
        // The photo is captured locally so a later switch of editingPhoto cannot redirect this
        // render's result.
        PhotoCopy photo = editingPhoto;
        Adjustments settings = ReadColor();
        // Settings are stored on the photo at once, before rendering, so the model is current even
        // if this render is later dropped.
        photo.Adjustments = settings;
        // Each call takes a new request number; a call that sees a higher number when it resumes
        // knows a newer change exists and quits. Example: two slider moves 50 ms apart take
        // numbers 5 and 6; after its 160 ms pause, request 5 sees 6 and returns without rendering.
        int request = ++colorRequest;
        try
        {
            // The pause debounces rapid slider movement so only the last value in a burst is
            // rendered.
            await Task.Delay(160);
            if (request != colorRequest || !colorScreenOpen) return;
            await colorProcessing.WaitAsync();
            BitmapSource processed;
            try
            {
                // Checked again after waiting for the semaphore, because another render may have
                // held it while newer changes arrived.
                if (request != colorRequest || !colorScreenOpen) return;
                processed = await Task.Run(() => PhotoEngine.Process(photo.Source.Thumbnail, settings));
            }
            finally { colorProcessing.Release(); }
            // Checked a third time after rendering, so a result that finished after the screen
            // closed or a newer change does not overwrite Preview.
            if (request != colorRequest || !colorScreenOpen) return;
            photo.Preview = processed;
            // The image control is updated only when the result view is shown and this photo is
            // still the one being edited.
            if (!showingOriginal && editingPhoto == photo) colorImage.Source = processed;
        }
        catch (Exception error) { status.Text = "Ошибка предпросмотра: " + error.Message; }
    }

    private async Task SetStyleAsync(PhotoCopy photo, Adjustments settings)
    {
        // Renders first and then sets Adjustments and Preview together, so a failed render leaves
        // the copy unchanged.
        BitmapSource style = await ProcessColorPreviewAsync(photo.Source.Thumbnail, settings);
        photo.Adjustments = settings;
        photo.Preview = style;
    }

    private void ShowColorScreen(PhotoCopy photo)
    {
        // Closing the previous colour session first commits its typed values and starts its final
        // preview render.
        LeaveColorScreen();
        SetWorkspaceHeader("Макет");
        // ApplyToAllAsync is the local function below; it is handed to the screen's bottom button.
        Grid screen = ScreenWithBottomButton("Цветокоррекция", out StackPanel settings, out ContentControl preview, "Применить ко всем", ApplyToAllAsync, 320);

        settings.Children.Add(Text(photo.Source.FileName));
        // Both dictionaries are rebuilt for this screen, so the handlers and controls of the
        // previous photo are no longer reachable through them.
        colorSliders.Clear();
        colorInputs.Clear();
        (string Key, string Label)[] adjustments =
        {
            ("Exposure", "Экспозиция"),
            ("Contrast", "Контраст"),
            ("Highlights", "Света"),
            ("Shadows", "Тени"),
            ("Whites", "Белые"),
            ("Blacks", "Чёрные"),
            ("Temperature", "Температура"),
            ("Tint", "Оттенок"),
            ("Vibrance", "Красочность"),
            ("Saturation", "Насыщенность"),
            ("Sharpness", "Резкость")
        };
        foreach ((string key, string label) in adjustments)
        {
            // Range -100 to 100 with snapping to a tick every 1 keeps dragged values whole
            // numbers.
            Slider slider = new() { Minimum = -100, Maximum = 100, Value = 0, SmallChange = 1, LargeChange = 10, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 8, 0) };
            TextBox input = Input("0");
            input.Margin = new Thickness(0);
            input.VerticalAlignment = VerticalAlignment.Center;
            // One SliderInput object holds the slider, its box and the range, and supplies all
            // five event handlers for that pair.
            SliderInput handlers = new() { input = input, slider = slider, window = this, defaultValue = 0, min = slider.Minimum, max = slider.Maximum };
            slider.ValueChanged += handlers.OnValueChanged;
            slider.PreviewMouseLeftButtonDown += handlers.OnMouseDown;
            slider.PreviewMouseWheel += handlers.OnMouseWheel;
            input.KeyDown += handlers.OnKeyDown;
            input.LostFocus += handlers.OnLostFocus;
            slider.ToolTip = "Двойной щелчок по ползунку — сброс к 0";
            AutomationProperties.SetName(slider, label);
            AutomationProperties.SetName(input, label + ", значение");
            colorSliders[key] = slider;
            colorInputs[key] = input;

            Grid row = new() { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock caption = Text(label);
            caption.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(caption);
            Grid.SetColumn(slider, 1);
            row.Children.Add(slider);
            Grid.SetColumn(input, 2);
            row.Children.Add(input);
            settings.Children.Add(row);
        }

        // editingPhoto and colorScreenOpen are set only after every slider exists, so
        // UpdateColorAsync's guards pass once the controls are complete.
        editingPhoto = photo;
        colorScreenOpen = true;
        SetColorControls(photo.Adjustments);

        settings.Children.Add(Divider());
        settings.Children.Add(SectionLabel("ПРЕСЕТЫ"));
        ComboBox presets = new() { Margin = new Thickness(0, 0, 0, 6) };
        AutomationProperties.SetName(presets, "Сохранённые пресеты");
        // FillPresets is a local function that captures the presets combo box declared just above
        // it.
        FillPresets();
        settings.Children.Add(presets);
        Button applyPreset = AsyncButton("Применить пресет", ApplyPresetAsync);
        applyPreset.Margin = new Thickness(0, 0, 0, 10);
        settings.Children.Add(applyPreset);
        TextBox presetName = Input("");
        AddField(settings, "Название пресета", presetName);
        settings.Children.Add(AsyncButton("Сохранить пресет", SavePresetAsync));

        // The single colorImage element is detached from wherever it sits before it is placed into
        // this screen's preview grid.
        Detach(colorImage);
        ShowColorImage();
        Grid previewGrid = new();
        previewGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        previewGrid.RowDefinitions.Add(new RowDefinition());
        WrapPanel tools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 12, 12, 0) };
        Button back = Button("← Назад", ShowLayout);
        // Declared first so the click lambda can refer to its own button to change its caption.
        Button original = null!;
        original = Button(showingOriginal ? "Показать результат" : "Показать оригинал", () =>
        {
            showingOriginal = !showingOriginal;
            original.Content = showingOriginal ? "Показать результат" : "Показать оригинал";
            ShowColorImage();
        });
        Button reset = AsyncButton("Сброс…", async () =>
        {
            if (MessageBox.Show(this, "Сбросить все настройки цветокоррекции этой фотографии?", "Сброс", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Resetting loads default Adjustments into the controls, then UpdateColorAsync stores
            // them on the photo and renders.
            SetColorControls(new Adjustments());
            status.Text = "Цветокоррекция сброшена";
            await UpdateColorAsync();
        });
        Button copy = Button("Скопировать", () =>
        {
            // The copied style is a snapshot of the sliders and stays available for Paste on other
            // photos' screens.
            copiedStyle = ReadColor();
            status.Text = "Цветокоррекция скопирована";
        });
        Button paste = AsyncButton("Вставить", async () =>
        {
            if (copiedStyle is null)
            {
                status.Text = "Сначала скопируй цветокоррекцию";
                return;
            }
            SetColorControls(copiedStyle);
            status.Text = "Цветокоррекция вставлена";
            await UpdateColorAsync();
        });
        foreach (Button button in new[] { back, original, reset, copy, paste })
        {
            button.Margin = new Thickness(0, 0, 6, 6);
            tools.Children.Add(button);
        }
        previewGrid.Children.Add(tools);
        Grid.SetRow(colorImage, 1);
        previewGrid.Children.Add(colorImage);
        preview.Content = previewGrid;

        content.Content = screen;
        status.Text = "Цветокоррекция: " + photo.Source.FileName;

        // Original view shows the source thumbnail; result view shows Preview, or the thumbnail if
        // no preview has been rendered yet.
        void ShowColorImage() => colorImage.Source = showingOriginal ? photo.Source.Thumbnail : photo.Preview ?? photo.Source.Thumbnail;

        // Lists the JSON files in the presets folder by name without extension, sorted with the
        // logical name comparer.
        void FillPresets() => presets.ItemsSource = Directory.GetFiles(PresetsDirectory, "*.json")
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .OrderBy(name => name, PhotoNameComparer)
            .ToList();

        async Task ApplyToAllAsync()
        {
            // The settings are read once, so every copy receives the same values even if sliders
            // move during the loop.
            Adjustments current = ReadColor();
            List<PhotoCopy> copies = AllCopies().ToList();
            int done = 0;
            foreach (PhotoCopy item in copies)
            {
                done++;
                status.Text = $"Применение цветокоррекции: {done}/{copies.Count}";
                // Each copy is rendered in turn through the shared semaphore; the yield lets the
                // status text repaint between copies.
                await SetStyleAsync(item, current);
                await Dispatcher.Yield(DispatcherPriority.Background);
            }

            // The preview is refreshed only if the screen still shows this photo after the awaits.
            if (colorScreenOpen && editingPhoto == photo) ShowColorImage();
            layoutSurface.InvalidateVisual();
            status.Text = $"Цветокоррекция применена к {copies.Count} фото";
        }

        async Task ApplyPresetAsync()
        {
            if (presets.SelectedItem is not string name)
            {
                status.Text = "Выбери пресет в списке";
                return;
            }
            // The file is looked up by the selected name, so a preset deleted since the list was
            // filled makes this read throw.
            string json = await File.ReadAllTextAsync(Path.Combine(PresetsDirectory, name + ".json"));
            Adjustments? preset = JsonSerializer.Deserialize<Adjustments>(json);
            // Null JSON or settings failing IsValid are reported as a damaged preset instead of
            // being applied.
            if (preset is null || !preset.IsValid) throw new InvalidOperationException("Пресет «" + name + "» повреждён.");
            SetColorControls(preset);
            status.Text = "Применён пресет «" + name + "»";
            await UpdateColorAsync();
        }

        async Task SavePresetAsync()
        {
            string name = presetName.Text.Trim();
            if (name.Length == 0) throw new InvalidOperationException("Введи название пресета.");
            // Names with characters that a file name cannot contain are rejected, because the name
            // becomes the file name.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidOperationException("Название пресета содержит недопустимые символы.");
            string json = JsonSerializer.Serialize(ReadColor(), new JsonSerializerOptions { WriteIndented = true });
            // Writing to an existing name replaces that preset's file.
            await File.WriteAllTextAsync(Path.Combine(PresetsDirectory, name + ".json"), json);
            // The list is refilled so the new name appears, then selected so it can be applied at
            // once.
            FillPresets();
            presets.SelectedItem = name;
            status.Text = "Пресет «" + name + "» сохранён";
        }
    }

    private void LeaveColorScreen()
    {
        // Leaving is a no-op when no colour session is active, so it can be called before opening
        // any screen.
        if (!colorScreenOpen || editingPhoto is null) return;
        CommitColorInputs();
        PhotoCopy photo = editingPhoto;
        Adjustments settings = photo.Adjustments;
        colorScreenOpen = false;
        // Bumping colorRequest makes any UpdateColorAsync still pending return at its next check.
        editingPhoto = null!;
        colorRequest++;
        layoutSurface.InvalidateVisual();
        // A copy with no preview and default settings needs no render.
        if (photo.Preview is null && settings == new Adjustments()) return;
        // The final render runs without being awaited; its errors go to the status line instead of
        // the caller.
        _ = FinishPreviewAsync();

        async Task FinishPreviewAsync()
        {
            try
            {
                BitmapSource processed = await ProcessColorPreviewAsync(photo.Source.Thumbnail, settings);
                // The result is discarded if the photo's settings changed while it rendered, so an
                // older render cannot replace a newer one.
                if (photo.Adjustments != settings) return;
                photo.Preview = processed;
                layoutSurface.InvalidateVisual();
            }
            catch (Exception error) { status.Text = "Ошибка предпросмотра: " + error.Message; }
        }
    }

    private async Task ExportAdjustedPhotosAsync()
    {
        // Missing sources are checked for all copies before any file is written, so a missing file
        // stops the export without a partial set.
        if (!CheckFeatureAccess()) return;
        CommitPhotoZoom();
        CommitColorInputs();
        List<PhotoCopy> copies = AllCopies().ToList();
        if (copies.Count == 0) throw new InvalidOperationException("Нет выбранных фотографий для сохранения.");
        if (copies.Select(copy => copy.Source.Path).FirstOrDefault(path => !File.Exists(path)) is string missing)
            throw new FileNotFoundException("Не найден исходный файл:\n" + missing, missing);
        // Tracks the next suffix per target name for this export, ignoring case. GetExportPath
        // reads and updates it.
        Dictionary<string, int> nextIndexes = new(StringComparer.OrdinalIgnoreCase);
        int saved = 0;
        foreach (PhotoCopy copy in copies)
        {
            saved++;
            status.Text = $"Сохранение фотографий: {saved}/{copies.Count}";
            string sourcePath = copy.Source.Path;
            Adjustments settings = copy.Adjustments;
            // The target name is chosen here, on the UI thread, before the background work writes
            // the file.
            string outputPath = GetExportPath(sourcePath, nextIndexes);
            await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // Export renders from the full source file, not from the thumbnail used for
                // previews.
                BitmapSource image = PhotoEngine.Process(PhotoEngine.LoadJpeg(sourcePath), settings);
                RequireOutputLicense();
                SaveBitmap(image, outputPath);
            });
            // Each file is awaited before the next starts, so GetExportPath sees files already
            // written.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        status.Text = $"Готово: сохранено {copies.Count}";
        Notify("Готово");
    }

    /// <summary>
    /// Puts the output in a subfolder beside the source and appends _N when the name is taken.
    /// Example: two copies of photo.jpg into an empty folder give photo.jpg, then photo_1.jpg
    /// because the stored index is 1; if photo.jpg already exists, the first copy becomes
    /// photo_1.jpg and 2 is stored.
    /// </summary>
    private static string GetExportPath(string sourcePath, Dictionary<string, int> nextIndexes)
    {
        string folder = Path.Combine(Path.GetDirectoryName(sourcePath) ?? Environment.CurrentDirectory, "Отцветокоррированные");
        string name = Path.GetFileNameWithoutExtension(sourcePath);
        string extension = Path.GetExtension(sourcePath);
        string key = Path.Combine(folder, name + extension);
        if (!nextIndexes.TryGetValue(key, out int index)) index = 0;
        string path = index == 0 ? key : Path.Combine(folder, $"{name}_{index}{extension}");
        while (File.Exists(path))
        {
            index++;
            path = Path.Combine(folder, $"{name}_{index}{extension}");
        }
        // Storing index + 1 lets the next copy of the same source start probing past the name just
        // returned.
        nextIndexes[key] = index + 1;
        return path;
    }

    private static void SaveBitmap(BitmapSource bitmap, string path)
    {
        // The encoder is chosen before the file is created, so an unsupported extension throws
        // without leaving an empty file.
        BitmapEncoder encoder = CreateEncoderForPath(path);
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(path);
        encoder.Save(stream);
    }

    private static BitmapEncoder CreateEncoderForPath(string path)
    {
        // Format follows the extension of the output path, which keeps the source's extension; the
        // comparison ignores case, so ".JPG" matches.
        string extension = Path.GetExtension(path);
        if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            return new JpegBitmapEncoder { QualityLevel = 100 };
        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase)) return new PngBitmapEncoder();
        if (extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) || extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase)) return new TiffBitmapEncoder();
        if (extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase)) return new BmpBitmapEncoder();
        throw new InvalidOperationException("Неподдерживаемый формат сохранения: " + extension);
    }

    private async Task PrintAsync()
    {
        if (!CheckFeatureAccess()) return;
        CommitPhotoAngle();
        CommitPhotoZoom();
        // Only enabled sheets are printed; the checks below all run before the dialog opens.
        List<PrintSheet> enabled = sheets.Where(sheet => sheet.Enabled).ToList();
        if (enabled.Count == 0) throw new InvalidOperationException("Нет листов, включённых в печать.");
        // A sheet whose cells all lack a photo counts as empty and blocks printing.
        if (enabled.Any(sheet => sheet.Cells.All(cell => cell.Photo is null))) throw new InvalidOperationException("Есть пустой включённый лист. Отключи его.");
        if (enabled.Any(sheet => !SheetSurface.FitsPaper(sheet) || SheetSurface.HasOverlaps(sheet.Cells))) throw new InvalidOperationException("Есть пересечения ячеек или выход за А4.");
        if (enabled.SelectMany(sheet => sheet.Cells).Where(cell => cell.Photo is not null).Select(cell => cell.Photo!.Source.Path).FirstOrDefault(path => !File.Exists(path)) is string missingPhoto)
            throw new FileNotFoundException("Не найден исходный JPG:\n" + missingPhoto, missingPhoto);
        // One print ticket is used for every sheet, so all sheets must share the first sheet's
        // orientation.
        var landscape = enabled[0].Landscape;
        if (enabled.Any(s => s.Landscape != landscape)) throw new InvalidOperationException("Все листы должны иметь одну ориентацию.");

        var dialog = new PrintDialog { UserPageRangeEnabled = false, SelectedPagesEnabled = false, CurrentPageEnabled = false };
        using var server = new PrintServer();
        // The printer from the last successful dialog is preselected when its name is known.
        using var saved = selectedPrinterName is null ? null : new PrintQueue(server, selectedPrinterName);
        if (saved is not null) dialog.PrintQueue = saved;
        if (savedPrintTicket is not null) dialog.PrintTicket = savedPrintTicket.Clone();
        var ticket = dialog.PrintTicket ?? new PrintTicket();
        // The ticket is forced to A4, the layout's orientation, 100 % scale and one copy before
        // the user sees it.
        ticket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
        ticket.PageOrientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
        ticket.PageScalingFactor = 100;
        ticket.CopyCount = 1;
        dialog.PrintTicket = ticket;
        if (dialog.ShowDialog() != true) return;
        // The chosen printer and ticket are remembered for the next print only after the dialog is
        // confirmed.
        selectedPrinterName = dialog.PrintQueue?.FullName;
        savedPrintTicket = dialog.PrintTicket?.Clone();

        using var queue = dialog.PrintQueue ?? throw new InvalidOperationException("Принтер не выбран.");
        var final = dialog.PrintTicket ?? throw new InvalidOperationException("Драйвер не вернул настройки печати.");
        // The dialog's ticket is merged with the queue's defaults and validated by the driver; the
        // checks below read the validated result, not what was requested.
        var validation = queue.MergeAndValidatePrintTicket(queue.DefaultPrintTicket, final);
        var validated = validation.ValidatedPrintTicket;
        if (validated.PageOrientation != (landscape ? PageOrientation.Landscape : PageOrientation.Portrait)) throw new InvalidOperationException("Ориентация драйвера не совпадает с макетом.");
        // A scale or copy count left empty by the driver passes; only a reported value other than
        // 100 or 1 is rejected.
        if (validated.PageScalingFactor is { } scale && scale != 100) throw new InvalidOperationException("Установи масштаб 100%, без подгонки.");
        if (validated.CopyCount is { } copies && copies != 1) throw new InvalidOperationException("Установи в драйвере одну копию. Экземпляры уже учтены в заказе.");
        if (!IsA4(validated.PageMediaSize)) throw new InvalidOperationException("Выбери бумагу А4.");
        var area = queue.GetPrintCapabilities(validated).PageImageableArea ?? throw new InvalidOperationException("Драйвер не сообщил печатную область.");
        // The imageable area's origin becomes the rectangle's offset, so each frame must lie fully
        // inside the margins the driver reports.
        var printable = new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
        // Every placed photo on every enabled sheet is checked; the first one that does not fit
        // stops printing, with the area and margins in millimetres.
        for (var pageIndex = 0; pageIndex < enabled.Count; pageIndex++)
            foreach (var cell in enabled[pageIndex].Cells)
                if (cell.Photo is not null && !printable.Contains(PhotoEngine.FrameRect(cell.GetPlacement())))
                    throw new InvalidOperationException($"Лист {sheets.IndexOf(enabled[pageIndex]) + 1}: " +
                        "фотография выходит за печатную область.\n\n" +
                        $"Область: {area.ExtentWidth / PhotoEngine.DipPerMm:0.0} × " +
                        $"{area.ExtentHeight / PhotoEngine.DipPerMm:0.0} мм.\n" +
                        $"Отступ: {area.OriginWidth / PhotoEngine.DipPerMm:0.0}, " +
                        $"{area.OriginHeight / PhotoEngine.DipPerMm:0.0} мм.");

        // A queue whose name contains "PDF" only changes the final status message.
        bool isPdf = queue.Name.Contains("PDF", StringComparison.OrdinalIgnoreCase);
        dialog.PrintTicket = validated;
        int submitted = 0;
        // One timestamp is shared by all jobs of this run, so their names group together in the
        // queue.
        string orderId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        for (int index = 0; index < enabled.Count; index++)
        {
            PrintSheet sheet = enabled[index];
            int originalSheetNumber = sheets.IndexOf(sheet) + 1;
            // The sheet number is its position in the full list, padded to three digits: sheet 7
            // becomes 007.
            string jobName = $"PhotoAtelier-{orderId}-" +
                $"лист-{originalSheetNumber:D3}";
            try
            {
                // A false result means the user declined the quality warning; the remaining sheets
                // are not sent.
                if (!await PrepareAndSubmitSheetAsync(dialog, sheet, index + 1, enabled.Count, originalSheetNumber, submitted, jobName))
                {
                    status.Text = $"Отправка остановлена · " +
                        $"Завершено вызовов отправки: {submitted}";
                    return;
                }

                submitted++;
            }
            catch (Exception error)
            {
                // Queue state is read through a helper that returns text even when the queue
                // cannot be queried, so the error message can still be built.
                string queueInfo = GetQueueInfo(queue);
                using Process process = Process.GetCurrentProcess();
                // The rethrown error records how many sheets were sent before this one and keeps
                // the original exception as its inner exception.
                throw new InvalidOperationException(
                    $"Ошибка на листе {originalSheetNumber}.\n\n" +
                    $"Принтер: {queue.Name}\n" +
                    $"Задание: {jobName}\n" +
                    $"Предыдущих вызовов отправки без ошибки: {submitted}\n\n" +
                    "Следующие листы не отправлены. Перед повтором проверь очередь и PDF-файлы: " +
                    "текущее задание могло уже быть создано.\n\n" +
                    "Память процесса: " +
                    $"{process.PrivateMemorySize64 / 1024.0 / 1024.0:0} МБ\n" +
                    queueInfo + "\n\n" + error.Message,
                    error);
            }
            status.Text = $"Завершено вызовов отправки: {submitted}/{enabled.Count}";
            // The yield lets the status text repaint before the next sheet is prepared.
            await Dispatcher.Yield(DispatcherPriority.Background);
        }

        status.Text = isPdf ? $"Обработано заданий: {submitted} · Проверь сохранённые PDF" : $"Передано заданий: {submitted} · Проверь очередь принтера";
    }

    private async Task<bool> PrepareAndSubmitSheetAsync(
        PrintDialog originalDialog,
        PrintSheet sheet,
        int sequenceNumber,
        int totalSheets,
        int originalSheetNumber,
        int alreadySubmitted,
        string jobName)
    {
        // Bitmaps are loaded per sheet and dropped after the job is sent.
        var images = new List<PreparedPhoto>();
        // Within one sheet, cells showing the same file with the same settings share one loaded
        // bitmap.
        var pageCache = new Dictionary<(string Path, Adjustments Settings), BitmapSource>();
        // Starts at the largest double so the first photo's value always becomes the minimum;
        // PrintAsync rejects sheets without photos, so it is always lowered.
        double minimumPpi = double.MaxValue;
        int photoCount = sheet.Cells.Count(cell => cell.Photo is not null);
        int processedCount = 0;
        foreach (var cell in sheet.Cells)
        {
            var photo = cell.Photo;
            if (photo is null) continue;
            processedCount++;
            status.Text = $"Подготовка {sequenceNumber}/{totalSheets} · " +
                $"Фото {processedCount}/{photoCount}";
            string path = photo.Source.Path;
            Adjustments settings = photo.Adjustments;
            var key = (path, settings);
            if (!pageCache.TryGetValue(key, out var bitmap))
            {
                // Print-resolution bitmaps come from printImageCache on a pool thread, keeping the
                // UI responsive while files decode.
                bitmap = await Task.Run(() => printImageCache.Load(path, settings));
                pageCache[key] = bitmap;
            }
            var placement = cell.GetPlacement();
            minimumPpi = Math.Min(minimumPpi, PhotoEngine.EffectivePpi(bitmap, placement));
            images.Add(new PreparedPhoto(bitmap, placement));
        }

        // Below 240 effective PPI for the weakest photo, the user must confirm; declining returns
        // false and PrintAsync stops.
        if (minimumPpi < 240)
        {
            var warning = MessageBox.Show(
                this,
                $"Лист {originalSheetNumber}: {minimumPpi:0} PPI.\n\n" +
                $"Разрешение может быть недостаточным.\n" +
                $"Уже передано заданий: {alreadySubmitted}.\n\n" +
                "Продолжить?",
                "Проверка качества",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (warning != MessageBoxResult.Yes) return false;
        }

        // Page size is the sheet's millimetre size converted to device-independent units with
        // PhotoEngine.DipPerMm.
        var pageSize = new Size(
            sheet.SizeMm.Width * PhotoEngine.DipPerMm,
            sheet.SizeMm.Height * PhotoEngine.DipPerMm);
        var preparedSheet = new PreparedSheet(
            pageSize,
            images);
        var paginator = new MultiPagePrinter(new[] { preparedSheet })
        {
            PageSize = pageSize
        };

        status.Text = $"Отправка {sequenceNumber}/{totalSheets}…";
        await Dispatcher.Yield(DispatcherPriority.Background);
        // Each sheet gets a new dialog and a new queue opened by the chosen printer's name.
        var dialog = new PrintDialog();
        string printerName = originalDialog.PrintQueue?.FullName
            ?? throw new InvalidOperationException("PrintQueue отсутствует");
        using var server = new PrintServer();
        var queue = new PrintQueue(server, printerName);
        try
        {
            dialog.PrintQueue = queue;
            if (originalDialog.PrintTicket is not null)
            {
                // The ticket is copied by saving it to a stream and reading it back, so this job
                // gets its own ticket object.
                using var stream = new MemoryStream();
                originalDialog.PrintTicket.SaveTo(stream);
                stream.Position = 0;
                dialog.PrintTicket = new PrintTicket(stream);
            }

            RequireOutputLicense();
            dialog.PrintDocument(paginator, jobName);
            // References to the sheet's bitmaps are dropped, and a forced, blocking, compacting
            // full collection runs twice around the finalizer wait, so objects freed by finalizers
            // are reclaimed before the next sheet loads.
            images.Clear();
            pageCache.Clear();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        }
        finally
        {
            queue?.Dispose();
        }
        return true;
    }

    /// <summary>
    /// A page counts as A4 when the driver names it ISO A4, or when its short and long sides are
    /// each within 1 mm of 210 and 297 mm in either orientation.
    /// </summary>
    private static bool IsA4(PageMediaSize? media) =>
        (media?.PageMediaSizeName == PageMediaSizeName.ISOA4) ||
        (media?.Width is double w && media.Height is double h &&
         Math.Abs(Math.Min(w, h) / PhotoEngine.DipPerMm - 210) < 1 &&
         Math.Abs(Math.Max(w, h) / PhotoEngine.DipPerMm - 297) < 1);

    /// <summary>
    /// Reads fresh queue state for the error message; any failure is turned into text, so this
    /// never throws.
    /// </summary>
    private static string GetQueueInfo(PrintQueue queue)
    {
        try
        {
            queue.Refresh();
            return $"Состояние очереди: {queue.QueueStatus}\n" +
                $"Заданий в очереди: {queue.NumberOfJobs}";
        }
        catch (Exception error)
        {
            return "Состояние очереди недоступно: " + error.Message;
        }
    }

    /// <summary>
    /// Walks the exception and each inner exception, writing type, message and HResult for each
    /// one.
    /// </summary>
    private static string DescribePrintError(Exception exception)
    {
        var builder = new StringBuilder();
        for (var current = exception;
             current is not null;
             current = current.InnerException)
        {
            builder.AppendLine($"Тип: {current.GetType().FullName}");
            builder.AppendLine($"Сообщение: {current.Message}");
            builder.AppendLine($"Exception.HResult: 0x{current.HResult:X8}");
            // For a wrapped non-Exception object, integer values become an unsigned 32-bit code; a
            // long is accepted only if it fits as a signed or unsigned 32-bit value.
            if (current is RuntimeWrappedException wrapped)
            {
                object? thrown = wrapped.WrappedException;
                builder.AppendLine(
                    $"Тип WrappedException: {thrown?.GetType().FullName ?? "<null>"}");
                builder.AppendLine($"WrappedException: {thrown ?? "<null>"}");
                uint? code = thrown switch
                {
                    int value => unchecked((uint)value),
                    uint value => value,
                    long value when value is >= int.MinValue and <= uint.MaxValue =>
                        unchecked((uint)value),
                    _ => null
                };
                if (code is uint wrappedCode)
                {
                    builder.AppendLine($"Вложенный код: 0x{wrappedCode:X8}");
                    // Codes in the 0x8007xxxx range are Win32 errors wrapped as HRESULTs; the low
                    // 16 bits are the Win32 code. Example: 0x80070005 gives 5, whose text comes
                    // from Win32Exception.
                    if ((wrappedCode & 0xFFFF0000u) == 0x80070000u)
                    {
                        int win32 = unchecked((int)wrappedCode & 0xFFFF);
                        var win32Exception = new Win32Exception(win32);
                        builder.AppendLine($"Win32: {win32} — {win32Exception.Message}");
                    }
                }
                if (thrown is Exception nested)
                    builder.AppendLine(nested.ToString());
            }
            builder.AppendLine();
        }
        return builder.ToString();
    }

    /// <summary>
    /// Accepts a comma or a dot as the decimal mark and parses with the invariant culture; "1,5"
    /// gives 1.5. NaN and infinity are rejected even though parsing succeeds.
    /// </summary>
    private static bool TryNumber(string text, out double number) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number) &&
        double.IsFinite(number);

    /// <summary>
    /// Throwing variant of TryNumber for callers that need a valid number.
    /// </summary>
    private static double Number(TextBox input)
    {
        if (!TryNumber(input.Text, out double number)) throw new InvalidOperationException("Некорректное число: «" + input.Text + "».");
        return number;
    }

    private sealed partial record PhotoRow(PhotoItem[]? Photos, string? MessageText, int Columns = 1)
    {
        /// <summary>
        /// Builds a row with no photos and only a message; Columns keeps its default of 1.
        /// </summary>
        public static PhotoRow Message(string message) => new(null, message);
    }
}
