/*
 * Reads and sets the per-user registry value that controls whether Print Screen opens the system
 * snipping tool. After a change it broadcasts a setting-change message so that running programs
 * pick up the new value.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace ScreenRecorder.Settings;

public static class PrintScreenSnippingService
{
    private const string KeyboardKeyPath = @"Control Panel\Keyboard";
    private const string ValueName = "PrintScreenKeyForSnippingEnabled";
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;
    private static readonly IntPtr HwndBroadcast = new(0xFFFF);

    public static bool IsDisabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyboardKeyPath);
        // Only a stored integer 0 counts as disabled; a missing key, a missing value or any other
        // type reads as enabled.
        return key?.GetValue(ValueName) is int value && value == 0;
    }

    public static void SetDisabled(bool disabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyboardKeyPath, writable: true)
            ?? throw new UnauthorizedAccessException("Не удалось изменить системную привязку клавиши Print Screen.");
        key.SetValue(ValueName, disabled ? 0 : 1, RegistryValueKind.DWord);

        // The lParam string names the changed registry section and is freed in finally. The
        // broadcast waits at most 1000 ms, skips hung windows, and its result is ignored.
        var setting = Marshal.StringToHGlobalUni(KeyboardKeyPath);
        try
        {
            _ = SendMessageTimeout(
                HwndBroadcast,
                WmSettingChange,
                IntPtr.Zero,
                setting,
                SmtoAbortIfHung,
                1000,
                out _);
        }
        finally
        {
            Marshal.FreeHGlobal(setting);
        }
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr windowHandle,
        uint message,
        IntPtr wParam,
        IntPtr lParam,
        uint flags,
        uint timeout,
        out IntPtr result);
}
