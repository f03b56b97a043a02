/*
 * A global hotkey as Windows' RegisterHotKey takes it: MOD_* modifier flags and a virtual-key code.
 * Free of WPF types so that settings can be saved and tested anywhere; DisplayText is what the
 * record and screenshot buttons show.
 */
using System.Text.Json.Serialization;

namespace ScreenRecorder.Platform;

public sealed record HotkeyGesture(uint Modifiers, uint VirtualKey)
{
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    public const uint VkSnapshot = 0x2C;

    public static HotkeyGesture DefaultScreenshot { get; } = new(0, VkSnapshot);

    public static HotkeyGesture DefaultRecording { get; } = new(ModControl | ModShift, VkSnapshot);

    [JsonIgnore]
    public string DisplayText
    {
        get
        {
            var parts = new List<string>();
            if ((Modifiers & ModControl) != 0) parts.Add("Ctrl");
            if ((Modifiers & ModAlt) != 0) parts.Add("Alt");
            if ((Modifiers & ModShift) != 0) parts.Add("Shift");
            if ((Modifiers & ModWin) != 0) parts.Add("Win");
            parts.Add(VirtualKey switch
            {
                VkSnapshot => "PrtSc",
                >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)VirtualKey).ToString(),
                >= 0x70 and <= 0x87 => "F" + (VirtualKey - 0x6F),
                _ => $"0x{VirtualKey:X2}"
            });
            return string.Join(" + ", parts);
        }
    }
}
