namespace lorveTra;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

// The user's own palette shapes, kept in one JSON file in the per-user local application-data
// folder lorveTra, beside LicenseStore's per-user copy. Errors reach the caller.
public static class UserShapeLibrary
{
    // Worked out on every access, like LicenseStore's paths.
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorveTra", "user-shapes.json");

    // No file yet (nothing saved) gives an empty list.
    public static List<UserShape> Load()
    {
        string path = FilePath;
        if (!File.Exists(path)) return new List<UserShape>();
        return JsonSerializer.Deserialize<List<UserShape>>(File.ReadAllText(path)) ?? new List<UserShape>();
    }

    public static void Save(IEnumerable<UserShape> shapes)
    {
        string path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(shapes.ToList()));
    }
}
