using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PhotoAtelier;

public sealed partial class MainWindow
{
    private sealed class TemplateMenu
    {
        public ContextMenu menu = null!;
        public MainWindow window = null!;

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

        internal void DeleteActive()
        {
            if (window.activeTemplate == null) return;
            if (MessageBox.Show(window, $"Удалить рамку \"{window.activeTemplate.Name}\"?", "Удаление рамки",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            menu.IsOpen = false;
            FrameTemplate toDelete = window.activeTemplate;
            if (new[] { "Без рамки (A4)", "Две 90 × 130", "Четыре 90 × 130", "Одна 180 × 270" }
                    .Any(name => name.Equals(toDelete.Name, StringComparison.OrdinalIgnoreCase)))
                window.deletedBuiltInTemplates.Add(toDelete.Name);
            window.templates.Remove(toDelete);
            string file = Path.Combine(window.dataDirectory, "Templates", toDelete.Name + ".json");
            if (File.Exists(file))
            {
                try { File.Delete(file); }
                catch { }
            }
            window.activeTemplate = window.templates.Count > 0 ? window.templates[0] : null;
            if (window.activeTemplate != null) window.ApplyFrameTemplate();
            window.RenderFrameTiles();
            window.SaveTemplates();
            window.status.Text = "Рамка удалена";
        }
    }

    private sealed class ConstructorView
    {
        public MainWindow window = null!;
        public ScrollViewer constructorHost = null!;
        public StackPanel rectangularFields = null!;
        public StackPanel roundFields = null!;
        public SelectionChangedEventHandler shapeChanged = null!;

        internal async Task SaveAsync()
        {
            window.SaveTemplate();
            await Task.CompletedTask;
        }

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

        internal void OnUnloaded(object sender, RoutedEventArgs e) => window.cellShape.SelectionChanged -= shapeChanged;

        internal void DeleteSelectedCell()
        {
            FrameCell? cell = window.constructorSurface.Selected;
            if (cell == null) return;
            window.draft.Cells.Remove(cell);
            window.constructorSurface.Selected = null;
            window.constructorSurface.InvalidateVisual();
            window.status.Text = $"{window.draft.Cells.Count} ячеек";
        }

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
