/*
 * Loads, saves, edits and deletes frame templates, and builds the frame constructor screen. Each
 * template is stored as its own JSON file in dataDirectory/Templates, plus a templates.json index
 * that holds the display order and the names of deleted built-in templates. LoadTemplates reads
 * both and collects every failure into one deferred notification instead of stopping at the first.
 * The constructor edits the shared window.draft sheet; SaveTemplate validates it, replaces or
 * appends a template by case-insensitive name, writes everything through SaveTemplates, applies it
 * and returns to the layout. TemplateMenu opens the constructor for a new or existing template or
 * deletes the active one, and ConstructorView holds one constructor visit's controls and handlers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace PhotoAtelier;

public sealed partial class MainWindow
{
    /// <summary>
    /// Shape of templates.json. Order lists template names in display order; DeletedBuiltIns lists
    /// the removed built-in names.
    /// </summary>
    private sealed record TemplateIndex(List<string> Order, List<string> DeletedBuiltIns);

    /// <summary>
    /// A missing index file or folder is not an error. Only I/O, access and JSON failures (plus
    /// InvalidDataException for files) are caught and recorded.
    /// </summary>
    private void LoadTemplates()
    {
        List<string> problems = new();
        TemplateIndex? index = null;
        string indexPath = Path.Combine(dataDirectory, "templates.json");
        try
        {
            // If the index is unreadable, a problem is recorded and index stays null, so every
            // template falls back to file-name order.
            if (File.Exists(indexPath)) index = JsonSerializer.Deserialize<TemplateIndex>(File.ReadAllText(indexPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            problems.Add("templates.json: " + ex.Message);
        }
        // UnionWith adds to whatever names deletedBuiltInTemplates already holds, without
        // duplicates.
        if (index?.DeletedBuiltIns != null) deletedBuiltInTemplates.UnionWith(index.DeletedBuiltIns);

        List<FrameTemplate> loaded = new();
        string folder = Path.Combine(dataDirectory, "Templates");
        string[] files = Array.Empty<string>();
        try
        {
            if (Directory.Exists(folder)) files = Directory.GetFiles(folder, "*.json");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problems.Add(folder + ": " + ex.Message);
        }
        // Files are read in file-name order under PhotoNameComparer, which fixes the fallback
        // order for templates not listed in the index.
        foreach (string file in files.OrderBy(path => Path.GetFileName(path), PhotoNameComparer))
        {
            try
            {
                TemplateData? data = JsonSerializer.Deserialize<TemplateData>(File.ReadAllText(file));
                // A file that deserialises to null or has no Cells is rejected through
                // InvalidDataException, so it lands in problems like a parse error.
                if (data?.Cells == null) throw new InvalidDataException("нет ячеек.");
                loaded.Add(new FrameTemplate
                {
                    Name = data.Name,
                    Landscape = data.Landscape,
                    Cells = data.Cells.Select(cell => new FrameCell { X = cell.X, Y = cell.Y, Width = cell.Width, Height = cell.Height, IsRound = cell.IsRound }).ToList()
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                problems.Add(Path.GetFileName(file) + ": " + ex.Message);
            }
        }

        // Templates named in Order come first, matched case-insensitively. Names with no loaded
        // file are skipped, and each match is removed from loaded, so a name repeated in Order
        // cannot add it twice. For example, Order [B, A] with files A, B and C gives B, A, C.
        foreach (string name in index?.Order ?? new List<string>())
        {
            FrameTemplate? template = loaded.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            if (template == null) continue;
            // templates is appended to and is not cleared here.
            templates.Add(template);
            loaded.Remove(template);
        }
        templates.AddRange(loaded);

        if (problems.Count == 0) return;
        string message = "Не удалось прочитать рамки:\n" + string.Join("\n", problems);
        // The message is queued at ApplicationIdle priority, so it is shown only after the
        // dispatcher finishes higher-priority work.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Notify(message)));
    }

    /// <summary>
    /// Writes every template to Name.json, then writes the index with the current order and the
    /// deleted built-in names. Exceptions are not caught here. Files of templates that are no
    /// longer in the list are not touched; DeleteActive removes its own file.
    /// </summary>
    private void SaveTemplates()
    {
        string folder = Path.Combine(dataDirectory, "Templates");
        Directory.CreateDirectory(folder);
        JsonSerializerOptions options = new() { WriteIndented = true };
        foreach (FrameTemplate template in templates)
        {
            TemplateData data = new(template.Name, template.Landscape,
                template.Cells.Select(cell => new CellData(cell.X, cell.Y, cell.Width, cell.Height, cell.IsRound)).ToList());
            // The template name becomes the file name. SaveTemplate rejects names with invalid
            // file-name characters.
            File.WriteAllText(Path.Combine(folder, template.Name + ".json"), JsonSerializer.Serialize(data, options));
        }
        TemplateIndex index = new(templates.Select(template => template.Name).ToList(), deletedBuiltInTemplates.ToList());
        File.WriteAllText(Path.Combine(dataDirectory, "templates.json"), JsonSerializer.Serialize(index, options));
    }

    /// <summary>
    /// Edit and Delete are disabled when there is no active template. The menu opens above
    /// frameActionsButton.
    /// </summary>
    private void ShowFrameActionsMenu()
    {
        TemplateMenu actions = new()
        {
            menu = new ContextMenu
            {
                Background = AppTheme.PanelBackground,
                BorderBrush = AppTheme.PanelBorder,
                BorderThickness = new Thickness(1),
                Foreground = AppTheme.TextPrimary,
                MinWidth = 200,
                PlacementTarget = frameActionsButton,
                Placement = PlacementMode.Top
            },
            window = this
        };
        actions.AddItem("Создать рамку", "plus", actions.CreateNew);
        actions.AddItem("Изменить рамку", "pencil", actions.EditActive, activeTemplate != null);
        actions.AddItem("Удалить рамку", "trash-2", actions.DeleteActive, activeTemplate != null);
        actions.menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the constructor screen from window-level fields: templateName, cellShape, the size
    /// and position boxes, draft and constructorSurface. Their values carry across visits, so
    /// CreateNew and EditActive set them before calling this.
    /// </summary>
    private void ShowConstructor()
    {
        SetWorkspaceHeader("Макет");
        ConstructorView view = new() { window = this };
        Grid screen = ScreenWithBottomButton("Конструктор рамки", out StackPanel settings, out ContentControl preview,
            "Создать и применить", view.SaveAsync, 280, "Отмена", () =>
            {
                ShowLayout();
                return Task.CompletedTask;
            });

        AddField(settings, "Название рамки", templateName);
        settings.Children.Add(SectionLabel("ЛИСТ"));
        // IsChecked is set in the initializers before the Checked handlers are attached, so
        // building the radios does not run OnPortraitChecked or OnLandscapeChecked.
        RadioButton portrait = new() { Content = "Книжная", IsChecked = !draft.Landscape, Foreground = AppTheme.TextPrimary, Margin = new Thickness(0, 0, 16, 0) };
        RadioButton landscape = new() { Content = "Альбомная", IsChecked = draft.Landscape, Foreground = AppTheme.TextPrimary };
        portrait.Checked += view.OnPortraitChecked;
        landscape.Checked += view.OnLandscapeChecked;
        StackPanel orientation = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
        orientation.Children.Add(portrait);
        orientation.Children.Add(landscape);
        settings.Children.Add(orientation);

        settings.Children.Add(SectionLabel("ЯЧЕЙКА"));
        AddField(settings, "Форма", cellShape);
        view.rectangularFields = new StackPanel();
        AddField(view.rectangularFields, "Ширина, мм", cellWidth);
        AddField(view.rectangularFields, "Высота, мм", cellHeight);
        settings.Children.Add(view.rectangularFields);
        view.roundFields = new StackPanel();
        AddField(view.roundFields, "Диаметр, мм", cellDiameter);
        settings.Children.Add(view.roundFields);
        AddField(settings, "X, мм", cellX);
        AddField(settings, "Y, мм", cellY);
        // The handler is stored so OnUnloaded can detach exactly this delegate from the long-lived
        // cellShape. Without that, every visit would add another handler.
        view.shapeChanged = view.OnShapeChanged;
        cellShape.SelectionChanged += view.shapeChanged;
        // Sets the initial visibility of the rectangle and circle fields, because SelectionChanged
        // will not fire until the shape changes.
        view.UpdateShapeFields();

        foreach (Button button in new[]
        {
            Button("+ Добавить", AddCell),
            Button("Изменить выбранную", ChangeSelectedCell),
            Button("Удалить выбранную", view.DeleteSelectedCell),
            Button("Очистить", view.ClearCells)
        })
        {
            button.Margin = new Thickness(0, 6, 0, 0);
            settings.Children.Add(button);
        }

        // Refits the zoom both when the host first loads and on every later resize.
        view.constructorHost = SurfaceHost(constructorSurface);
        view.constructorHost.HorizontalContentAlignment = HorizontalAlignment.Center;
        view.constructorHost.VerticalContentAlignment = VerticalAlignment.Center;
        view.constructorHost.SizeChanged += view.OnHostSizeChanged;
        view.constructorHost.Loaded += view.OnHostLoaded;
        // The surface shows draft itself, so edits to draft.Cells appear after InvalidateVisual.
        constructorSurface.Sheet = draft;
        constructorSurface.Selected = null;
        preview.Content = view.constructorHost;
        screen.Unloaded += view.OnUnloaded;
        content.Content = screen;
        status.Text = $"Конструктор рамки · {draft.Cells.Count} ячеек";

        // ReadCellFields runs before the cell is added, so invalid input throws and leaves draft
        // unchanged. The new cell becomes the selection.
        void AddCell()
        {
            FrameCell cell = new();
            ReadCellFields(cell);
            draft.Cells.Add(cell);
            constructorSurface.Selected = cell;
            constructorSurface.InvalidateVisual();
            status.Text = $"{draft.Cells.Count} ячеек";
        }

        // Throws when no cell is selected. Otherwise it overwrites the selected cell from the
        // fields.
        void ChangeSelectedCell()
        {
            FrameCell cell = constructorSurface.Selected ?? throw new InvalidOperationException("Выбери ячейку на листе.");
            ReadCellFields(cell);
            constructorSurface.InvalidateVisual();
        }

        // For round cells the diameter serves as both width and height, so a diameter of 50 gives
        // a 50 × 50 cell. All four numbers are read and checked before any is written, so a
        // failure leaves the cell untouched. X and Y are not range-checked here; SaveTemplate
        // checks that the cells fit the paper.
        void ReadCellFields(FrameCell cell)
        {
            bool round = cellShape.SelectedIndex == 1;
            double width = Number(round ? cellDiameter : cellWidth);
            double height = round ? width : Number(cellHeight);
            double x = Number(cellX);
            double y = Number(cellY);
            if (width <= 0 || height <= 0) throw new InvalidOperationException("Размер ячейки должен быть больше нуля.");
            cell.X = x;
            cell.Y = y;
            cell.Width = width;
            cell.Height = height;
            cell.IsRound = round;
        }
    }

    /// <summary>
    /// Validates in order: a non-empty trimmed name, a name that is a valid file name, at least one
    /// cell, cells within the paper, and no overlaps. A template with the same name
    /// (case-insensitive) is replaced in place and keeps its position; otherwise the new one is
    /// appended. The cells are copied, so later edits to draft do not change the saved template.
    /// </summary>
    private void SaveTemplate()
    {
        string name = templateName.Text.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Введи название рамки.");
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidOperationException("Название рамки содержит недопустимые символы.");
        if (draft.Cells.Count == 0) throw new InvalidOperationException("Добавь в рамку хотя бы одну ячейку.");
        if (!SheetSurface.FitsPaper(draft)) throw new InvalidOperationException("Ячейки выходят за край листа.");
        if (SheetSurface.HasOverlaps(draft.Cells)) throw new InvalidOperationException("Ячейки перекрываются.");
        FrameTemplate template = new()
        {
            Name = name,
            Landscape = draft.Landscape,
            Cells = draft.Cells.Select(cell => new FrameCell { X = cell.X, Y = cell.Y, Width = cell.Width, Height = cell.Height, IsRound = cell.IsRound }).ToList()
        };
        int existing = templates.FindIndex(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0) templates[existing] = template;
        else templates.Add(template);
        SaveTemplates();
        // The template is made active only after it has been saved. It is then applied and the
        // layout screen is shown.
        activeTemplate = template;
        ApplyFrameTemplate();
        ShowLayout();
    }

    private sealed class TemplateMenu
    {
        public ContextMenu menu = null!;
        public MainWindow window = null!;

        /// <summary>
        /// Each click closes the menu and runs the action through RunActionAsync under the item
        /// label. The synchronous action is wrapped in a completed Task.
        /// </summary>
        internal void AddItem(string label, string icon, Action action, bool enabled = true)
        {
            MenuItem item = new()
            {
                Header = label,
                Icon = new LucideIcon(icon, 16),
                IsEnabled = enabled
            };
            item.Click += async (_, _) =>
            {
                menu.IsOpen = false;
                await window.RunActionAsync(label, () =>
                {
                    action();
                    return Task.CompletedTask;
                });
            };
            menu.Items.Add(item);
        }

        /// <summary>
        /// Resets draft to an empty portrait sheet and the fields to a 100 × 150 cell at 0, 0.
        /// cellShape and cellDiameter keep their previous values.
        /// </summary>
        internal void CreateNew()
        {
            menu.IsOpen = false;
            window.draft.Cells.Clear();
            window.draft.Landscape = false;
            window.templateName.Clear();
            window.cellWidth.Text = "100";
            window.cellHeight.Text = "150";
            window.cellX.Text = "0";
            window.cellY.Text = "0";
            window.ShowConstructor();
        }

        /// <summary>
        /// Copies the active template's cells into draft, so constructor edits do not touch the
        /// template until it is saved. The name is prefilled, so saving under the same name
        /// replaces the template in place.
        /// </summary>
        internal void EditActive()
        {
            if (window.activeTemplate == null) return;
            menu.IsOpen = false;
            window.draft.Landscape = window.activeTemplate.Landscape;
            window.draft.Cells.Clear();
            foreach (FrameCell cell in window.activeTemplate.Cells)
                window.draft.Cells.Add(new FrameCell { X = cell.X, Y = cell.Y, Width = cell.Width, Height = cell.Height, IsRound = cell.IsRound });
            window.templateName.Text = window.activeTemplate.Name;
            window.cellWidth.Text = "100";
            window.cellHeight.Text = "150";
            window.cellX.Text = "0";
            window.cellY.Text = "0";
            window.ShowConstructor();
        }

        /// <summary>
        /// Asks for confirmation first. A "No" leaves the templates and the files untouched.
        /// </summary>
        internal void DeleteActive()
        {
            if (window.activeTemplate == null) return;
            if (MessageBox.Show(window, $"Удалить рамку \"{window.activeTemplate.Name}\"?", "Удаление рамки",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            menu.IsOpen = false;
            FrameTemplate toDelete = window.activeTemplate;
            string file = Path.Combine(window.dataDirectory, "Templates", toDelete.Name + ".json");
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // If the name matches one of these built-in names (case-insensitive), it is recorded
            // in deletedBuiltInTemplates, which SaveTemplates writes to the index.
            if (new[] { "Без рамки (A4)", "Две 90 × 130", "Четыре 90 × 130", "Одна 180 × 270" }
                    .Any(name => name.Equals(toDelete.Name, StringComparison.OrdinalIgnoreCase)))
                window.deletedBuiltInTemplates.Add(toDelete.Name);
            window.templates.Remove(toDelete);
            // The first remaining template becomes active and is applied. With none left,
            // activeTemplate is null and nothing is applied.
            window.activeTemplate = window.templates.Count > 0 ? window.templates[0] : null;
            if (window.activeTemplate != null) window.ApplyFrameTemplate();
            window.RenderFrameTiles();
            // Saving after the removal drops the name from the index Order.
            window.SaveTemplates();
            window.status.Text = "Рамка удалена";
        }
    }

    /// <summary>
    /// State and handlers for one visit to the constructor screen. ShowConstructor creates it and
    /// wires it up.
    /// </summary>
    private sealed class ConstructorView
    {
        public MainWindow window = null!;
        public ScrollViewer constructorHost = null!;
        public StackPanel rectangularFields = null!;
        public StackPanel roundFields = null!;
        public SelectionChangedEventHandler shapeChanged = null!;

        /// <summary>
        /// Wraps SaveTemplate for the Task-returning bottom-button callback. Validation exceptions
        /// surface through the returned Task.
        /// </summary>
        internal async Task SaveAsync()
        {
            window.SaveTemplate();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Hosts 32 px or smaller are skipped. Dividing by the current Zoom gives the unzoomed
        /// sheet size, and the new zoom fits that size into the host minus 32 px. Example: a 420 ×
        /// 594 surface at zoom 2 is 210 × 297; in a 500 × 400 host the zoom becomes min(468/210,
        /// 368/297) ≈ 1.24.
        /// </summary>
        internal void FitZoom()
        {
            if (constructorHost.ActualWidth <= 32 || constructorHost.ActualHeight <= 32) return;
            double width = window.constructorSurface.Width / window.constructorSurface.Zoom;
            double height = window.constructorSurface.Height / window.constructorSurface.Zoom;
            window.constructorSurface.Zoom = Math.Min((constructorHost.ActualWidth - 32) / width,
                (constructorHost.ActualHeight - 32) / height);
        }

        internal void OnHostSizeChanged(object sender, SizeChangedEventArgs e) => FitZoom();

        internal void OnHostLoaded(object sender, RoutedEventArgs e) => FitZoom();

        /// <summary>
        /// Sheet is reassigned to the same draft after the orientation flips, and then the zoom is
        /// refit.
        /// </summary>
        internal void OnLandscapeChecked(object sender, RoutedEventArgs e)
        {
            window.draft.Landscape = true;
            window.constructorSurface.Sheet = window.draft;
            FitZoom();
        }

        internal void OnPortraitChecked(object sender, RoutedEventArgs e)
        {
            window.draft.Landscape = false;
            window.constructorSurface.Sheet = window.draft;
            FitZoom();
        }

        internal void UpdateShapeFields()
        {
            bool round = window.cellShape.SelectedIndex == 1;
            rectangularFields.Visibility = round ? Visibility.Collapsed : Visibility.Visible;
            roundFields.Visibility = round ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnShapeChanged(object sender, SelectionChangedEventArgs e) => UpdateShapeFields();

        /// <summary>
        /// Detaches the stored handler when the screen unloads, so cellShape does not keep handlers
        /// from earlier visits.
        /// </summary>
        internal void OnUnloaded(object sender, RoutedEventArgs e) => window.cellShape.SelectionChanged -= shapeChanged;

        /// <summary>
        /// Does nothing without a selection. Otherwise it removes the cell, clears the selection
        /// and updates the cell count.
        /// </summary>
        internal void DeleteSelectedCell()
        {
            FrameCell? cell = window.constructorSurface.Selected;
            if (cell == null) return;
            window.draft.Cells.Remove(cell);
            window.constructorSurface.Selected = null;
            window.constructorSurface.InvalidateVisual();
            window.status.Text = $"{window.draft.Cells.Count} ячеек";
        }

        /// <summary>
        /// Asks for confirmation only when there are cells to clear.
        /// </summary>
        internal void ClearCells()
        {
            if (window.draft.Cells.Count == 0) return;
            if (MessageBox.Show(window, "Удалить все ячейки?", "Очистить рамку", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            window.draft.Cells.Clear();
            window.constructorSurface.Selected = null;
            window.constructorSurface.InvalidateVisual();
        }
    }
}
