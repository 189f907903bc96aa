using System.IO;

namespace BrasaZo;

/// <summary>
/// The 2D and 3D chart surfaces keep their own settings, in OverlaySettings.2D.ini and
/// OverlaySettings.3D.ini; switching surface saves the one left and loads the other. The layout
/// and the diagnostics switches belong to the workspace, not to a surface, and are never swapped.
/// </summary>
internal sealed class ChartModeSettingsProfiles
{
    private readonly string directory;

    internal ChartModeSettingsProfiles(string directory)
    {
        this.directory = directory;
    }

    internal static bool IsProfileFieldName(string name) =>
        !StandaloneDockLayoutStore.IsLayoutFieldName(name)
        && name != nameof(OverlaySettings.DiagnosticsLoggingEnabled)
        && name != nameof(OverlaySettings.PreviewSoakDiagnosticsEnabled);

    private string PathFor(bool projected) => Path.Combine(directory, projected ? "OverlaySettings.3D.ini" : "OverlaySettings.2D.ini");

    /// <summary>
    /// Both profiles go back to DefaultOverlaySettingsProfiles, and the settings take the defaults
    /// of the surface they are on.
    /// </summary>
    internal void ResetAll(OverlaySettings settings)
    {
        var flat = DefaultOverlaySettingsProfiles.CreateFlatProfile();
        var projected = DefaultOverlaySettingsProfiles.CreateProjectedProfile();
        OverlaySettingsIniStore.Write(PathFor(false), flat, IsProfileFieldName);
        OverlaySettingsIniStore.Write(PathFor(true), projected, IsProfileFieldName);
        OverlaySettingsIniStore.Copy(settings.ProjectedSceneEnabled ? projected : flat, settings, IsProfileFieldName);
    }

    /// <summary>
    /// Keeps the settings of the surface in use in its profile.
    /// </summary>
    internal void Save(OverlaySettings settings) =>
        OverlaySettingsIniStore.Write(PathFor(settings.ProjectedSceneEnabled), settings, IsProfileFieldName);

    /// <summary>
    /// Saves the surface left and loads the other one's profile, or its defaults when it has never
    /// been saved.
    /// </summary>
    internal void Switch(OverlaySettings settings, bool projected)
    {
        if (settings.ProjectedSceneEnabled == projected)
            return;
        Save(settings);
        var next = projected ? DefaultOverlaySettingsProfiles.CreateProjectedProfile() : DefaultOverlaySettingsProfiles.CreateFlatProfile();
        OverlaySettingsIniStore.Read(PathFor(projected), next, IsProfileFieldName);
        OverlaySettingsIniStore.Copy(next, settings, IsProfileFieldName);
        settings.ProjectedSceneEnabled = projected;
    }
}
