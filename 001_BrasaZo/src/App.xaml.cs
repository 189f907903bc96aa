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
}
