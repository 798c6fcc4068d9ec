using System.Windows;
using System.Windows.Media.Imaging;
using Size = System.Windows.Size;

namespace PhotoAtelier;

public sealed record CellData(double X,double Y,double Width,double Height,bool IsRound=false);
public sealed record TemplateData(string Name,bool Landscape,List<CellData> Cells);
public sealed record PreparedPhoto(BitmapSource Image,Placement Placement);
public sealed record PreparedSheet(Size Size,IReadOnlyList<PreparedPhoto> Photos);
