using System.Windows.Forms;

namespace BrasaZo;

/// <summary>
/// The net48 form of the start-up settings that newer WinForms SDKs generate.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
