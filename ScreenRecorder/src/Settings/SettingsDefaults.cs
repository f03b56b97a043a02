/*
 * Default save folders are a ScreenRecorder subfolder of the user's Videos and Pictures folders,
 * recomputed on every read.
 */
using System.IO;

namespace ScreenRecorder.Settings;

public static class SettingsDefaults
{
    public static string VideoFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ScreenRecorder");

    public static string ScreenshotFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "ScreenRecorder");
}
