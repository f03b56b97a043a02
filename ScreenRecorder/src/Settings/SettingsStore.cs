/*
 * Loads and saves the single AppSettings instance kept in the user's local application data
 * folder. The constructor decides IsNewInstallation and loads Current once; callers change Current
 * in place and call Save to persist it. Reading falls back to a settings file in an older folder,
 * but writing always targets the new path.
 */
using System.IO;
using System.Text.Json;
using ScreenRecorder.Platform;

namespace ScreenRecorder.Settings;

public sealed class SettingsStore
{
    private static readonly string LegacySettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welveto Eye", "settings.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public SettingsStore()
    {
        SettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenRecorder", "settings.json");
        // This is checked before Load runs, so it is true only when neither the current nor the
        // older file exists.
        IsNewInstallation = !File.Exists(SettingsFilePath) && !File.Exists(LegacySettingsFilePath);
        Current = Load();
    }

    public string SettingsFilePath { get; }

    public bool IsNewInstallation { get; }

    public AppSettings Current { get; }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        var temporaryPath = SettingsFilePath + ".tmp";
        var json = JsonSerializer.Serialize(Current, JsonOptions);
        // Writing to a .tmp file and then moving it over the target means a failed write leaves
        // the previous settings file intact.
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, SettingsFilePath, overwrite: true);
    }

    private AppSettings Load()
    {
        var sourcePath = File.Exists(SettingsFilePath) ? SettingsFilePath : LegacySettingsFilePath;
        if (!File.Exists(sourcePath)) return new AppSettings();
        try
        {
            var json = File.ReadAllText(sourcePath);
            // A file containing just null deserializes to null, hence the fallback.
            var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            // Empty or whitespace values from the file are replaced with defaults, since
            // Deserialize keeps whatever the JSON holds.
            settings.Language = string.IsNullOrWhiteSpace(settings.Language) ? "Русский" : settings.Language;
            settings.VideoFolder = string.IsNullOrWhiteSpace(settings.VideoFolder) ? SettingsDefaults.VideoFolder : settings.VideoFolder;
            settings.ScreenshotFolder = string.IsNullOrWhiteSpace(settings.ScreenshotFolder) ? SettingsDefaults.ScreenshotFolder : settings.ScreenshotFolder;
            settings.ScreenshotHotkey ??= HotkeyGesture.DefaultScreenshot;
            settings.RecordingHotkey ??= HotkeyGesture.DefaultRecording;
            settings.HiddenMediaPaths ??= new List<string>();
            return settings;
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
        catch (IOException)
        {
            return new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }
}
