/*
 * Shows the settings window as the main window, so closing it ends the application.
 */
using System.Windows;

namespace KeyBindTimer;

static class Program
{
    [STAThread]
    static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        var window = new SettingsWindow();
        app.MainWindow = window;
        app.Run(window);
    }
}
