/*
 * Describes one entry of a listing (a bucket, a folder prefix or an object) and turns byte counts
 * into short text with a comma as the decimal separator.
 */
using System.Globalization;

namespace S3Explorer.Models;

public enum S3ItemKind { Bucket, Folder, File }

/// <summary>Un bucket, una carpeta (prefijo) o un objeto de un listado.</summary>
public sealed class S3Item
{
    /// <summary>
    /// Fixes the comma separator whatever the current culture, so "1,5 KB" comes out the same on
    /// every machine.
    /// </summary>
    private static readonly NumberFormatInfo Decimal = new() { NumberDecimalSeparator = "," };
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    public S3ItemKind Kind { get; set; }
    public string Name { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string Key { get; set; } = "";
    public long Size { get; set; }
    public DateTime? LastModified { get; set; }
    public string StorageClass { get; set; } = "";

    public bool IsFolder => Kind == S3ItemKind.Folder;

    /// <summary>1536 → "1,5 KB".</summary>
    public static string FormatSize(long bytes)
    {
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is under 1024 or the unit is PB. For example,
        // 2,469,606,195 takes three steps to about 2.3 and prints "2,3 GB". Plain bytes print
        // whole, as in "0 B".
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(unit == 0 ? "0" : "0.#", Decimal) + " " + Units[unit];
    }
}
