using System.IO;

namespace BrasaZo;

/// <summary>
/// The workspace layout: which docked windows show beside the chart, kept in DockWindowLayout.ini
/// apart from the other settings so that Restore defaults leaves it alone.
/// </summary>
internal static class StandaloneDockLayoutStore
{
    internal const string FileName = "DockWindowLayout.ini";

    internal static bool IsLayoutFieldName(string fieldName) => fieldName.StartsWith("Docked", System.StringComparison.Ordinal);

    internal static void Load(string directory, OverlaySettings settings) =>
        OverlaySettingsIniStore.Read(Path.Combine(directory, FileName), settings, IsLayoutFieldName);

    internal static void Save(string directory, OverlaySettings settings) =>
        OverlaySettingsIniStore.Write(Path.Combine(directory, FileName), settings, IsLayoutFieldName);
}
