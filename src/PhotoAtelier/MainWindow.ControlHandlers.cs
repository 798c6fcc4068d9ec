/*
 * Two small handler classes for the main window. LayoutView turns rotate, fill and nudge commands
 * into changes on the selected PhotoCopy, or on every photo of the current sheet in whole-sheet
 * rotate mode. After each change it repaints layoutSurface and then calls UpdatePhotoFields.
 * SliderInput keeps a slider and its text box in step: each slider change rewrites the text and
 * may run UpdateColorAsync, and typed text is parsed, rounded and clamped back onto the slider
 * when the user presses Enter or focus leaves the box. Both classes reach all shared state through
 * their window field, which must be assigned before any handler runs.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PhotoAtelier;

public sealed partial class MainWindow
{
    /// <summary>
    /// Command handlers for the layout screen that act on the photo in the selected cell of
    /// window.layoutSurface.
    /// </summary>
    private sealed class LayoutView
    {
        public MainWindow window = null!;
        /// <summary>
        /// When true, RotateLeft and RotateRight act on every photo of window.currentSheet. Change
        /// it through SetRotateMode so the two mode buttons stay in sync.
        /// </summary>
        public bool rotateAllMode;
        public Button singlePhoto = null!;
        public Button wholeSheet = null!;
        /// <summary>
        /// Scroll position that RestoreLayoutView replays when auto-fit is off. Nothing in this
        /// class writes these offsets.
        /// </summary>
        public double horizontalOffset;
        public double verticalOffset;

        internal void RotateLeft()
        {
            // Whole-sheet mode applies only when a sheet exists; with no sheet it falls back to
            // the selected cell. Cells whose Photo is not a PhotoCopy are skipped. Angle is not
            // normalised here, so three left turns from 0 give -270.
            if (rotateAllMode && window.currentSheet != null)
            {
                foreach (FrameCell cell in window.currentSheet.Cells)
                    if (cell.Photo is PhotoCopy copy) copy.Angle -= 90;
            }
            else if (window.layoutSurface.Selected?.Photo is PhotoCopy selectedPhoto)
                selectedPhoto.Angle -= 90;
            // The repaint and field refresh run even when nothing was rotated because there was no
            // selection.
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        /// <summary>
        /// Mirror of RotateLeft: adds 90 to Angle, so four right turns from 0 reach 360.
        /// </summary>
        internal void RotateRight()
        {
            if (rotateAllMode && window.currentSheet != null)
            {
                foreach (FrameCell cell in window.currentSheet.Cells)
                    if (cell.Photo is PhotoCopy copy) copy.Angle += 90;
            }
            else if (window.layoutSurface.Selected?.Photo is PhotoCopy selectedPhoto)
                selectedPhoto.Angle += 90;
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        /// <summary>
        /// Flips Fill on the selected photo. Unlike the move commands, it does not call
        /// ClampPhotoOffset.
        /// </summary>
        internal void ToggleFill()
        {
            PhotoCopy photo = window.RequireSelectedPhoto();
            photo.Fill = !photo.Fill;
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        /// <summary>
        /// Moves the photo up by lowering OffsetY by one unit. The selected cell is passed to
        /// ClampPhotoOffset after the change, so the clamp sees the new offset.
        /// </summary>
        internal void MoveUp()
        {
            PhotoCopy photo = window.RequireSelectedPhoto();
            FrameCell? cell = window.layoutSurface.Selected;
            photo.OffsetY -= 1;
            window.ClampPhotoOffset(cell, photo);
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        /// <summary>
        /// Same pattern as MoveUp, but along X.
        /// </summary>
        internal void MoveLeft()
        {
            PhotoCopy photo = window.RequireSelectedPhoto();
            FrameCell? cell = window.layoutSurface.Selected;
            photo.OffsetX -= 1;
            window.ClampPhotoOffset(cell, photo);
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        /// <summary>
        /// Sets both offsets to zero directly, with no clamp step.
        /// </summary>
        internal void ResetOffset()
        {
            PhotoCopy photo = window.RequireSelectedPhoto();
            photo.OffsetX = 0;
            photo.OffsetY = 0;
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        internal void MoveRight()
        {
            PhotoCopy photo = window.RequireSelectedPhoto();
            FrameCell? cell = window.layoutSurface.Selected;
            photo.OffsetX += 1;
            window.ClampPhotoOffset(cell, photo);
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        internal void MoveDown()
        {
            PhotoCopy photo = window.RequireSelectedPhoto();
            FrameCell? cell = window.layoutSurface.Selected;
            photo.OffsetY += 1;
            window.ClampPhotoOffset(cell, photo);
            window.layoutSurface.InvalidateVisual();
            window.UpdatePhotoFields();
        }

        /// <summary>
        /// Only one of the two buttons carries the "selected" Tag and the non-empty automation help
        /// text at any time, so the visual state and the accessibility state both match the active
        /// mode.
        /// </summary>
        internal void SetRotateMode(bool all)
        {
            rotateAllMode = all;
            singlePhoto.Tag = all ? null : "selected";
            wholeSheet.Tag = all ? "selected" : null;
            AutomationProperties.SetHelpText(singlePhoto, all ? "" : "Выбрано");
            AutomationProperties.SetHelpText(wholeSheet, all ? "Выбрано" : "");
        }

        internal void OnSinglePhotoClick(object sender, RoutedEventArgs e) => SetRotateMode(false);

        internal void OnWholeSheetClick(object sender, RoutedEventArgs e) => SetRotateMode(true);

        /// <summary>
        /// When layoutAutoFit is on, the sheet is refit and the stored offsets are ignored.
        /// Otherwise layoutHost scrolls back to the saved horizontal and vertical offsets.
        /// </summary>
        internal void RestoreLayoutView(object sender, RoutedEventArgs e)
        {
            if (window.layoutAutoFit)
            {
                window.FitLayoutSheet();
                return;
            }
            window.layoutHost.ScrollToHorizontalOffset(horizontalOffset);
            window.layoutHost.ScrollToVerticalOffset(verticalOffset);
        }
    }

    /// <summary>
    /// Binds one Slider to one TextBox. It also handles double-click reset, wheel stepping and
    /// committing typed values.
    /// </summary>
    private sealed class SliderInput
    {
        public TextBox input = null!;
        public Slider slider = null!;
        public MainWindow window = null!;
        /// <summary>
        /// Remembers whether the first click of a possible double-click landed on the thumb.
        /// </summary>
        public bool firstClickOnThumb;
        /// <summary>
        /// Value that a double-click on the thumb restores.
        /// </summary>
        public double defaultValue;
        /// <summary>
        /// Range for typed values in Commit. The wheel handler clamps to slider.Minimum and
        /// slider.Maximum instead.
        /// </summary>
        public double min;
        public double max;

        /// <summary>
        /// async void event handler. The text is rewritten on every value change, including changes
        /// made by Commit and the wheel. While window.settingColors is true, the colour update is
        /// skipped.
        /// </summary>
        internal async void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            input.Text = Format(slider.Value);
            if (!window.settingColors) await window.UpdateColorAsync();
        }

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to the slider, looking for a Thumb. It uses visual
            // parents for Visual nodes and logical parents otherwise, such as for content elements
            // that are not Visuals.
            DependencyObject? current = e.OriginalSource as DependencyObject;
            bool onThumb = false;
            while (current != null && current != slider)
            {
                if (current is Thumb)
                {
                    onThumb = true;
                    break;
                }
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            // The second click checks what the first one stored: the reset happens only if both
            // clicks hit the thumb. The double-click is always marked handled, even when it lands
            // off the thumb.
            if (e.ClickCount == 2)
            {
                if (onThumb && firstClickOnThumb) slider.Value = defaultValue;
                e.Handled = true;
                return;
            }
            firstClickOnThumb = onThumb;
        }

        internal void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event moves one unit whatever the size of Delta; a Delta of 240 still
            // adds 1.
            double step = e.Delta > 0 ? 1 : -1;
            slider.Value = Math.Clamp(slider.Value + step, slider.Minimum, slider.Maximum);
            e.Handled = true;
        }

        /// <summary>
        /// If the text does not parse, the slider is left unchanged and the text is reset.
        /// Math.Round uses banker's rounding, so 2.5 becomes 2. With min 0 and max 100, "150.6"
        /// rounds to 151 and clamps to 100.
        /// </summary>
        internal void Commit()
        {
            if (TryNumber(input.Text, out double value))
                slider.Value = Math.Clamp(Math.Round(value), min, max);
            // Rewritten here too because, when the clamped value equals the current one,
            // ValueChanged does not fire and the typed text would otherwise stay in the box.
            input.Text = Format(slider.Value);
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e) => Commit();

        /// <summary>
        /// Only Enter commits. Marking the key handled stops it from travelling further.
        /// </summary>
        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            Commit();
            e.Handled = true;
        }
    }
}
