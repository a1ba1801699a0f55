using System.Windows;

namespace Jalmera;

/// <summary>The program's start: the bar window, and the application ends when the bar closes.</summary>
public static class App
{
    [STAThread]
    public static int Main() =>
        new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow());
}
