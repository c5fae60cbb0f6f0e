using System;
using System.Windows;

namespace DiskCheckTW.App;

public partial class App : System.Windows.Application
{
    public App()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => UiLog.Append("AppDomain.UnhandledException", ex.ExceptionObject);
        DispatcherUnhandledException += (_, ex) =>
        {
            UiLog.Append("Application.DispatcherUnhandledException", ex.Exception);
            // Marking the exception handled keeps the program running after a UI-thread failure;
            // the message box then reports it.
            ex.Handled = true;
            MessageBox.Show(ex.Exception.Message, "App internal exception", MessageBoxButton.OK, MessageBoxImage.Error);
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // If theme or language setup fails, the error is only logged and startup continues.
        try
        {
            ThemeService.Initialize();
            ThemeService.Apply(ThemeService.Current);
            LanguageService.Initialize();
        }
        catch (Exception ex)
        {
            UiLog.Append("App.OnStartup", ex);
        }
    }
}
