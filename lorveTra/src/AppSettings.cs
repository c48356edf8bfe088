/*
 * Holds user preferences as a plain mutable object with defaults and reads and writes them in a
 * per-user registry key, one value per setting. Load starts from defaults and overwrites a field
 * only when the stored value has the expected registry type and passes validation, so a missing or
 * hand-edited value falls back to its default. Save writes every setting, storing booleans as
 * DWORD 0 or 1 and colours as "#RRGGBB" through FormatColor, which TryParseColor reverses. Clone
 * is a shallow copy, which is independent because every field is a value type or an immutable
 * string.
 */
namespace lorveTra;

using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security;
using Microsoft.Win32;

// User preferences: persisted in the registry under HKCU, one value per setting.
public sealed class AppSettings
{
    private const string KeyPath = "Software\\lorveTra";
    /// <summary>The SnapStep and GridSize defaults; the initialisers below use them.</summary>
    public const string DefaultSnapStep = "1";
    public const int DefaultGridSize = 200;

    /// <summary>
    /// Load accepts a stored snap step only if it equals one of these strings exactly, so "1.0" or
    /// "0.50" is rejected and the default is kept.
    /// </summary>
    public static readonly string[] SnapSteps = { "0.1", "0.2", "0.5", "1", "2", "5", "10" };
    public static readonly int[] GridSizes = { 200, 300, 400, 800, 1000 };
    public static readonly Vector3 DefaultShapeColor = new(0.25f, 0.55f, 0.9f);

    // The palette of shape colors.
    public static readonly Vector3[] ShapePalette =
    {
        new(0.9f, 0.30f, 0.30f), // red
        new(0.95f, 0.60f, 0.20f), // orange
        new(0.95f, 0.85f, 0.25f), // yellow
        new(0.35f, 0.75f, 0.40f), // green
        new(0.20f, 0.70f, 0.70f), // teal
        new(0.25f, 0.55f, 0.90f), // blue
        new(0.60f, 0.40f, 0.85f), // purple
        new(0.90f, 0.45f, 0.70f)  // pink
    };

    public bool DarkTheme { get; set; } = true;
    public string SnapStep { get; set; } = DefaultSnapStep;
    public int GridSize { get; set; } = DefaultGridSize;
    public Vector3 ShapeColor { get; set; } = DefaultShapeColor;

    public bool RandomShapeColors { get; set; }

    // Null = follow the theme.
    public Vector3? ViewportBackground { get; set; }

    public static Vector3 ThemeBackground(bool dark) => dark
        ? new Vector3(0.02f, 0.03f, 0.06f)
        : new Vector3(0.93f, 0.95f, 0.98f);

    public AppSettings Clone() => (AppSettings)MemberwiseClone();

    public static AppSettings Load()
    {
        var settings = new AppSettings();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key, as on first run, yields all defaults.
            if (key is null)
                return settings;
            // DWORD values come back as int; a value stored with another kind, such as the string
            // "1", fails the pattern and leaves the default.
            if (key.GetValue("DarkTheme") is int dark)
                settings.DarkTheme = dark != 0;
            if (key.GetValue("SnapStep") is string snap && Array.IndexOf(SnapSteps, snap) >= 0)
                settings.SnapStep = snap;
            // The grid size must be one of GridSizes; for example 250 is ignored and 200 stays.
            if (key.GetValue("GridSize") is int grid && Array.IndexOf(GridSizes, grid) >= 0)
                settings.GridSize = grid;
            if (key.GetValue("ShapeColor") is string color && TryParseColor(color, out var c))
                settings.ShapeColor = c;
            if (key.GetValue("RandomShapeColors") is int random)
                settings.RandomShapeColors = random != 0;
            // Without a valid stored value ViewportBackground stays null, which means it follows
            // the theme.
            if (key.GetValue("ViewportBackground") is string background &&
                TryParseColor(background, out var bg))
                settings.ViewportBackground = bg;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // A fresh instance is returned rather than the half-filled one, so a failure partway
            // through never mixes stored and default values.
            return new AppSettings(); // never break startup over settings
        }
        return settings;
    }

    public void Save()
    {
        // CreateSubKey opens the key or creates it; unlike Load, Save lets registry exceptions
        // reach the caller.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue("DarkTheme", DarkTheme ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("SnapStep", SnapStep, RegistryValueKind.String);
        key.SetValue("GridSize", GridSize, RegistryValueKind.DWord);
        key.SetValue("ShapeColor", FormatColor(ShapeColor), RegistryValueKind.String);
        key.SetValue("RandomShapeColors", RandomShapeColors ? 1 : 0, RegistryValueKind.DWord);
        // A null background deletes the stored value so the next Load leaves it null again;
        // throwOnMissingValue false makes deleting an absent value harmless.
        if (ViewportBackground is { } background)
            key.SetValue("ViewportBackground", FormatColor(background), RegistryValueKind.String);
        else
            key.DeleteValue("ViewportBackground", throwOnMissingValue: false);
    }

    // "#RRGGBB"
    public static string FormatColor(Vector3 c) =>
        $"#{ToByte(c.X):X2}{ToByte(c.Y):X2}{ToByte(c.Z):X2}";

    private static bool TryParseColor(string text, out Vector3 color)
    {
        color = default;
        // Only the exact seven-character form is accepted, so "#fff" and "0000FF" are rejected;
        // hex digits may be either case.
        if (text.Length != 7 || text[0] != '#')
            return false;
        if (!int.TryParse(text.AsSpan(1, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out int r) ||
            !int.TryParse(text.AsSpan(3, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out int g) ||
            !int.TryParse(text.AsSpan(5, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out int b))
            return false;
        // Each pair of hex digits becomes a 0 to 1 channel, e.g. "#3F8CE6" gives 63/255 ≈ 0.247,
        // 140/255 ≈ 0.549 and 230/255 ≈ 0.902.
        color = new Vector3(r / 255f, g / 255f, b / 255f);
        return true;
    }

    /// <summary>
    /// Clamping first makes an out-of-range channel like 1.2 save as FF rather than wrap. Rounding
    /// to the nearest step means 0.25 becomes 63.75, then 64 (hex 40), which reloads as about
    /// 0.251, so colours round-trip only to the nearest 1/255.
    /// </summary>
    private static byte ToByte(float v) =>
        (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
}
