/*
 * Hosts a full-screen clone-stamp editor for a single JPEG. The image is loaded into a
 * WriteableBitmap that a CloneStampTool paints on. Mouse and key handlers turn screen positions
 * into image pixels through viewZoom, drive stamping, panning, zoom and brush size, and draw the
 * brush and source circles on an overlay canvas. The canEdit predicate is checked before each
 * stroke, after Alt+click sets a source, and twice during save. Saving writes a temporary JPEG,
 * copies the source file's metadata into it, and then replaces the original file before closing
 * the window.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PhotoAtelier;

public class CloneStampEditor : Window
{
    /// <summary>
    /// Gate for stamping and saving, evaluated on every check rather than cached. The public
    /// constructor passes a predicate that returns false, so windows built that way refuse every
    /// edit.
    /// </summary>
    private readonly Func<bool> canEdit;
    private readonly Image imageControl;
    private readonly Canvas overlayCanvas;
    private readonly Ellipse brushCursor;
    private readonly Ellipse sourceCursor;
    private readonly Line sourceCrosshair1;
    private readonly Line sourceCrosshair2;
    private readonly ScrollViewer scrollViewer;
    private readonly Grid imageGrid;
    private readonly Slider brushSizeSlider;
    private readonly Slider hardnessSlider;
    private readonly TextBlock zoomLabel;
    private readonly TextBlock brushSizeLabel;
    private readonly TextBlock hardnessLabel;
    private readonly string imagePath;
    private readonly CloneStampTool tool = new CloneStampTool();
    private double viewZoom = 1.0;
    /// <summary>
    /// Image-space vector from the brush centre to the sample point, fixed for the length of a
    /// stroke. It is (0,0) right after Alt+click and null before any source has been set.
    /// </summary>
    private Point? relativeOffset;
    private bool isStamping = false;
    private bool hasUnsavedChanges = false;
    private bool isPanning = false;
    private Point? panStartMouse = null;
    private Point? panStartScroll = null;

    /// <summary>True when the editor closed with a saved edit.</summary>
    public bool ImageSaved { get; private set; }

    /// <summary>
    /// Opens the editor with a canEdit predicate of false: the image can be viewed, panned and
    /// zoomed, but not stamped or saved.
    /// </summary>
    public CloneStampEditor(string path)
        : this(path, () => false)
    {
    }

    internal CloneStampEditor(string path, Func<bool> canEdit)
    {
        this.canEdit = canEdit;
        imagePath = path;
        Title = $"Штамп - {System.IO.Path.GetFileName(path)}";
        WindowState = WindowState.Maximized;
        Background = AppTheme.WindowBackground;
        Foreground = AppTheme.TextPrimary;
        FontFamily = AppTheme.Font;
        AppTheme.StyleTitleBar(this);

        var root = new Grid();
        Content = root;

        // The bar heights of 60 and 80 are repeated as the scroll viewer's top and bottom margins
        // below, so the image area fits exactly between the two bars.
        var topBar = new Border
        {
            Background = AppTheme.PanelBackground,
            BorderBrush = AppTheme.PanelBorder,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 60,
            VerticalAlignment = VerticalAlignment.Top
        };
        var topBarStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(20, 10, 20, 10)
        };
        topBar.Child = topBarStack;

        var cancelBtn = CreateButton("Отмена", 120);
        cancelBtn.Click += (_, _) => Close();
        topBarStack.Children.Add(cancelBtn);

        var saveBtn = CreateButton("Сохранить", 120);
        saveBtn.Tag = "primary";
        // Local values take precedence over style values in WPF. Clearing them lets any style
        // keyed on the "primary" tag supply this button's colours.
        saveBtn.ClearValue(Control.BackgroundProperty);
        saveBtn.ClearValue(Control.BorderBrushProperty);
        saveBtn.ClearValue(Control.ForegroundProperty);
        saveBtn.Margin = new Thickness(10, 0, 0, 0);
        saveBtn.Click += (_, _) => SaveImage();
        topBarStack.Children.Add(saveBtn);

        topBarStack.Children.Add(new Border { Width = 40 });

        zoomLabel = new TextBlock
        {
            Text = "Масштаб: 100%",
            Foreground = AppTheme.TextPrimary,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 30, 0)
        };
        topBarStack.Children.Add(zoomLabel);

        root.Children.Add(topBar);

        var bottomBar = new Border
        {
            Background = AppTheme.PanelBackground,
            BorderBrush = AppTheme.PanelBorder,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Height = 80,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        var bottomBarStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(20, 10, 20, 10),
            VerticalAlignment = VerticalAlignment.Center
        };
        bottomBar.Child = bottomBarStack;

        var brushSizeStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 0, 40, 0)
        };
        brushSizeLabel = new TextBlock
        {
            Text = "Размер: 50px",
            Foreground = AppTheme.TextPrimary,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 5)
        };
        // The slider snaps to steps of 5 within 5–500. The wheel and bracket-key handlers use the
        // same step and limits, so every path lands on a valid tick.
        brushSizeSlider = new Slider
        {
            Minimum = 5,
            Maximum = 500,
            Value = 50,
            Width = 250,
            TickFrequency = 5,
            IsSnapToTickEnabled = true
        };
        brushSizeSlider.ValueChanged += BrushSizeSlider_ValueChanged;
        brushSizeStack.Children.Add(brushSizeLabel);
        brushSizeStack.Children.Add(brushSizeSlider);
        bottomBarStack.Children.Add(brushSizeStack);

        var hardnessStack = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        hardnessLabel = new TextBlock
        {
            Text = "Жёсткость: 50%",
            Foreground = AppTheme.TextPrimary,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 5)
        };
        hardnessSlider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            Value = 50,
            Width = 250,
            TickFrequency = 1,
            IsSnapToTickEnabled = true
        };
        hardnessSlider.ValueChanged += HardnessSlider_ValueChanged;
        hardnessStack.Children.Add(hardnessLabel);
        hardnessStack.Children.Add(hardnessSlider);
        bottomBarStack.Children.Add(hardnessStack);

        root.Children.Add(bottomBar);

        scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 60, 0, 80),
            Background = AppTheme.InsetBackground
        };

        var centeringGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        scrollViewer.Content = centeringGrid;

        // Sized in LoadImage and UpdateTransform to pixel size × viewZoom. All mouse handlers are
        // attached here, so positions read from this grid start at the image's top-left corner.
        imageGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        centeringGrid.Children.Add(imageGrid);

        imageControl = new Image { Stretch = Stretch.Fill };
        imageGrid.Children.Add(imageControl);

        // The overlay is a sibling of imageGrid, stretched over the whole centering grid so the
        // cursors can be drawn past the image edges. Hit testing is off so mouse events pass
        // through to imageGrid.
        overlayCanvas = new Canvas
        {
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        centeringGrid.Children.Add(overlayCanvas);

        brushCursor = new Ellipse
        {
            Stroke = Brushes.White,
            StrokeThickness = 2,
            Width = 50,
            Height = 50,
            Visibility = Visibility.Collapsed
        };
        overlayCanvas.Children.Add(brushCursor);

        sourceCursor = new Ellipse
        {
            Stroke = Brushes.Red,
            StrokeThickness = 2,
            Width = 50,
            Height = 50,
            Visibility = Visibility.Collapsed
        };
        overlayCanvas.Children.Add(sourceCursor);

        sourceCrosshair1 = new Line
        {
            Stroke = Brushes.Red,
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed
        };
        overlayCanvas.Children.Add(sourceCrosshair1);

        sourceCrosshair2 = new Line
        {
            Stroke = Brushes.Red,
            StrokeThickness = 1,
            Visibility = Visibility.Collapsed
        };
        overlayCanvas.Children.Add(sourceCrosshair2);

        root.Children.Add(scrollViewer);

        imageGrid.MouseMove += ImageGrid_MouseMove;
        imageGrid.MouseLeftButtonDown += ImageGrid_MouseLeftButtonDown;
        imageGrid.MouseLeftButtonUp += ImageGrid_MouseLeftButtonUp;
        // The preview (tunnelling) wheel event is used, and the handler marks it handled. This
        // stops the ScrollViewer from also scrolling on the same wheel turn.
        imageGrid.PreviewMouseWheel += ImageGrid_MouseWheel;
        imageGrid.MouseDown += ImageGrid_MouseDown;
        imageGrid.MouseUp += ImageGrid_MouseUp;
        // Hides every overlay shape when the pointer leaves the image. They reappear on the next
        // MouseMove over a valid pixel.
        imageGrid.MouseLeave += (_, _) =>
        {
            brushCursor.Visibility = Visibility.Collapsed;
            sourceCursor.Visibility = Visibility.Collapsed;
            sourceCrosshair1.Visibility = Visibility.Collapsed;
            sourceCrosshair2.Visibility = Visibility.Collapsed;
        };

        KeyDown += CloneStampEditor_KeyDown;
        // Loading waits for Loaded so the scroll viewer has a real ActualWidth and ActualHeight to
        // fit the image into.
        Loaded += (_, _) => LoadImage();
        Closing += CloneStampEditor_Closing;
    }

    private Button CreateButton(string text, double width)
    {
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = 36,
            FontSize = 14,
            Background = AppTheme.RaisedBackground,
            Foreground = AppTheme.TextPrimary,
            BorderBrush = AppTheme.PanelBorder,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        LucideIcons.Apply(button);
        return button;
    }

    private void LoadImage()
    {
        try
        {
            // Keeps the decoded bitmap only for its pixel size. The WriteableBitmap copy is both
            // what the tool edits and what the Image control shows, so strokes appear without
            // resetting Source.
            var bitmap = PhotoEngine.LoadJpeg(imagePath);
            var workingImage = new WriteableBitmap(bitmap);
            tool.WorkingImage = workingImage;
            imageControl.Source = workingImage;

            ViewZoomMotion.Cancel(scrollViewer);
            scrollViewer.UpdateLayout();
            // Fit-to-window zoom with 24 px of slack, capped at 1 so small images are never
            // enlarged. Example: a 1200×800 viewport and a 4000×3000 image give min(1176/4000,
            // 776/3000) ≈ 0.2587, which the label shows as 25%.
            viewZoom = Math.Clamp(
                Math.Min(
                    Math.Max(1, scrollViewer.ActualWidth - 24) / bitmap.PixelWidth,
                    Math.Max(1, scrollViewer.ActualHeight - 24) / bitmap.PixelHeight),
                0.01,
                1);
            UpdateTransform();
            // A second layout pass is needed so ScrollableWidth and ScrollableHeight reflect the
            // new grid size before centring.
            scrollViewer.UpdateLayout();
            // Offsets are in scaled pixels: ScrollableWidth / 2 puts the
            // viewport's centre column at the image's centre column.
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.ScrollableWidth / 2);
            scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight / 2);
            UpdateZoomLabel();
        }
        catch (Exception ex)
        {
            // Any load failure, including one from the engine's decoder, shows the message and
            // closes the window. ImageSaved stays false.
            MessageBox.Show(this, $"Ошибка загрузки изображения:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// Scales the image by the current zoom factor.
    /// </summary>
    private void UpdateTransform()
    {
        if (tool.WorkingImage == null)
        {
            return;
        }

        // Sizes the grid and the Fill-stretched Image together, so a 4000 px wide image at zoom
        // 0.25 becomes a 1000 px wide box. This size is what the scroll viewer scrolls over.
        double scaledWidth = tool.WorkingImage.PixelWidth * viewZoom;
        double scaledHeight = tool.WorkingImage.PixelHeight * viewZoom;
        imageGrid.Width = scaledWidth;
        imageGrid.Height = scaledHeight;
        imageControl.Width = scaledWidth;
        imageControl.Height = scaledHeight;
    }

    private void UpdateZoomLabel()
    {
        // The cast truncates rather than rounds, so 0.2587 shows as 25%.
        zoomLabel.Text = $"Масштаб: {(int)(viewZoom * 100)}%";
    }

    private void BrushSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only the tool's brush size changes here. The on-screen circle picks up the new size on
        // the next MouseMove.
        tool.BrushSize = e.NewValue;
        brushSizeLabel.Text = $"Размер: {(int)e.NewValue}px";
    }

    private void HardnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        tool.Hardness = e.NewValue;
        hardnessLabel.Text = $"Жёсткость: {(int)e.NewValue}%";
    }

    private void ImageGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (tool.WorkingImage == null)
        {
            return;
        }

        // Panning takes priority over cursor drawing and stamping. While the middle button is
        // held, each move only shifts the scroll offsets.
        if (isPanning && panStartMouse.HasValue && panStartScroll.HasValue)
        {
            Point current = e.GetPosition(scrollViewer);
            // Offsets are computed from the press position, not the last move, so rounding errors
            // do not build up. Dragging 30 px to the right lowers the horizontal offset by 30, and
            // the content follows the pointer.
            double dx = panStartMouse.Value.X - current.X;
            double dy = panStartMouse.Value.Y - current.Y;
            scrollViewer.ScrollToHorizontalOffset(panStartScroll.Value.X + dx);
            scrollViewer.ScrollToVerticalOffset(panStartScroll.Value.Y + dy);
            return;
        }

        Point screenPos = e.GetPosition(sender as IInputElement);
        Point imagePos = ScreenToImage(screenPos);

        // Positions outside the image hide all cursors and return early. A captured stroke dragged
        // off the image therefore paints nothing until it comes back.
        if (imagePos.X < 0 || imagePos.Y < 0 ||
            imagePos.X >= tool.WorkingImage.PixelWidth || imagePos.Y >= tool.WorkingImage.PixelHeight)
        {
            brushCursor.Visibility = Visibility.Collapsed;
            sourceCursor.Visibility = Visibility.Collapsed;
            sourceCrosshair1.Visibility = Visibility.Collapsed;
            sourceCrosshair2.Visibility = Visibility.Collapsed;
            return;
        }

        // The brush circle is drawn at brush size × zoom and centred by subtracting half. Example:
        // a 50 px brush at zoom 0.5 draws a 25 px circle with its corner 12.5 px up and left of
        // the pointer.
        double brushDisplaySize = tool.BrushSize * viewZoom;
        Point brushAbsolutePos = ImageToCanvasAbsolute(imagePos);

        brushCursor.Width = brushDisplaySize;
        brushCursor.Height = brushDisplaySize;
        brushCursor.Visibility = Visibility.Visible;
        Canvas.SetLeft(brushCursor, brushAbsolutePos.X - brushDisplaySize / 2);
        Canvas.SetTop(brushCursor, brushAbsolutePos.Y - brushDisplaySize / 2);

        if (tool.SourcePoint.HasValue && relativeOffset.HasValue)
        {
            // The sample point follows the pointer at the fixed offset. It is only drawn while it
            // falls inside the image.
            var sourceTargetPos = new Point(imagePos.X + relativeOffset.Value.X, imagePos.Y + relativeOffset.Value.Y);

            if (sourceTargetPos.X >= 0 && sourceTargetPos.Y >= 0 &&
                sourceTargetPos.X < tool.WorkingImage.PixelWidth && sourceTargetPos.Y < tool.WorkingImage.PixelHeight)
            {
                Point sourceAbsolutePos = ImageToCanvasAbsolute(sourceTargetPos);

                sourceCursor.Width = brushDisplaySize;
                sourceCursor.Height = brushDisplaySize;
                sourceCursor.Visibility = Visibility.Visible;
                Canvas.SetLeft(sourceCursor, sourceAbsolutePos.X - brushDisplaySize / 2);
                Canvas.SetTop(sourceCursor, sourceAbsolutePos.Y - brushDisplaySize / 2);

                sourceCrosshair1.Visibility = Visibility.Visible;
                sourceCrosshair2.Visibility = Visibility.Visible;
                // Crosshair arms scale with zoom, so they span 10 image pixels on each side of the
                // sample point.
                double crossHairSize = 10 * viewZoom;
                sourceCrosshair1.X1 = sourceAbsolutePos.X - crossHairSize;
                sourceCrosshair1.Y1 = sourceAbsolutePos.Y;
                sourceCrosshair1.X2 = sourceAbsolutePos.X + crossHairSize;
                sourceCrosshair1.Y2 = sourceAbsolutePos.Y;
                sourceCrosshair2.X1 = sourceAbsolutePos.X;
                sourceCrosshair2.Y1 = sourceAbsolutePos.Y - crossHairSize;
                sourceCrosshair2.X2 = sourceAbsolutePos.X;
                sourceCrosshair2.Y2 = sourceAbsolutePos.Y + crossHairSize;
            }
            else
            {
                sourceCursor.Visibility = Visibility.Collapsed;
                sourceCrosshair1.Visibility = Visibility.Collapsed;
                sourceCrosshair2.Visibility = Visibility.Collapsed;
            }
        }

        if (isStamping)
        {
            // The tool's SourcePoint is swapped to the moving sample position for one ApplyStamp
            // call, then restored. The stored anchor therefore stays the Alt+click point across
            // strokes. Example: anchor (100,100) and a stroke that started at (300,150) give an
            // offset of (-200,-50), so moving to (310,150) samples at (110,100).
            if (tool.SourcePoint.HasValue && canEdit())
            {
                Point anchor = tool.SourcePoint.Value;
                tool.SourcePoint = new Point(imagePos.X + relativeOffset!.Value.X, imagePos.Y + relativeOffset.Value.Y);
                tool.ApplyStamp(imagePos);
                tool.SourcePoint = anchor;
                hasUnsavedChanges = true;
            }
        }
    }

    private void ImageGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Shows the refusal notice in the zoom label. The next wheel zoom overwrites it.
        if (!canEdit())
        {
            zoomLabel.Text = "Для редактирования активируйте лицензию.";
            return;
        }

        if (tool.WorkingImage == null)
        {
            return;
        }

        Point screenPos = e.GetPosition(sender as IInputElement);
        Point imagePos = ScreenToImage(screenPos);

        // Alt+click only sets the source. The zero offset makes the red circle sit on the brush
        // until the next stroke computes the real offset.
        if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
        {
            tool.SourcePoint = imagePos;
            relativeOffset = new Point(0, 0);
            e.Handled = true;
        }
        else if (tool.SourcePoint.HasValue)
        {
            // One undo snapshot is pushed per stroke, before its first stamp, so a whole drag
            // undoes as one step. The offset is fixed from this click for the rest of the stroke.
            tool.PushUndo();
            relativeOffset = new Point(
                tool.SourcePoint.Value.X - imagePos.X,
                tool.SourcePoint.Value.Y - imagePos.Y
            );
            tool.ApplyStamp(imagePos);
            hasUnsavedChanges = true;
            isStamping = true;
            // Capturing the mouse keeps MouseMove and the button-up event arriving even when the
            // pointer leaves the grid mid-stroke.
            Mouse.Capture(sender as IInputElement);
            e.Handled = true;
        }
    }

    private void ImageGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is released only when a stroke was in progress. This avoids dropping a
        // middle-button pan capture on a stray left release.
        if (isStamping) Mouse.Capture(null);
        isStamping = false;
        e.Handled = true;
    }

    private void ImageGrid_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
        {
            if (tool.WorkingImage == null)
            {
                return;
            }

            // Animate the zoom factor — the transform and the label follow
            // its frames, so scroll and zoom ease together.
            double target = Math.Clamp(
                ViewZoomMotion.Target(scrollViewer, viewZoom) * (e.Delta > 0 ? 1.1 : 1 / 1.1),
                0.01,
                8);
            // The callback runs for each animated value, keeping viewZoom, the grid size and the
            // label in step while the motion plays.
            ViewZoomMotion.ZoomTo(scrollViewer, imageGrid, viewZoom, target, value =>
            {
                viewZoom = value;
                UpdateTransform();
                UpdateZoomLabel();
            });
        }
        else
        {
            // A plain wheel turn resizes the brush by one slider tick. Setting the slider raises
            // ValueChanged, which updates the tool and the label.
            double sizeChange = e.Delta > 0 ? 5 : -5;
            brushSizeSlider.Value = Math.Clamp(brushSizeSlider.Value + sizeChange, 5, 500);
        }
        e.Handled = true;
    }

    private void ImageGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only the middle button starts a pan. It records the start pointer position and scroll
        // offsets that MouseMove measures against.
        if (e.ChangedButton == MouseButton.Middle)
        {
            isPanning = true;
            panStartMouse = e.GetPosition(scrollViewer);
            panStartScroll = new Point(scrollViewer.HorizontalOffset, scrollViewer.VerticalOffset);
            Mouse.Capture(sender as IInputElement);
            e.Handled = true;
        }
    }

    private void ImageGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle && isPanning)
        {
            isPanning = false;
            panStartMouse = null;
            panStartScroll = null;
            Mouse.Capture(null);
            e.Handled = true;
        }
    }

    private void CloneStampEditor_KeyDown(object sender, KeyEventArgs e)
    {
        // The bracket keys step the brush size by 5 within 5–500, through the slider so the tool
        // and the label stay in sync.
        if (e.Key == Key.OemOpenBrackets)
        {
            brushSizeSlider.Value = Math.Max(5, brushSizeSlider.Value - 5);
            e.Handled = true;
        }
        else if (e.Key == Key.OemCloseBrackets)
        {
            brushSizeSlider.Value = Math.Min(500, brushSizeSlider.Value + 5);
            e.Handled = true;
        }
        else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (tool.CanUndo)
            {
                tool.Undo();
                hasUnsavedChanges = true;
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (tool.CanRedo)
            {
                tool.Redo();
                hasUnsavedChanges = true;
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Maps a point in screen coordinates to a point in image pixel space.
    /// </summary>
    private Point ScreenToImage(Point screenPos)
    {
        if (tool.WorkingImage == null)
        {
            return new Point(0, 0);
        }

        // Expects a position relative to imageGrid, whose origin is the image's top-left corner.
        // At zoom 0.25, a point 100 px in maps to pixel 400. The result is not clamped; callers
        // bounds-check it.
        double imageX = screenPos.X / viewZoom;
        double imageY = screenPos.Y / viewZoom;
        return new Point(imageX, imageY);
    }

    private Point ImageToCanvasAbsolute(Point imagePos)
    {
        if (tool.WorkingImage == null)
        {
            return new Point(0, 0);
        }

        // Canvas coordinates match the centering grid's, because the stretched canvas shares its
        // origin. The grid's offset inside that parent is added to the zoomed pixel position.
        Point gridOrigin = imageGrid.TranslatePoint(new Point(0, 0), overlayCanvas.Parent as UIElement);
        double displayX = imagePos.X * viewZoom;
        double displayY = imagePos.Y * viewZoom;

        return new Point(gridOrigin.X + displayX, gridOrigin.Y + displayY);
    }

    private void SaveImage()
    {
        if (!canEdit())
        {
            zoomLabel.Text = "Для сохранения активируйте лицензию.";
            return;
        }

        if (tool.WorkingImage == null)
        {
            return;
        }

        string? tempPath = null;
        try
        {
            int w = tool.WorkingImage.PixelWidth;
            int h = tool.WorkingImage.PixelHeight;
            // The stride assumes four bytes per pixel, matching the Bgra32 format declared when
            // the pixels are rewrapped below.
            int stride = w * 4;
            byte[] pixels = new byte[stride * h];
            tool.WorkingImage.CopyPixels(pixels, stride, 0);

            var bitmapToSave = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            // The frozen copy is separate from the live WriteableBitmap, so encoding does not
            // depend on later edits.
            bitmapToSave.Freeze();

            var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
            encoder.Frames.Add(BitmapFrame.Create(bitmapToSave));

            // Everything is written to a temporary file first. The original is only replaced after
            // encoding and the metadata copy have both succeeded.
            tempPath = System.IO.Path.GetTempFileName();
            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(fileStream);
            }

            CopyExifData(imagePath, tempPath);

            // Edit rights are checked again just before the overwrite. A refusal here deletes the
            // temporary file and leaves the original untouched.
            if (!canEdit())
            {
                File.Delete(tempPath);
                zoomLabel.Text = "Для сохранения активируйте лицензию.";
                return;
            }

            File.Move(tempPath, imagePath, true);
            ImageSaved = true;
            hasUnsavedChanges = false;

            // Closing is queued at Background priority so the click or Closing handler that called
            // SaveImage finishes first. hasUnsavedChanges is already false, so Closing will not
            // ask again.
            Dispatcher.BeginInvoke(new Action(() => Close()), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Any failure deletes the temporary file if one was created, keeps the window open,
            // and leaves hasUnsavedChanges set.
            if (tempPath != null) File.Delete(tempPath);
            MessageBox.Show(this, $"Ошибка сохранения:\n{ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CopyExifData(string sourcePath, string destPath)
    {
        BitmapMetadata? metadata = null;
        using (var sourceStream = File.OpenRead(sourcePath))
        {
            var decoder = BitmapDecoder.Create(sourceStream, BitmapCreateOptions.None, BitmapCacheOption.None);
            // The metadata is cloned while the source stream is still open, because this decoder
            // is created without load-time caching.
            metadata = (decoder.Frames[0].Metadata as BitmapMetadata)?.Clone();
        }

        if (metadata == null)
        {
            return;
        }

        BitmapFrame destFrame;
        using (var destStream = File.OpenRead(destPath))
        {
            // OnLoad decodes fully before the stream closes. This lets the frame outlive the
            // stream and releases the temporary file so File.Create below can overwrite it.
            var destDecoder = BitmapDecoder.Create(destStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            destFrame = destDecoder.Frames[0];
        }

        var clonedMetadata = metadata.Clone();
        // That one IFD entry is set to 1 only if the source has it. Every other metadata entry is
        // carried over unchanged.
        if (clonedMetadata.ContainsQuery("/app1/ifd/{ushort=274}")) clonedMetadata.SetQuery("/app1/ifd/{ushort=274}", (ushort)1);
        var frameWithMetadata = BitmapFrame.Create(destFrame, null, clonedMetadata, null);

        var encoder = new JpegBitmapEncoder { QualityLevel = 95 };
        encoder.Frames.Add(frameWithMetadata);

        using (var outFile = File.Create(destPath))
        {
            // The temporary file is re-encoded from the decoded frame at quality 95 with the
            // copied metadata attached, replacing the first encode.
            encoder.Save(outFile);
        }
    }

    private void CloneStampEditor_Closing(object? sender, CancelEventArgs e)
    {
        // Closing is allowed without a prompt when nothing has changed since loading or the last
        // save.
        if (!hasUnsavedChanges)
        {
            return;
        }

        var result = MessageBox.Show(this, "Сохранить изменения перед закрытием?", "Несохранённые изменения", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // SaveImage clears hasUnsavedChanges only on success. A blocked or failed save
            // therefore cancels the close, and the edits are kept.
            SaveImage();
            e.Cancel = hasUnsavedChanges;
        }
        else if (result == MessageBoxResult.Cancel)
        {
            // Cancel keeps the window open. Choosing No falls through and closes without saving,
            // leaving ImageSaved false.
            e.Cancel = true;
        }
    }
}
