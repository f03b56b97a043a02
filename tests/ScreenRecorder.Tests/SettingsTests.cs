using System.Text.Json.Nodes;
using Microsoft.Win32;
using ScreenRecorder.Platform;
using ScreenRecorder.Settings;

namespace ScreenRecorder.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsAreSavedAndLoaded()
    {
        var store = new SettingsStore();
        store.Current.VideoFolder = "/videos";
        store.Current.MicrophoneEnabled = true;
        store.Current.RecordingHotkey = new HotkeyGesture(HotkeyGesture.ModControl | HotkeyGesture.ModAlt, 'R');
        store.Current.HiddenMediaPaths.Add("/videos/a.mp4");
        store.Save();

        var loaded = new SettingsStore();

        Assert.False(loaded.IsNewInstallation);
        Assert.Equal("/videos", loaded.Current.VideoFolder);
        Assert.True(loaded.Current.MicrophoneEnabled);
        Assert.Equal(store.Current.RecordingHotkey, loaded.Current.RecordingHotkey);
        Assert.Equal("Ctrl + Alt + R", loaded.Current.RecordingHotkey.DisplayText);
        Assert.Equal(["/videos/a.mp4"], loaded.Current.HiddenMediaPaths);
    }

    [Fact]
    public void BlankFoldersAndNullValuesComeBackAsDefaults()
    {
        var store = new SettingsStore();
        store.Save();
        var json = JsonNode.Parse(File.ReadAllText(store.SettingsFilePath))!;
        json["VideoFolder"] = " ";
        json["ScreenshotFolder"] = "";
        json["ScreenshotHotkey"] = null;
        json["RecordingHotkey"] = null;
        json["HiddenMediaPaths"] = null;
        File.WriteAllText(store.SettingsFilePath, json.ToJsonString());

        var loaded = new SettingsStore().Current;

        Assert.Equal(SettingsDefaults.VideoFolder, loaded.VideoFolder);
        Assert.Equal(SettingsDefaults.ScreenshotFolder, loaded.ScreenshotFolder);
        Assert.Equal("PrtSc", loaded.ScreenshotHotkey.DisplayText);
        Assert.Equal("Ctrl + Shift + PrtSc", loaded.RecordingHotkey.DisplayText);
        Assert.Empty(loaded.HiddenMediaPaths);
    }

    [Fact]
    public void AnUnreadableSettingsFileGivesDefaults()
    {
        var store = new SettingsStore();
        File.WriteAllText(store.SettingsFilePath, "{ broken");

        Assert.True(new SettingsStore().Current.CaptureCursor);
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunValue()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        Registry.CurrentUser.CreateSubKey(run).Dispose();

        StartupRegistrationService.SetEnabled(true);
        using (var key = Registry.CurrentUser.OpenSubKey(run)!)
            Assert.Equal($"\"{Environment.ProcessPath}\" --startup", key.GetValue("ScreenRecorder"));

        StartupRegistrationService.SetEnabled(false);
        using (var key = Registry.CurrentUser.OpenSubKey(run)!)
            Assert.Null(key.GetValue("ScreenRecorder"));
    }
}
