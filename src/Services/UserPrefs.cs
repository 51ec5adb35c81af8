using System.IO;
using System.Text.Json;

namespace BelvoRo.Services;

/// <summary>
/// Küçük kullanıcı tercihleri. Uygulama
/// güncellemelerinden etkilenmemek için %AppData%\BelvoRo\prefs.json'da.
/// Hiç okunmadıysa/yoksa tüm varsayımlar o anki çalışma biçimini korur.
/// </summary>
public static class UserPrefs
{
    /// <summary>
    /// Guards both the cache and the file, so a write never races a read or another write.
    /// </summary>
    private static readonly object Sync = new();
    private static Dictionary<string, string>? _cache;

    /// <summary>Testte farklı bir dosyaya yazabilmek için geçersiz kılınabilir.</summary>
    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelvoRo", "prefs.json");

    public static string? Get(string key)
    {
        lock (Sync) return Load().TryGetValue(key, out var v) ? v : null;
    }

    public static string Get(string key, string def) => Get(key) ?? def;

    /// <summary>
    /// Only "1" and "0" count as stored booleans; a missing key or any other text returns the
    /// default.
    /// </summary>
    public static bool GetBool(string key, bool def) => Get(key) switch
    {
        "1" => true, "0" => false, _ => def
    };

    public static void SetBool(string key, bool value) => Set(key, value ? "1" : "0");

    public static void Set(string key, string? value)
    {
        lock (Sync)
        {
            var d = Load();
            // A null value removes the key instead of storing an empty entry.
            if (value is null) d.Remove(key); else d[key] = value;
            // A prefs.json that could not be read is not overwritten, so its other values survive.
            if (_cache == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Writing to a temporary file and then moving it over the target means a crash
                // mid-write leaves the old prefs.json intact.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
                // The cache is already updated, so a failed save still changes values for this run
                // but loses them on restart.
                File.Move(tmp, FilePath, true);
            }
            catch { /* tercih kaydı asla ana akışı bozmamalı */ }
        }
    }

    /// <summary>Dosya dışarıdan değiştirilmiş olabilir; önbelleği tazeler.</summary>
    public static void Reload()
    {
        // Clearing the cache makes the next Get or Set read the file again.
        lock (Sync) _cache = null;
    }

    private static Dictionary<string, string> Load()
    {
        if (_cache != null) return _cache;
        try
        {
            // Malformed JSON or a literal null yields an empty dictionary, so callers fall back to
            // their defaults and the next Set writes a fresh file; an I/O error while reading (a
            // locked file) is not cached, so the next call reads the file again.
            _cache = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new Dictionary<string, string>();
        }
        catch (IOException) { return new Dictionary<string, string>(); }
        catch { _cache = new Dictionary<string, string>(); }
        return _cache;
    }
}
