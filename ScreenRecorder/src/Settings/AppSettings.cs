/*
 * Plain bag of user preferences that SettingsStore serializes to JSON as-is. Each initializer is
 * the value a fresh install gets, and also the value used for any property missing from a saved
 * file.
 */
using System.Collections.Generic;
using ScreenRecorder.Platform;

namespace ScreenRecorder.Settings;

public sealed class AppSettings
{
    public string Language { get; set; } = "Русский";

    public string VideoFolder { get; set; } = SettingsDefaults.VideoFolder;

    public string ScreenshotFolder { get; set; } = SettingsDefaults.ScreenshotFolder;

    public string CropProColor { get; set; } = "#C99D66";

    public string LastScreenshotSaveFolder { get; set; } = string.Empty;

    public bool StartWithWindows { get; set; }

    public bool MinimizeToTray { get; set; }

    public bool TrayMinimizeHintShown { get; set; }

    public bool CaptureCursor { get; set; } = true;

    public bool ScreenshotAreaMode { get; set; }

    public bool OpenScreenshotsInEditor { get; set; }

    public bool RecordingAreaMode { get; set; }

    public bool SystemAudioEnabled { get; set; }

    public bool MicrophoneEnabled { get; set; }

    public string MicrophoneDeviceName { get; set; } = string.Empty;

    public bool CameraEnabled { get; set; }

    public string CameraDeviceId { get; set; } = string.Empty;

    public string CameraDeviceName { get; set; } = string.Empty;

    /// <summary>
    /// Load also restores these defaults if a saved file holds null for either hotkey.
    /// </summary>
    public HotkeyGesture ScreenshotHotkey { get; set; } = HotkeyGesture.DefaultScreenshot;

    public HotkeyGesture RecordingHotkey { get; set; } = HotkeyGesture.DefaultRecording;

    /// <summary>
    /// Load replaces a null list from the file with an empty one, so callers can add to it without
    /// a check.
    /// </summary>
    public List<string> HiddenMediaPaths { get; set; } = new();
}
