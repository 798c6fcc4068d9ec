using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PhotoAtelier.Licensing;
using Microsoft.Win32;

namespace PhotoAtelier;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        Closing += delegate (object? s,CancelEventArgs e) { loadingCancellation?.Cancel(); if (!busy) return; e.Cancel=true; status.Text="Дождись завершения текущей операции"; };

        var licenseServer=Environment.GetEnvironmentVariable("PHOTOATELIER_LICENSE_SERVER")
                          ?? DesktopSettings.LoadServerAddress();
        var license=new LicenseService(AppDirectories.DataPath("license.dat"),licenseServer);
        license.Changed += LicenseChanged;
        licenseTimer.Tick += async delegate {UpdateLicenseUi();await license.RefreshIfNeededAsync();if(!windowClosed)UpdateLicenseUi();};
        SystemEvents.PowerModeChanged += PowerModeChanged;
        Loaded += async delegate {licenseTimer.Start();await license.InitializeAsync();if(!windowClosed)UpdateLicenseUi();};
        Closed += delegate {windowClosed=true;licenseTimer.Stop();license.Changed-=LicenseChanged;SystemEvents.PowerModeChanged-=PowerModeChanged;license.Dispose();};

        layoutSurface.Selected = layoutSurface.Cells.FirstOrDefault();
        FitLayoutSheet();
        layoutSurface.PhotoChanged = cell => UpdatePhotoFields();
        layoutSurface.ZoomRequested = factor => ZoomSurface(layoutSurface, factor);
        constructorSurface.ZoomRequested = factor => ZoomSurface(constructorSurface,factor);
        layoutSurface.ColorScreenRequested = cell => { if (!busy && cell.Photo!=null) ShowColorScreen(cell.Photo); };
        layoutSurface.ContextMenuRequested = cell=> { if (!busy && cell.Photo!=null) ShowLayoutPhotoContextMenu(cell);};
        constructorSurface.Selected = constructorSurface.Cells.FirstOrDefault();

        layoutName.Text = ((TabItem)sidePanel.SelectedItem).Header switch
        {
            "Верстка" => "Лист верстки",
            "Конструктор" => "Новый макет",
            _ => "Каталог печати"
        };

        constructorSurface.CellChanged = cell =>
        {
            if (cell is null) return;
            cellWidth.Text = Format(cell.Width);
            cellHeight.Text = Format(cell.Height);
            cellDiameter.Text=Format(cell.Width);
            cellShape.SelectedIndex=cell.IsRound!=false?1:0;
            cellX.Text = Format(cell.X);
            cellY.Text = Format(cell.Y);
        };
        constructorSurface.PositionChanged = () =>
        {
            var cell = constructorSurface.Selected;
            if (cell is null) return;
            cellX.Text = Format(cell.X);
            cellY.Text = Format(cell.Y);
        };

        api.Text=new ApiClient(license).Address;

        SetupSelectedPhotosPanel(true);
        SetupSelectedPhotosPanel(false);
        photoScale.ValueChanged+=delegate {
            if(updatingPhotoControls)return;
            layoutSurface.SetPhotoZoom(photoScale.Value/100,null);
        };
        photoScale.MouseDoubleClick+=delegate {photoScale.Value=100;};
        photoScale.PreviewMouseWheel+=delegate (object sender,MouseWheelEventArgs e) {
            var direction=e.Delta>0?1:-1;
            photoScale.Value=Math.Clamp(photoScale.Value+direction,photoScale.Minimum,photoScale.Maximum);
            e.Handled=true;
        };
        photoAngle.KeyDown+=delegate (object s,KeyEventArgs e) {
            if(e.Key==Key.Enter)
            {
                CommitPhotoAngle();
                e.Handled=true;
            }
            else if((e.Key==Key.Up||e.Key==Key.Down)&&photoAngle.IsEnabled)
            {
                if(TryNumber(photoAngle.Text,out var current))photoAngle.Text=Format(current+(e.Key==Key.Up?.1:-.1));
                CommitPhotoAngle();
                e.Handled=true;
            }
        };
        photoAngle.LostFocus+=delegate {CommitPhotoAngle();};
        photoAngleSlider.ValueChanged+=delegate {
            if(updatingPhotoControls||layoutSurface.Selected?.Photo is not {} photo)return;
            photo.Angle=Math.Round(photoAngleSlider.Value,2);
            photoAngle.Text=Format(photo.Angle);
            layoutSurface.InvalidateVisual();
        };
        photoZoom.KeyDown+=delegate (object s,System.Windows.Input.KeyEventArgs e) {if (e.Key==Key.Enter) {CommitPhotoZoom();e.Handled=true;}};
        photoZoom.LostFocus+=delegate {CommitPhotoZoom();};
    }

    private void SetupSelectedPhotosPanel(bool catalog)
    {
        var panel=catalog?catalogSelectedPhotosPanel:selectedPhotosPanel;
        var expanded=false;
        var panelTransition=false;
        var transitionVersion=0;
        (catalog?catalogSelectedPhotosToggle:selectedPhotosToggle).Click+=SelectedPanelToggle;
        panel.SizeChanged+=delegate {panel.Clip=new RectangleGeometry(new Rect(panel.RenderSize),18,18);if(!catalog&&layoutAutoFit)FitLayoutSheet();};
        void SelectedPanelToggle(object? sender,RoutedEventArgs e)
        {
            var startWidth=panel.ActualWidth;
            expanded=!expanded;
            if(catalog)catalogSelectedPhotosExpanded=expanded;else selectedPhotosExpanded=expanded;
            var version=++transitionVersion;
            panelTransition=true;
            panel.BeginAnimation(FrameworkElement.WidthProperty,null);
            var targetWidth=expanded?200.0:36.0;
            panel.Width=targetWidth;
            UpdatePhotoScrollViewers();
            if(!UiMotion.Enabled)
            {
                panelTransition=false;
                UpdatePhotoScrollViewers();
                return;
            }
            var transition=new DoubleAnimation(startWidth,targetWidth,TimeSpan.FromMilliseconds(210))
                {EasingFunction=UiMotion.Ease()};
            transition.Completed+=delegate
            {
                if(version!=transitionVersion)return;
                panelTransition=false;
                panel.BeginAnimation(FrameworkElement.WidthProperty,null);
                UpdatePhotoScrollViewers();
            };
            panel.BeginAnimation(FrameworkElement.WidthProperty,transition);
        }
        void DecreaseSelectedCopies(object? sender,RoutedEventArgs e)
        {
            if(sender is not Button{DataContext:PhotoCopy copy})return;
            AdjustSelectedCopies(copy.Source,-1);
        }
        void IncreaseSelectedCopies(object? sender,RoutedEventArgs e)
        {
            if(sender is not Button{DataContext:PhotoCopy copy})return;
            AdjustSelectedCopies(copy.Source,1);
        }
        void AdjustSelectedCopies(PhotoItem source,int delta)
        {
            if(catalog)
            {
                source.ZeroedInLayout=false;source.Copies=Math.Max(0,source.Copies+delta);RenderPhotoTiles(photoSort);UpdatePhotoScrollViewers();return;
            }
            CommitPhotoZoom();
            var copies=AllCopies().ToList();
            var last=copies.LastOrDefault(copy=>ReferenceEquals(copy.Source,source));
            var selected=last??panelEntries[source];
            if(delta<0)
            {
                if(last is null)return;
                panelEntries[source]=last;
                copies.Remove(last);
            }
            else
            {
                var copy=new PhotoCopy
                {
                    Source=source,Adjustments=selected.Adjustments,Preview=selected.Preview,Zoom=selected.Zoom,OffsetX=selected.OffsetX,OffsetY=selected.OffsetY,Angle=selected.Angle,Fill=selected.Fill
                };
                copies.Insert(last is null?copies.Count:copies.IndexOf(last)+1,copy);
            }
            foreach(var photo in photos)photo.Copies=copies.Count(copy=>ReferenceEquals(copy.Source,photo));
            source.ZeroedInLayout=source.Copies==0;
            UpdateLayoutCopies(copies);
            layoutSurface.Selected=null;
            UpdatePhotoFields();
            UpdatePhotoScrollViewers();
            status.Text=$"{copies.Count} фото · {sheets.Count} листов";
        }
    }
}
