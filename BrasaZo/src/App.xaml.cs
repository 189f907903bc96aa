using System.Windows;

namespace BrasaZo;

public partial class App : Application
{
    /// <summary>
    /// An exception that reaches the dispatcher is written to the error log before WPF ends the
    /// program.
    /// </summary>
    public App()
    {
        DispatcherUnhandledException += (_, e) => ProductDiagnostics.WriteException("Unhandled UI exception", e.Exception);
    }

    /// <summary>
    /// The start-up window is created here rather than through StartupUri, whose relative address
    /// would not follow App.xaml into src/.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
