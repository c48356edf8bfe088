/*
 * Stores each field of a generator definition as an invariant-culture string under a per-user
 * registry key named by the definition id, and reads those strings back into the fields.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace lorveTra;

/// <summary>
/// Remembers generator parameters between sessions, one registry key per generator id (per-user,
/// no elevation needed).
/// </summary>
public static class GenSettings
{
    private const string KeyPath = @"Software\lorveTra\Generators";

    /// <summary>Sets each present field from its saved value, if it lies in range.</summary>
    public static void Load(GenDef def)
    {
        // Registry I/O, access and security failures are swallowed, so the fields keep their
        // current values.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath + "\\" + def.Id);
            if (key == null) return;
            foreach (var f in def.Fields)
            {
                // The seed is never restored. A value that is not a string, fails to parse, is not
                // finite or lies outside Min to Max is ignored.
                if (f.Key == "seed" || key.GetValue(f.Key) is not string raw
                    || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                    || !double.IsFinite(v) || v < f.Min || v > f.Max) continue;
                f.Value = v;
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                        or System.Security.SecurityException) { }
    }

    public static void Save(GenDef def)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath + "\\" + def.Id);
            foreach (var f in def.Fields)
                if (f.Key != "seed")
                    key.SetValue(f.Key, f.Value.ToString("R", CultureInfo.InvariantCulture),
                                 RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                                        or System.Security.SecurityException) { }
    }
}
