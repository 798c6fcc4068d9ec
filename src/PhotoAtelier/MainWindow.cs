/*
 * Builds and runs the application's main window entirely in code: it holds the shared state for
 * photos, print sheets, frame templates and the photo being edited, and wires the layout and
 * constructor surfaces to the input fields that mirror them. Construction loads saved templates,
 * adds any built-in ones that are missing, creates the first sheet from the first template, then
 * builds the chrome and opens the photo screen. A license service is polled every second and on
 * window load, and is rechecked after the system resumes from sleep. Button handlers share a busy
 * flag, so only one async action runs at a time while the whole UI is disabled, and failures go to
 * a temp report file and the status bar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PhotoAtelier.Licensing;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Owned by the window: the Closed handler unsubscribes from it and disposes it.
    /// </summary>
    private readonly LicenseService license;
    /// <summary>
    /// Each tick redraws the trial countdown and asks the service to refresh if it needs to.
    /// </summary>
    private readonly DispatcherTimer licenseTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Button licenseButton;
    private LicenseWindow licenseWindow;
    private string currentScreen = "Фотографии";
    /// <summary>
    /// Set first in Closed, then checked after awaits and in dispatched callbacks so UI is not
    /// touched once the window is gone.
    /// </summary>
    private bool windowClosed;
    /// <summary>
    /// Kept on the window rather than the panel, so a rebuilt selected-photos panel reopens
    /// expanded or collapsed as before.
    /// </summary>
    private bool selectedPhotosExpanded;
    private bool catalogSelectedPhotosExpanded;
    private bool catalogSelectionRefreshQueued;
    /// <summary>
    /// Points at the Render of the most recently built catalog panel; CreateSelectedPhotosPanel
    /// overwrites it each time.
    /// </summary>
    private Action refreshCatalogSelectedPhotosPanel;
    /// <summary>
    /// Passed to the catalog panel as its entry map; layoutPhotoEntries plays the same role for the
    /// layout panel.
    /// </summary>
    private readonly Dictionary<PhotoItem, PhotoCopy> catalogPhotoEntries = new();
    private bool showFrameLibrary;
    private Button frameActionsButton;
    private Button photoNextButton;
    private Button photoOpenButton;
    private Action refreshSelectedPhotosPanel;
    private readonly Dictionary<PhotoItem, PhotoCopy> layoutPhotoEntries = new();
    private string selectedPrinterName;
    private PrintTicket savedPrintTicket;
    private readonly PrintImageCache printImageCache = new();
    private readonly DockPanel root = new();
    private readonly ContentControl content = new();
    private readonly TextBlock status = new();
    private readonly Grid topBar = new();
    private readonly StackPanel topLeft = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel topRight = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly List<PhotoItem> photos = new();
    private readonly List<PrintSheet> sheets = new();
    private readonly List<FrameTemplate> templates = new();
    private readonly List<PhotoCopy> orderedCopies = new();
    private bool hasManualPlacement;
    private bool layoutAutoFit = true;
    private double galleryScrollOffset;
    /// <summary>
    /// Case-insensitive, so a deleted built-in name stays suppressed whatever its casing;
    /// AddBuiltInTemplates skips every name in this set.
    /// </summary>
    private readonly HashSet<string> deletedBuiltInTemplates = new(StringComparer.OrdinalIgnoreCase);
    private FrameTemplate activeTemplate;
    private PrintSheet currentSheet;
    /// <summary>
    /// Set only by RunActionAsync; while true, Button clicks do nothing and closing the window is
    /// refused.
    /// </summary>
    private bool busy;
    private int photoSort;
    private string lastPhotoFolder;
    private CancellationTokenSource loadingCancellation;
    /// <summary>
    /// Per-user data folder under LocalApplicationData; the constructor creates it before templates
    /// are loaded.
    /// </summary>
    private readonly string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhotoAtelier");
    private ListBox photoTiles;
    private int photoColumns = 4;
    private readonly TextBlock selectionSummary = new() { FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.TextPrimary, Margin = new Thickness(0, 12, 0, 8) };
    private readonly SheetSurface layoutSurface = new();
    private ScrollViewer layoutHost;
    private Button previousSheetButton;
    private Button nextSheetButton;
    private TextBlock sheetPosition;
    private readonly ListBox sheetList = new();
    private readonly StackPanel frameTiles = new() { Margin = new Thickness(0) };
    private readonly TextBlock selectedInfo = new() { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
    /// <summary>
    /// Zoom in percent: 100 means scale 1.0, since the value is divided by 100 before reaching the
    /// surface.
    /// </summary>
    private readonly Slider photoScale = new() { Minimum = 5, Maximum = 2000, Value = 100, SmallChange = 1, LargeChange = 10, TickFrequency = 1, IsSnapToTickEnabled = true };
    private readonly TextBox photoZoom = Input("100");
    private readonly TextBox photoAngle = Input("0");
    private readonly Slider photoAngleSlider = new() { Minimum = -180, Maximum = 180, SmallChange = 0.1, LargeChange = 1, TickFrequency = 0.1, IsSnapToTickEnabled = true, Margin = new Thickness(0, 3, 0, 0) };
    /// <summary>
    /// While true, the slider handlers do not write back to the photo, so code can fill the
    /// controls without feeding changes into the selected photo.
    /// </summary>
    private bool updatingPhotoControls;
    private readonly PrintSheet draft = new();
    private readonly SheetSurface constructorSurface = new() { ConstructorMode = true };
    private readonly TextBox templateName = Input("Моя рамка");
    private readonly TextBox cellWidth = Input("100");
    private readonly TextBox cellHeight = Input("150");
    private readonly TextBox cellDiameter = Input("50");
    private readonly ComboBox cellShape = new() { ItemsSource = new[] { "Квадратная", "Круглая" }, SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 10) };
    private readonly TextBox cellX = Input("0");
    private readonly TextBox cellY = Input("0");
    private PhotoCopy editingPhoto;
    private Adjustments copiedStyle;
    private Placement copiedPlacement;
    private readonly Dictionary<string, Slider> colorSliders = new();
    private readonly Dictionary<string, TextBox> colorInputs = new();
    private readonly Image colorImage = new() { Stretch = Stretch.Uniform, Margin = new Thickness(24) };
    /// <summary>
    /// Initial and maximum count of one, so only one holder can be inside the guarded section at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim colorProcessing = new(1, 1);
    private int colorRequest;
    private bool settingColors;
    private bool showingOriginal;
    private bool colorScreenOpen;

    /// <summary>
    /// Windows natural-order string comparison: digit runs compare by number, so "img2" sorts
    /// before "img10".
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern int CompareLogicalNames(string left, string right);

    /// <summary>
    /// Builds the collapsible strip of selected photos: 36 px wide when collapsed, 200 px when
    /// expanded, with per-panel state kept in a SelectedPhotosPanel object and its Render stored as
    /// the window's refresh callback.
    /// </summary>
    private Border CreateSelectedPhotosPanel(bool catalog = false)
    {
        // The catalog flag chooses which remembered expansion flag and which entry dictionary the
        // panel shares with the window.
        SelectedPhotosPanel state = new() { catalog = catalog, window = this };
        state.expanded = catalog ? catalogSelectedPhotosExpanded : selectedPhotosExpanded;
        state.panelEntries = catalog ? catalogPhotoEntries : layoutPhotoEntries;
        state.panelTransition = false;
        state.transitionVersion = 0;
        state.cards = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 0, 6) };
        state.scroll = new ScrollViewer { Content = state.cards, Margin = new Thickness(6, 0, 6, 6), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        UiMotion.SmoothScroll(state.scroll, false, false);
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The action passed here is empty; the real toggle behaviour is the Click handler attached
        // below, and the icon set by the helper is replaced by the images icon.
        Button toggle = Button("", () => { });
        toggle.Content = new LucideIcon("images", 16);
        toggle.Padding = new Thickness(8);
        toggle.Width = 36;
        toggle.VerticalContentAlignment = VerticalAlignment.Top;
        toggle.Margin = new Thickness(0);
        toggle.HorizontalAlignment = HorizontalAlignment.Stretch;
        toggle.VerticalAlignment = VerticalAlignment.Stretch;
        toggle.Tag = "disclosure";
        toggle.Background = AppTheme.PanelBackground;
        AutomationProperties.SetName(toggle, "Выбранные фотографии");
        state.toggle = toggle;
        grid.Children.Add(toggle);
        Grid.SetColumn(state.scroll, 1);
        grid.Children.Add(state.scroll);
        Border panel = AppTheme.Surface(grid);
        panel.Width = state.expanded ? 200 : 36;
        panel.Margin = new Thickness(10, 0, 0, 0);
        state.panel = panel;

        // Flips the panel and writes the new state back to the window field, bumps
        // transitionVersion, then re-renders; SizeChanged returns early while panelTransition is
        // set.
        toggle.Click += (_, _) =>
        {
            state.panelTransition = true;
            state.expanded = !state.expanded;
            if (catalog) catalogSelectedPhotosExpanded = state.expanded; else selectedPhotosExpanded = state.expanded;
            panel.Width = state.expanded ? 200 : 36;
            state.transitionVersion++;
            state.panelTransition = false;
            state.Render();
        };
        // Matches the card stack width to the scroll viewport so cards lay out at the visible
        // width; an unmeasured viewport (zero width) or a difference under half a pixel is
        // ignored, which avoids needless relayouts.
        panel.SizeChanged += (_, _) =>
        {
            if (state.panelTransition) return;
            double w = state.scroll.ViewportWidth;
            if (w <= 0 || Math.Abs(state.cards.Width - w) < .5) return;
            state.transitionVersion++;
            state.cards.Width = w;
        };
        // Only the last panel created for each mode gets refreshed through these fields.
        if (catalog) refreshCatalogSelectedPhotosPanel = state.Render; else refreshSelectedPhotosPanel = state.Render;
        state.Render();
        return panel;
    }

    /// <summary>
    /// The dialog call is synchronous; a null result means it was cancelled and the previous
    /// printer and ticket are kept, and an already completed task is returned.
    /// </summary>
    private Task OpenPrintSettingsAsync()
    {
        (string PrinterName, PrintTicket Ticket)? result = PrinterPreferences.Show(
            this,
            selectedPrinterName,
            savedPrintTicket);
        if (result is not null)
        {
            selectedPrinterName = result.Value.PrinterName;
            savedPrintTicket = result.Value.Ticket;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder exists, so every read guarantees the
    /// folder is there.
    /// </summary>
    private string PresetsDirectory
    {
        get
        {
            string path = Path.Combine(dataDirectory, "Presets");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public MainWindow() : this(LicenseService.CreateDefault())
    {
    }

    /// <summary>
    /// The order matters: license hooks come first, then window chrome, then templates; if no
    /// template is available, the rest of the UI is never built.
    /// </summary>
    internal MainWindow(LicenseService license)
    {
        this.license = license;
        license.Changed += LicenseChanged;
        // Updates once right away so the countdown moves every second, then again after the
        // possibly slow refresh, unless the window closed during the await.
        licenseTimer.Tick += async (_, _) =>
        {
            UpdateLicenseUi();
            await license.RefreshIfNeededAsync();
            if (!windowClosed) UpdateLicenseUi();
        };
        Loaded += async (_, _) =>
        {
            licenseTimer.Start();
            await license.InitializeAsync();
            if (!windowClosed) UpdateLicenseUi();
        };
        // SystemEvents is static and would keep the window reachable, which is why the Closed
        // handler detaches it.
        SystemEvents.PowerModeChanged += PowerModeChanged;
        // Marks the window closed before anything else, so pending continuations and dispatched
        // calls skip their UI work.
        Closed += (_, _) =>
        {
            windowClosed = true;
            licenseTimer.Stop();
            license.Changed -= LicenseChanged;
            SystemEvents.PowerModeChanged -= PowerModeChanged;
            license.Dispose();
        };

        Title = AppName;
        WindowState = WindowState.Maximized;
        // These take effect only when the user restores the window from maximized.
        Width = 1280;
        Height = 720;
        MinWidth = 1024;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = AppTheme.Font;
        FontSize = 13;
        Background = AppTheme.WindowBackground;
        root.Background = AppTheme.WindowBackground;
        AppTheme.StyleTitleBar(this);
        Foreground = AppTheme.TextPrimary;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        Content = root;

        Directory.CreateDirectory(dataDirectory);
        // Built-ins are added after the saved templates, so a saved template with a built-in's
        // name wins and the built-in is skipped.
        LoadTemplates();
        AddBuiltInTemplates();
        // Without a template there is no sheet to build, so only the status line is shown;
        // licenseButton stays null and UpdateLicenseUi returns early.
        if (templates.Count == 0)
        {
            Notify("Не удалось загрузить рамки");
            root.Children.Add(status);
            return;
        }

        activeTemplate = templates[0];
        currentSheet = PrintSheet.FromTemplate(activeTemplate);
        sheets.Add(currentSheet);
        BuildNavigation();

        status.Margin = new Thickness(22, 9, 22, 10);
        status.FontSize = 11;
        status.Foreground = AppTheme.TextSecondary;
        status.TextWrapping = TextWrapping.Wrap;
        DockPanel statusBar = new();
        // Docked right and added before the status text, so the status, as the last child, fills
        // the remaining width of the bar.
        licenseButton = Button("Активировать", ShowLicenseWindow);
        licenseButton.Tag = "quiet";
        licenseButton.MinHeight = 28;
        licenseButton.FontSize = 12;
        licenseButton.Margin = new Thickness(0, 4, 12, 4);
        DockPanel.SetDock(licenseButton, Dock.Right);
        statusBar.Children.Add(licenseButton);
        statusBar.Children.Add(status);
        // The status bar is docked before content is added, so content takes all the space left
        // over.
        DockPanel.SetDock(statusBar, Dock.Bottom);
        root.Children.Add(statusBar);
        content.Margin = new Thickness(0, 10, 0, 0);
        root.Children.Add(content);

        layoutSurface.SelectionChanged += _ => UpdatePhotoFields();
        layoutSurface.GeometryChanged += UpdatePhotoFields;
        layoutSurface.ViewZoomRequested += factor => ZoomSurface(layoutSurface, factor);
        constructorSurface.ViewZoomRequested += factor => ZoomSurface(constructorSurface, factor);
        layoutSurface.PhotoPlacementChanged += RecordManualPlacement;
        // Drag reordering in the sheet list is handed to MoveSheet.
        ListReorder.Enable<PrintSheet>(sheetList, MoveSheet);
        // Opens the colour screen only for a cell that holds a photo, and not while an action is
        // running.
        layoutSurface.PhotoDoubleClicked += cell =>
        {
            if (!busy && cell.Photo != null) ShowColorScreen(cell.Photo);
        };
        layoutSurface.PhotoRightClicked += cell =>
        {
            if (!busy && cell.Photo != null) ShowLayoutPhotoContextMenu(cell);
        };
        // Mirrors the selected frame cell into the fields; the diameter field takes Width because
        // a round cell is described by its width.
        constructorSurface.SelectionChanged += cell =>
        {
            if (cell == null) return;
            cellWidth.Text = Format(cell.Width);
            cellHeight.Text = Format(cell.Height);
            cellDiameter.Text = Format(cell.Width);
            cellShape.SelectedIndex = cell.IsRound ? 1 : 0;
            cellX.Text = Format(cell.X);
            cellY.Text = Format(cell.Y);
        };
        // Dragging a cell changes only its position, so only X and Y are refreshed.
        constructorSurface.GeometryChanged += () =>
        {
            FrameCell selected = constructorSurface.Selected;
            if (selected == null) return;
            cellX.Text = Format(selected.X);
            cellY.Text = Format(selected.Y);
        };
        constructorSurface.Notice += message => status.Text = message;

        photoScale.ValueChanged += (_, _) =>
        {
            if (!updatingPhotoControls) layoutSurface.SetPhotoZoom(photoScale.Value / 100, null);
        };
        photoScale.MouseDoubleClick += (_, _) => photoScale.Value = 100;
        // One wheel notch moves the zoom by 1 percent, clamped to 5–2000; marking it handled stops
        // the wheel from also scrolling the parent.
        photoScale.MouseWheel += (_, e) =>
        {
            double step = e.Delta > 0 ? 1 : -1;
            photoScale.Value = Math.Clamp(photoScale.Value + step, photoScale.Minimum, photoScale.Maximum);
            e.Handled = true;
        };
        photoZoom.LostFocus += (_, _) => CommitPhotoZoom();
        photoAngle.ToolTip = "Угол в градусах, например −1,5. Стрелки вверх/вниз: шаг 0,1°.";
        AutomationProperties.SetName(photoAngle, "Угол поворота фотографии в градусах");
        photoAngle.LostFocus += (_, _) => CommitPhotoAngle();
        AutomationProperties.SetName(photoAngleSlider, "Угол поворота фотографии");
        // Rounds to two decimals, so a slider value of 12.3456 becomes 12.35, then syncs the text
        // box and redraws the surface.
        photoAngleSlider.ValueChanged += (_, _) =>
        {
            if (updatingPhotoControls || layoutSurface.Selected?.Photo is not PhotoCopy photo) return;
            photo.Angle = Math.Round(photoAngleSlider.Value, 2);
            photoAngle.Text = Format(photo.Angle);
            layoutSurface.InvalidateVisual();
        };
        // Enter commits the typed angle; Up and Down first step the parsed value by 0.1 (for
        // example "1.5" becomes "1.6") and then commit, and unparsable text is committed as it is.
        photoAngle.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CommitPhotoAngle();
                e.Handled = true;
                return;
            }

            if ((e.Key == Key.Up || e.Key == Key.Down) && photoAngle.IsEnabled)
            {
                if (TryNumber(photoAngle.Text, out double angle))
                {
                    photoAngle.Text = Format(angle + (e.Key == Key.Up ? 0.1 : -0.1));
                }
                CommitPhotoAngle();
                e.Handled = true;
            }
        };
        photoZoom.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            CommitPhotoZoom();
            e.Handled = true;
        };
        // Pending loading is always cancelled; if an action is still running, the close is refused
        // and the user is asked to wait.
        Closing += (_, e) =>
        {
            loadingCancellation?.Cancel();
            if (!busy) return;
            e.Cancel = true;
            status.Text = "Дождись завершения текущей операции";
        };
        ShowPhotos();
    }

    /// <summary>
    /// Four fixed layouts in millimetres on an A4 sheet (210 × 297); for two 90 × 130 cells at X 12
    /// and 108, the cells end at 102 and 198, which leaves a 6 mm gap and 12 mm side margins.
    /// </summary>
    private void AddBuiltInTemplates()
    {
        var builtIns = new[]
        {
            new { Name = "Без рамки (A4)", Cells = new[] { new { X = 0d, Y = 0d, Width = 210d, Height = 297d } } },
            new { Name = "Две 90 × 130", Cells = new[] { new { X = 12d, Y = 15d, Width = 90d, Height = 130d }, new { X = 108d, Y = 15d, Width = 90d, Height = 130d } } },
            new { Name = "Четыре 90 × 130", Cells = new[] { new { X = 12d, Y = 15d, Width = 90d, Height = 130d }, new { X = 108d, Y = 15d, Width = 90d, Height = 130d }, new { X = 12d, Y = 152d, Width = 90d, Height = 130d }, new { X = 108d, Y = 152d, Width = 90d, Height = 130d } } },
            new { Name = "Одна 180 × 270", Cells = new[] { new { X = 15d, Y = 13.5, Width = 180d, Height = 270d } } }
        };
        foreach (var builtIn in builtIns)
        {
            // A built-in is skipped if the user deleted it or if a template with the same name,
            // ignoring case, already exists.
            if (deletedBuiltInTemplates.Contains(builtIn.Name) || templates.Any(template => string.Equals(template.Name, builtIn.Name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            templates.Add(new FrameTemplate
            {
                Name = builtIn.Name,
                Cells = builtIn.Cells.Select(cell => new FrameCell { X = cell.X, Y = cell.Y, Width = cell.Width, Height = cell.Height }).ToList()
            });
        }
    }

    private static SolidColorBrush Rgb(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// Invariant culture, up to two decimals, no trailing zeros: 1.256 gives "1.26" and 3 gives
    /// "3".
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private static TextBox Input(string value) => new()
    {
        Text = value,
        MinWidth = 60,
        Margin = new Thickness(0, 2, 0, 5)
    };

    private static TextBlock Text(string value) => new()
    {
        Text = value,
        Foreground = AppTheme.TextSecondary,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Margin = new Thickness(0, 2, 0, 2)
    };

    private static TextBlock BrandLabel(double width) => new()
    {
        Text = AppName,
        FontSize = 23,
        FontWeight = FontWeights.Bold,
        Foreground = AppTheme.TextPrimary,
        Width = width,
        VerticalAlignment = VerticalAlignment.Center
    };

    private static TextBlock Heading(string value) => new()
    {
        Text = value,
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        Foreground = AppTheme.TextPrimary,
        Margin = new Thickness(0, 2, 0, 14)
    };

    /// <summary>
    /// Keeps the first character and lowercases the rest, so "ЯРКОСТЬ" becomes "Яркость"; "RGB" and
    /// strings shorter than two characters are left as they are.
    /// </summary>
    private static TextBlock SectionLabel(string value) => new()
    {
        Text = value == "RGB" || value.Length < 2 ? value : value.Substring(0, 1) + value.Substring(1).ToLowerInvariant(),
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = AppTheme.TextSecondary,
        Margin = new Thickness(0, 8, 0, 5)
    };

    private static Border Divider() => new()
    {
        Height = 1,
        Background = AppTheme.PanelBorder,
        Margin = new Thickness(0, 14, 0, 12)
    };

    /// <summary>
    /// Synchronous button: clicks are ignored while busy, and any exception is reported through
    /// ShowError under the button's title; it does not set busy itself.
    /// </summary>
    private Button Button(string title, Action action)
    {
        Button button = new() { Content = title };
        LucideIcons.Apply(button);
        button.Click += (_, _) =>
        {
            if (busy) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ShowError(title, ex);
            }
        };
        return button;
    }

    private Button AsyncButton(string title, Func<Task> action)
    {
        Button button = new() { Content = title };
        LucideIcons.Apply(button);
        button.Click += async (_, _) => await RunActionAsync(title, action);
        return button;
    }

    /// <summary>
    /// Runs one async action at a time: busy and the disabled root block other input until the
    /// finally block re-enables them and refreshes the license label.
    /// </summary>
    private async Task RunActionAsync(string title, Func<Task> action)
    {
        if (busy) return;
        busy = true;
        root.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ShowError(title, ex);
        }
        finally
        {
            root.IsEnabled = true;
            busy = false;
            UpdateLicenseUi();
        }
    }

    /// <summary>
    /// Writes a report with time, action, exception and a print-error description to one temp file,
    /// overwriting the last one; a failed write is swallowed so the status message still appears.
    /// </summary>
    private void ShowError(string action, Exception ex)
    {
        string report = $"Дата: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" + $"Действие: {action}\n\n" + ex.ToString() + "\n\n" + DescribePrintError(ex);
        string path = Path.Combine(Path.GetTempPath(), "PhotoAtelier-error.txt");
        try
        {
            File.WriteAllText(path, report);
        }
        catch
        {
        }
        Notify(ex.Message);
    }

    internal void Notify(string message)
    {
        // Newlines become " · " to keep the status on one line, while the tooltip holds the full
        // text.
        status.Text = message.Replace("\r\n", " · ").Replace("\n", " · ");
        status.ToolTip = message;
    }

    /// <summary>
    /// Marshals through the dispatcher, so the update runs on the UI thread whichever thread raises
    /// Changed.
    /// </summary>
    private void LicenseChanged()
    {
        if (!windowClosed)
        {
            Dispatcher.InvokeAsync(UpdateLicenseUi);
        }
    }

    private void PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume && !windowClosed)
        {
            // After wake from sleep the trial session is invalidated on the UI thread, so it is
            // checked again.
            Dispatcher.InvokeAsync(() => license.InvalidateTrialSession());
        }
    }

    private void UpdateLicenseUi()
    {
        if (licenseButton is null) return;
        LicenseStatus state = license.Status;
        string text = state.Title;
        // The countdown replaces the status title only for a usable trial with a known end; for
        // example, 2 days 5 hours left shows "2 д 5 ч", and under a day shows hours and minutes.
        if (state.CanUse && state.HasTrial && license.TrialEndsAt is DateTimeOffset trialEnd)
        {
            TimeSpan left = trialEnd - DateTimeOffset.Now;
            // A trial that has already ended is shown as zero instead of a negative time.
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            text = left.TotalDays >= 1
                ? $"Пробный период: {(int)left.TotalDays} д {left.Hours} ч"
                : $"Пробный период: {left.Hours} ч {left.Minutes} мин";
        }
        licenseButton.Content = text;
        licenseButton.ToolTip = state.Detail;
    }

    private void ShowLicenseWindow()
    {
        // Only one license window exists at a time; a second request restores and activates it
        // instead.
        if (licenseWindow is not null)
        {
            if (licenseWindow.WindowState == WindowState.Minimized) licenseWindow.WindowState = WindowState.Normal;
            licenseWindow.Activate();
            return;
        }

        licenseWindow = new LicenseWindow(license) { Owner = this };
        // Clearing the field when the window closes lets the next request create a new one.
        licenseWindow.Closed += (_, _) => licenseWindow = null!;
        licenseWindow.Show();
    }

    /// <summary>
    /// Soft gate for features: it returns false, explains why in the status bar and opens the
    /// license window.
    /// </summary>
    private bool CheckFeatureAccess()
    {
        LicenseStatus state = license.Status;
        if (state.CanUse) return true;
        Notify("Нужна лицензия: " + state.Detail);
        ShowLicenseWindow();
        return false;
    }

    /// <summary>
    /// Hard gate for output: it throws, so the Button or RunActionAsync wrapper catches it and
    /// reports it through ShowError.
    /// </summary>
    private void RequireOutputLicense()
    {
        LicenseStatus state = license.Status;
        if (!state.CanUse) throw new InvalidOperationException("Нужна лицензия: " + state.Detail);
    }
}
