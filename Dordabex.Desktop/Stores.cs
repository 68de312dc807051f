using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dordabex.Core;

namespace Dordabex.Desktop;

/// <summary>Named scan settings kept in one JSON file: the last used settings, or the profiles.</summary>
internal sealed class SettingsStore(string path)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Dictionary<string, ScanSettings> Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, ScanSettings>>(File.ReadAllText(path)) ?? []
        : [];

    public void Save(string name, ScanSettings settings)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100) throw new ArgumentException("Введите название профиля длиной до 100 символов.");
        settings.Validate();
        var all = Load();
        all[name.Trim()] = settings;
        Write(all);
    }

    public void Delete(string name)
    {
        var all = Load();
        if (all.Remove(name)) Write(all);
    }

    private void Write(Dictionary<string, ScanSettings> all) => StoreFile.Write(path, JsonSerializer.Serialize(all, Json));
}

/// <summary>The order of the theme picker.</summary>
internal enum AppTheme { System, Light, Dark }

internal sealed class ThemePreferenceStore(string path)
{
    private sealed record Preference([property: JsonConverter(typeof(JsonStringEnumConverter<AppTheme>))] AppTheme Theme);

    public AppTheme Load() => File.Exists(path) ? JsonSerializer.Deserialize<Preference>(File.ReadAllText(path))?.Theme ?? AppTheme.System : AppTheme.System;

    public void Save(AppTheme theme) => StoreFile.Write(path, JsonSerializer.Serialize(new Preference(theme)));
}

internal static class StoreFile
{
    /// <summary>
    /// Writes beside the file, then moves over it, so a failed write keeps the old one. With
    /// userOnly the file is readable by its owner alone (outside Windows).
    /// </summary>
    public static void Write(string path, string text, bool userOnly = false)
    {
        var temporary = path + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (userOnly && !OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var writer = new StreamWriter(temporary, new UTF8Encoding(false), options)) writer.Write(text);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
