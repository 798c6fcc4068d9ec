using System.Windows;

namespace PhotoAtelier;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        Application application = new();
        LucideIcons.Install();
        application.Run(new MainWindow());
    }
}
