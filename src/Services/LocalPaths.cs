using System.IO;

namespace S3Explorer.Services;

/// <summary>Rutas locales de las descargas.</summary>
public static class LocalPaths
{
    /// <summary>
    /// "a/b.txt" dentro de <paramref name="folder"/>; null si la ruta saldría de la carpeta
    /// ("../", ruta absoluta).
    /// </summary>
    public static string? SafeLocalPath(string folder, string relative)
    {
        if (Path.IsPathRooted(relative)) return null;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;
        var full = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
    }

    /// <summary>La propia ruta si está libre; si no, "a (1).txt", "a (2).txt"…</summary>
    public static string UniquePath(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var candidate = path;
        for (var i = 1; File.Exists(candidate) || Directory.Exists(candidate); i++)
            candidate = Path.Combine(dir, $"{name} ({i}){ext}");
        return candidate;
    }
}
