using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace BrasaZo;

/// <summary>
/// Keeps OverlaySettings as key=value lines in OverlaySettings.ini, one line per field, with the
/// dock layout fields in DockWindowLayout.ini beside it (StandaloneDockLayoutStore).
/// </summary>
internal sealed class OverlaySettingsIniStore : ISettingsStore
{
    internal const string FileName = "OverlaySettings.ini";
    private static readonly FieldInfo[] Fields = typeof(OverlaySettings).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    private readonly string directory;

    internal OverlaySettingsIniStore(string directory)
    {
        this.directory = directory;
    }

    public OverlaySettings Load()
    {
        var settings = new OverlaySettings();
        Read(Path.Combine(directory, FileName), settings, name => !StandaloneDockLayoutStore.IsLayoutFieldName(name));
        StandaloneDockLayoutStore.Load(directory, settings);
        return settings;
    }

    public void Save(OverlaySettings settings)
    {
        Write(Path.Combine(directory, FileName), settings, name => !StandaloneDockLayoutStore.IsLayoutFieldName(name));
        StandaloneDockLayoutStore.Save(directory, settings);
    }

    /// <summary>
    /// Reads the fields that include accepts from a missing or partial file: a line without '='
    /// or with an empty key, an unknown key, and a value that does not parse as the field's type
    /// are skipped, leaving that field as it was. A repeated key keeps its last value.
    /// </summary>
    internal static void Read(string path, OverlaySettings settings, Func<string, bool> include)
    {
        if (!File.Exists(path))
            return;

        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            int separator = line.IndexOf('=');
            if (separator <= 0)
                continue;
            string key = line.Substring(0, separator).Trim();
            FieldInfo? field = Array.Find(Fields, f => f.Name == key);
            if (field == null || !include(key))
                continue;
            object? value = Parse(line.Substring(separator + 1).Trim(), field.FieldType);
            if (value != null)
                field.SetValue(settings, value);
        }
    }

    /// <summary>
    /// Writes to a sibling .tmp file first, so a failed write never leaves half a settings file.
    /// </summary>
    internal static void Write(string path, OverlaySettings settings, Func<string, bool> include)
    {
        var text = new StringBuilder(8192);
        foreach (FieldInfo field in Fields)
        {
            if (include(field.Name))
                text.Append(field.Name).Append('=').Append(Convert.ToString(field.GetValue(settings), CultureInfo.InvariantCulture)).AppendLine();
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, text.ToString(), Encoding.UTF8);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Copies the fields that include accepts from one settings object to another.
    /// </summary>
    internal static void Copy(OverlaySettings from, OverlaySettings to, Func<string, bool> include)
    {
        foreach (FieldInfo field in Fields)
        {
            if (include(field.Name))
                field.SetValue(to, field.GetValue(from));
        }
    }

    private static object? Parse(string text, Type type)
    {
        if (type == typeof(bool))
            return bool.TryParse(text, out bool flag) ? flag : null;
        if (type == typeof(int))
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : null;
        if (type == typeof(uint))
            return uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out uint rgba) ? rgba : null;
        if (type == typeof(float))
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real) && float.IsFinite(real) ? real : null;
        return null;
    }
}
