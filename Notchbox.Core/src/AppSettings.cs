/*
 * Holds the app's user settings as a data contract and keeps them within fixed ranges and value
 * sets. Defaults come from property initializers, and OnDeserializing restores some of them when
 * an object is loaded, because the serializer fills in members from the stream afterwards.
 * Validate and Normalize apply the same limits in two ways: Validate reports the first broken rule
 * as a message, and Normalize clamps or resets values. After Normalize runs, Validate returns
 * null, since every checked value has been brought back into range.
 */
using System;
using System.Runtime.Serialization;

namespace Notchbox.Core;

[DataContract]
public sealed class AppSettings
{
    public const int MinimumNotchWidth = 80;
    public const int MaximumNotchWidth = 420;
    public const int MinimumNotchHeight = 24;
    public const int MaximumNotchHeight = 64;

    [DataMember] public bool AlwaysOnTop { get; set; } = true;
    [DataMember] public int NotchWidth { get; set; } = 180;
    [DataMember] public int NotchHeight { get; set; } = 32;
    [DataMember] public string Monitor { get; set; } = "";
    [DataMember] public string Theme { get; set; } = "system";
    [DataMember] public string ClipboardLayout { get; set; } = "grid";
    [DataMember] public string ClipboardFilter { get; set; } = "all";
    [DataMember] public bool HistoryPaused { get; set; }
    [DataMember] public uint HotkeyModifiers { get; set; } = 3;
    [DataMember] public uint HotkeyKey { get; set; } = 0x56;
    [DataMember] public bool ShowTrayIcon { get; set; } = true;
    [DataMember] public int Offset { get; set; }
    [DataMember] public int SelectedTab { get; set; }
    [DataMember] public bool ShowCPUUsage { get; set; }
    [DataMember] public bool ShowMemoryUsage { get; set; }
    [DataMember] public bool ShowCPUTemperature { get; set; }
    [DataMember] public bool LaunchAtStartup { get; set; }
    [DataMember] public bool CaptureScreenshots { get; set; } = true;
    [DataMember] public bool ShowDropZone { get; set; } = true;
    [DataMember] public string ScreenshotFolder { get; set; } = "";
    [DataMember] public DateTime LastUpdateCheckUtc { get; set; } = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The data contract serializer builds the object without running the property initializers.
    /// Any of these five members that is missing from the saved data keeps the value set here, not
    /// false, null or the year-one date.
    /// </summary>
    [OnDeserializing]
    private void BeforeLoad(StreamingContext context)
    {
        CaptureScreenshots = ShowDropZone = ShowTrayIcon = true;
        ScreenshotFolder = "";
        LastUpdateCheckUtc = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public bool HasCompactMetrics => ShowCPUUsage || ShowMemoryUsage || ShowCPUTemperature;
    /// <summary>
    /// The copy is independent of the original, because every member is a value type or an
    /// immutable string.
    /// </summary>
    public AppSettings Copy() => (AppSettings)MemberwiseClone();

    /// <summary>
    /// The key must be a digit or a letter; modifiers may use only the lowest three bits and must
    /// not be zero. Validate rejects such a pair and Normalize replaces it, by this one rule.
    /// </summary>
    private bool HotkeyInvalid => (HotkeyKey is not (>= 0x30 and <= 0x39) and not (>= 0x41 and <= 0x5A)) ||
        HotkeyModifiers == 0 || (HotkeyModifiers & ~7u) != 0;

    /// <summary>
    /// The checks run in order, and only the first failing rule's message is returned. For example,
    /// a width of 500 returns the width message, even if the height is also wrong.
    /// </summary>
    public string? Validate()
    {
        if (NotchWidth < MinimumNotchWidth || NotchWidth > MaximumNotchWidth) return "Ширина: число от 80 до 420.";
        if (NotchHeight < MinimumNotchHeight || NotchHeight > MaximumNotchHeight) return "Высота: число от 24 до 64.";
        if (Offset is < -2000 or > 2000) return "Смещение: число от −2000 до 2000.";
        if (HotkeyInvalid)
            return "Выберите сочетание Ctrl, Alt или Shift с буквой или цифрой.";
        return null;
    }

    /// <summary>
    /// Each number is clamped into its range. For example, a width of 500 gives Min(420, 500) = 420
    /// and then Max(80, 420) = 420. Unknown strings fall back to their default values.
    /// </summary>
    public void Normalize()
    {
        NotchWidth = Math.Max(MinimumNotchWidth, Math.Min(MaximumNotchWidth, NotchWidth));
        NotchHeight = Math.Max(MinimumNotchHeight, Math.Min(MaximumNotchHeight, NotchHeight));
        Offset = Math.Max(-2000, Math.Min(2000, Offset));
        SelectedTab = Math.Max(0, Math.Min(2, SelectedTab));
        if (Theme is not ("dark" or "light")) Theme = "system";
        if (ClipboardLayout is not ("list" or "cards")) ClipboardLayout = "grid";
        if (ClipboardFilter is not ("text" or "images" or "files" or "links" or "pinned")) ClipboardFilter = "all";
        // These can be null after loading, when the saved data has no value for them.
        Monitor ??= ""; ScreenshotFolder ??= "";
        if (HotkeyInvalid)
        { HotkeyModifiers = 3; HotkeyKey = 0x56; }
    }
}
