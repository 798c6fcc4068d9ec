/*
 * A horizontal row panel fills itself from a PhotoRow data context, with either one message row or
 * one tile per photo, both built by the owning MainWindow. Rebuild runs when the data context
 * changes and on load, always clearing the children first, and adds nothing unless the hosting
 * window is a MainWindow. Card widths are set both during measure and after size changes by
 * splitting the available width across the row's column count.
 */
using System;
using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Threading;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    public sealed class PhotoRowElement : StackPanel
    {
        public PhotoRowElement()
        {
            Orientation = Orientation.Horizontal;
            Margin = new Thickness(0, 0, 0, 8);
            // Width tracks the ActualWidth of the nearest ScrollContentPresenter ancestor.
            SetBinding(
                WidthProperty,
                new Binding("ActualWidth")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ScrollContentPresenter), 1)
                });
            DataContextChanged += (_, _) => Rebuild();
            Loaded += (_, _) => Rebuild();
            SizeChanged += (_, _) => ResizeCards();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (double.IsFinite(availableSize.Width) && availableSize.Width > 0)
            {
                SetCardWidths(availableSize.Width);
            }

            return base.MeasureOverride(availableSize);
        }

        private void SetCardWidths(double availableWidth)
        {
            var columns = (DataContext as PhotoRow)?.Columns ?? 1;
            // Two pixels are reserved before dividing, eight are subtracted per card, and the
            // result never drops below 1. For a width of 1000 and 3 columns, floor(998/3) is 332,
            // giving 324. A missing PhotoRow counts as one column.
            var width = Math.Max(1, Math.Floor((availableWidth - 2) / columns) - 8);
            foreach (UIElement child in Children)
            {
                // Only Border children tagged with a PhotoItem are resized. A card is only changed
                // when its width is unset or off by more than 0.1.
                if (child is Border { Tag: PhotoItem } card
                    && (double.IsNaN(card.Width) || Math.Abs(card.Width - width) > 0.1))
                {
                    card.Width = width;
                }
            }
        }

        private void ResizeCards()
        {
            if (ActualWidth <= 0 || Window.GetWindow(this) is not MainWindow) return;

            var availableWidth = ActualWidth;
            for (DependencyObject? parent = VisualTreeHelper.GetParent(this);
                parent is not null;
                parent = VisualTreeHelper.GetParent(parent))
            {
                if (parent is ScrollContentPresenter presenter)
                {
                    // The smaller of the row's own width and the presenter's width is used.
                    availableWidth = Math.Min(availableWidth, presenter.ActualWidth);
                    break;
                }
            }

            SetCardWidths(availableWidth);
        }

        private void Rebuild()
        {
            Children.Clear();
            if (DataContext is not PhotoRow data || Window.GetWindow(this) is not MainWindow owner) return;
            if (data.MessageText is { } message)
            {
                // A message row replaces the photos entirely, so the photo tiles and the resize
                // step are skipped.
                Children.Add(owner.CreateMessageRow(message));
                return;
            }
            if (data.Photos is null) return;
            foreach (var photo in data.Photos)
            {
                Children.Add(owner.CreatePhotoTile(photo));
            }
            ResizeCards();
        }
    }
}
