/*
 * Stores the user's preferences in the current user's registry hive and reads them back, always
 * producing a usable settings object. Load starts from the property defaults and overwrites each
 * one only when its registry value exists, has the expected type and passes validation, so a
 * single bad value never discards the others. Save writes every setting back, and colours travel
 * through FormatColor and TryParseColor as "#RRGGBB" strings. Clone gives an independent copy,
 * because every field is a value type or an immutable string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using Microsoft.Win32;

namespace lorveTra;

public sealed class AppSettings
{
	/// <summary>
	/// Load accepts a stored snap step only when it exactly matches one of these strings, so "1.0"
	/// falls back to the default "1".
	/// </summary>
	public static readonly string[] SnapSteps = { "0.1", "0.2", "0.5", "1", "2", "5", "10" };
	public static readonly int[] GridSizes = { 200, 300, 400, 800, 1000 };

	public static readonly Vector3 DefaultShapeColor = new(0.25f, 0.55f, 0.9f);

	public static readonly Vector3[] ShapePalette =
	{
		new(0.90f, 0.30f, 0.30f), // red
		new(0.95f, 0.60f, 0.20f), // orange
		new(0.95f, 0.85f, 0.25f), // yellow
		new(0.35f, 0.75f, 0.40f), // green
		new(0.20f, 0.70f, 0.70f), // teal
		new(0.25f, 0.55f, 0.90f), // blue
		new(0.60f, 0.40f, 0.85f), // purple
		new(0.90f, 0.45f, 0.70f)  // pink
	};

	public bool DarkTheme { get; set; } = true;
	public string SnapStep { get; set; } = "1";
	public int GridSize { get; set; } = 200;
	public Vector3 ShapeColor { get; set; } = DefaultShapeColor;
	public const int DefaultGridSize = 200;
	public const string DefaultSnapStep = "1";

	public bool RandomShapeColors { get; set; }
	/// <summary>
	/// Null means no saved override, and Save then deletes the registry value so that Load leaves
	/// it null.
	/// </summary>
	public Vector3? ViewportBackground { get; set; }

	public static Vector3 ThemeBackground(bool dark) =>
		dark ? new Vector3(0.02f, 0.03f, 0.06f) : new Vector3(0.93f, 0.95f, 0.98f);

	public AppSettings Clone() => (AppSettings)MemberwiseClone();

	private const string KeyPath = @"Software\lorveTra";

	public static AppSettings Load()
	{
		var settings = new AppSettings();
		try
		{
			using RegistryKey? key = Registry.CurrentUser.OpenSubKey(KeyPath);
			if (key == null)
				return settings;

			if (key.GetValue("DarkTheme") is int dark)
				settings.DarkTheme = dark != 0;
			if (key.GetValue("SnapStep") is string snap && Array.IndexOf(SnapSteps, snap) >= 0)
				settings.SnapStep = snap;
			if (key.GetValue("GridSize") is int grid)
			{
				if (Array.IndexOf(GridSizes, grid) >= 0)
					settings.GridSize = grid;
			}
			if (key.GetValue("ShapeColor") is string colorText &&
				TryParseColor(colorText, out Vector3 shapeColor))
				settings.ShapeColor = shapeColor;
			if (key.GetValue("RandomShapeColors") is int random)
				settings.RandomShapeColors = random != 0;
			if (key.GetValue("ViewportBackground") is string bg &&
				TryParseColor(bg, out Vector3 background))
				settings.ViewportBackground = background;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
			// Returns fresh defaults, discarding any values already read before the failure.
			return new AppSettings();
		}

		return settings;
	}

	public void Save()
	{
		using RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
		key.SetValue("DarkTheme", DarkTheme ? 1 : 0, RegistryValueKind.DWord);
		key.SetValue("SnapStep", SnapStep, RegistryValueKind.String);
		key.SetValue("GridSize", GridSize, RegistryValueKind.DWord);
		key.SetValue("ShapeColor", FormatColor(ShapeColor), RegistryValueKind.String);
		key.SetValue("RandomShapeColors", RandomShapeColors ? 1 : 0, RegistryValueKind.DWord);
		if (ViewportBackground.HasValue)
		{
			key.SetValue("ViewportBackground", FormatColor(ViewportBackground.Value),
				RegistryValueKind.String);
		}
		else
		{
			key.DeleteValue("ViewportBackground", throwOnMissingValue: false);
		}
	}

	public static string FormatColor(Vector3 c)
	{
		// Clamps before scaling, so 0.25 becomes 63.75, rounds to 64 and formats as "40", while
		// 1.2 becomes 255.
		static byte ToByte(float v) =>
			(byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

		return $"#{ToByte(c.X):X2}{ToByte(c.Y):X2}{ToByte(c.Z):X2}";
	}

	private static bool TryParseColor(string text, out Vector3 color)
	{
		color = default;
		// Only the exact seven-character "#RRGGBB" form is accepted.
		if (text.Length != 7 || text[0] != '#')
			return false;

		if (!int.TryParse(text.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int r) ||
			!int.TryParse(text.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int g) ||
			!int.TryParse(text.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int b))
			return false;

		// Each channel comes back as a multiple of 1/255, so a colour that round-trips through
		// FormatColor can shift slightly from its original floats.
		color = new Vector3(r / 255f, g / 255f, b / 255f);
		return true;
	}
}
