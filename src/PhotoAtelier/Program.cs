/*
 * Starts the WPF application on an STA thread with icons and a default button style, then runs the
 * main window.
 */
using System.Windows;
using System.Windows.Controls;

namespace PhotoAtelier;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        Application application = new();
        LucideIcons.Install();
        application.Resources[typeof(Button)] = AppTheme.ButtonStyle();
        application.Run(new MainWindow());
    }
}
