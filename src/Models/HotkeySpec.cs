using System.Text.Json.Serialization;

namespace DorreTix.Models;

/// <summary>
/// Serializable global-hotkey specification (Win32 modifier flags + virtual key code).
/// Has no native dependencies, so it can be round-tripped and unit-tested freely.
/// </summary>
public sealed class HotkeySpec
{
    /// <summary>Win32 MOD_ALT flag.</summary>
    private const uint ModAlt = 0x0001;

    /// <summary>Win32 MOD_CONTROL flag.</summary>
    private const uint ModControl = 0x0002;

    /// <summary>Win32 MOD_SHIFT flag.</summary>
    private const uint ModShift = 0x0004;

    /// <summary>Win32 MOD_WIN flag.</summary>
    private const uint ModWin = 0x0008;

    /// <summary>Bitmask of MOD_* flags.</summary>
    public uint Modifiers { get; set; }

    /// <summary>Win32 virtual-key code.</summary>
    public uint Key { get; set; }

    /// <summary>True when no actual key is assigned.</summary>
    [JsonIgnore]
    public bool IsEmpty => Key == 0;

    /// <summary>Convenience constructor for defaults.</summary>
    public static HotkeySpec Default(VirtualKey key, bool ctrl = false, bool shift = false, bool alt = false, bool win = false)
    {
        // The MOD_* bits are ORed together, so ctrl plus shift gives 0x0006.
        uint mods = 0;
        if (alt) mods |= ModAlt;
        if (ctrl) mods |= ModControl;
        if (shift) mods |= ModShift;
        if (win) mods |= ModWin;
        return new HotkeySpec { Modifiers = mods, Key = (uint)key };
    }

    /// <summary>An unassigned hotkey.</summary>
    public static HotkeySpec Empty => new() { Modifiers = 0, Key = 0 };

    /// <summary>Human-readable label such as "Ctrl + Shift + Space".</summary>
    public string Describe()
    {
        // A spec counts as empty only when Key is 0; leftover modifier bits are ignored.
        if (IsEmpty) return "(none)";
        var parts = new List<string>();
        if ((Modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((Modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((Modifiers & ModShift) != 0) parts.Add("Shift");
        if ((Modifiers & ModWin) != 0) parts.Add("Win");
        parts.Add(KeyName(Key));
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// A-Z and 0-9 use their ASCII letters, 0x70-0x7B map to F1-F12 (0x70 gives "F1"), and any
    /// other key shows as its hex code, such as VK_0x1B.
    /// </summary>
    private static string KeyName(uint vk)
    {
        return vk switch
        {
            >= 0x41 and <= 0x5A => ((char)vk).ToString(),
            >= 0x30 and <= 0x39 => ((char)vk).ToString(),
            0x20 => "Space",
            >= 0x70 and <= 0x7B => "F" + (vk - 0x70 + 1),
            0xBE => ".",
            0xBC => ",",
            _ => $"VK_0x{vk:X2}",
        };
    }

    /// <summary>
    /// Compares the modifier bits and the key only; a null argument is never equal.
    /// </summary>
    public bool SameAs(HotkeySpec? other)
        => other is not null && Modifiers == other.Modifiers && Key == other.Key;
}
