/*
 * Turns launch at sign-in on or off for the current executable. Enabling prefers a per-user Run
 * registry value and falls back to a shortcut in the Startup folder only when the registry write
 * fails with an access-type error. Either way, only one mechanism is left in place, and disabling
 * removes both.
 */
namespace ScreenRecorder.Settings;

using Microsoft.Win32;
using System.IO;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

public static class StartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ScreenRecorder";
    private const string ShortcutFileName = ValueName + ".lnk";

    public static void SetEnabled(bool enabled)
    {
        // Registry failures while disabling are swallowed so the shortcut is still removed, while
        // errors from deleting the shortcut reach the caller.
        if (!enabled)
        {
            try { DeleteRegistryValue(); }
            catch (Exception exception) when (IsRegistryAccessFailure(exception)) { }
            DeleteStartupShortcut();
            return;
        }
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath)) throw new InvalidOperationException("Не удалось определить путь к ScreenRecorder.");
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                ?? throw new InvalidOperationException("Не удалось открыть настройки автозапуска Windows.");
            // The path is quoted so that one containing spaces, such as a folder under Program
            // Files, stays a single token ahead of --startup.
            key.SetValue(ValueName, $"\"{executablePath}\" --startup", RegistryValueKind.String);
            // Removing any earlier fallback shortcut keeps the app from being started twice at
            // sign-in.
            DeleteStartupShortcut();
        }
        catch (Exception exception) when (IsRegistryAccessFailure(exception))
        {
            // This runs only when opening or writing the Run key failed, and a failure here
            // propagates to the caller.
            CreateStartupShortcut(executablePath);
        }
    }

    private static void DeleteRegistryValue()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть настройки автозапуска Windows.");
        key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    private static void CreateStartupShortcut(string executablePath)
    {
        var shortcutPath = GetStartupShortcutPath();
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        // The COM class created from this CLSID is used through IShellLinkW below; a null type
        // means it is not registered.
        var type = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))
            ?? throw new InvalidOperationException("Системная служба ярлыков Windows недоступна.");
        var shellLink = (IShellLinkW)(Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Не удалось создать системный ярлык автозапуска."));
        try
        {
            shellLink.SetPath(executablePath);
            shellLink.SetArguments("--startup");
            // The working directory is the executable's folder, or empty when the path has no
            // directory part.
            shellLink.SetWorkingDirectory(Path.GetDirectoryName(executablePath) ?? string.Empty);
            ((IPersistFile)shellLink).Save(shortcutPath, true);
        }
        finally
        {
            // Releases the COM object immediately rather than waiting for finalization, even if
            // saving failed.
            if (Marshal.IsComObject(shellLink)) Marshal.FinalReleaseComObject(shellLink);
        }
    }

    private static void DeleteStartupShortcut()
    {
        var shortcutPath = GetStartupShortcutPath();
        if (File.Exists(shortcutPath)) File.Delete(shortcutPath);
    }

    private static string GetStartupShortcutPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutFileName);

    /// <summary>
    /// InvalidOperationException is included because this class throws it when the Run key cannot
    /// be opened, and that case must also trigger the shortcut fallback.
    /// </summary>
    private static bool IsRegistryAccessFailure(Exception exception) =>
        exception is UnauthorizedAccessException or SecurityException or InvalidOperationException or IOException;

    /// <summary>
    /// Members follow the COM vtable order of the interface and must stay in this order, unused
    /// ones included, or calls land on the wrong slot.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int maximumLength, IntPtr findData, uint flags);
        void GetIdList(out IntPtr itemIdList);
        void SetIdList(IntPtr itemIdList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder description, int maximumLength);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder directory, int maximumLength);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder arguments, int maximumLength);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCommand(out int showCommand);
        void SetShowCommand(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder iconPath, int maximumLength, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr windowHandle, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
