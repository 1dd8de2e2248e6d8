/*
 * Loads and saves the list of connection profiles as indented JSON in a folder under the user's
 * application data directory, storing the secret key encrypted with Windows DPAPI for the current
 * user. Save encrypts each plain SecretAccessKey into SecretProtected before serializing. Load
 * deserializes and then fills SecretAccessKey back from SecretProtected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using S3Explorer.Models;

namespace S3Explorer.Services;

/// <summary>
/// Persistencia de perfiles en %APPDATA%/S3Explorer/profiles.json.
/// La Secret Access Key se cifra con DPAPI (CurrentUser) — solo la cuenta de
/// Windows actual puede leerla; el resto de campos se guardan en claro.
/// </summary>
public static class ProfileStore
{
    /// <summary>
    /// Extra DPAPI input that Protect and Unprotect must share; with different bytes, secrets saved
    /// earlier no longer decrypt, and Unprotect then returns "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("S3Explorer.v1.profile");

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "S3Explorer");

    private static string FilePath => Path.Combine(Folder, "profiles.json");

    public static List<ConnectionProfile> Load()
    {
        try
        {
            // A missing file, unreadable JSON or any other error yields an empty list rather than
            // an exception.
            if (!File.Exists(FilePath)) return new();
            var list = JsonSerializer.Deserialize<List<ConnectionProfile>>(File.ReadAllText(FilePath), JsonOpts) ?? new();
            // A secret that fails to decrypt becomes "" for that profile only; the other profiles
            // still load.
            foreach (var p in list) p.SecretAccessKey = Unprotect(p.SecretProtected);
            return list;
        }
        catch { return new(); }
    }

    public static void Save(IEnumerable<ConnectionProfile> profiles)
    {
        Directory.CreateDirectory(Folder);
        var list = profiles.ToList();
        // Writes SecretProtected onto the caller's own profile objects; a null or empty secret is
        // stored as "".
        foreach (var p in list) p.SecretProtected = Protect(p.SecretAccessKey);
        // Writing a temporary file and then moving it over profiles.json means a failed write
        // leaves the previous file untouched.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, JsonOpts));
        File.Move(tmp, FilePath, overwrite: true);
    }

    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return "";
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }
}
