using System.IO;
using System.Text.Json;
using LordeVio.Licensing;

namespace BelvoRo.Data;

/// <summary>
/// Paylaşılan veritabanı yolu — belvoro.ini üzerinden
/// </summary>
public static class DbConfig
{
    /// <summary>Ayarlar INI formatında (belvoro.ini).</summary>
    private const string Section = "Database";
    private const string Key = "Path";

    public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "belvoro.ini");

    /// <summary>Eski JSON dosyası adı — geriye dönük okuma için.</summary>
    public static string LegacyConfigPath => Path.Combine(AppContext.BaseDirectory, "belvoro.config.json");

    /// <summary>Kayıtlı veritabanı yolu — yoksa null (kurulum gerekli)</summary>
    public static string? Load()
    {
        // 1) INI
        try
        {
            // A missing or unreadable INI falls through to the legacy JSON file, because the empty
            // catch swallows the failure.
            var p = IniFile.Read(ConfigPath, Section, Key);
            // Surrounding quotes are stripped, so a quoted path with spaces in the INI still
            // resolves. A blank value counts as not set.
            if (!string.IsNullOrWhiteSpace(p)) return Resolve(p.Trim().Trim('"'));
        }
        catch { }

        // 2) Eski JSON (okunur; bir sonraki kaydetmede INI'ye geçer)
        try
        {
            // With no INI value and no legacy file, null means no database is configured yet.
            if (!File.Exists(LegacyConfigPath)) return null;
            var legacy = JsonSerializer.Deserialize<LegacyModel>(File.ReadAllText(LegacyConfigPath));
            if (string.IsNullOrWhiteSpace(legacy?.databasePath)) return null;
            // The JSON path is only read here. It reaches the INI only when Save is next called.
            return Resolve(legacy!.databasePath!);
        }
        catch { return null; }
    }

    /// <summary>Göreli yolu exe klasörüne göre çözer</summary>
    public static string Resolve(string path)
        => Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, path));

    /// <summary>Veritabanı yolunu INI dosyasına yazar. Yol exe klasörü altındaysa göreli saklanır.</summary>
    public static void Save(string path)
    {
        // Load resolves a relative value against the exe folder, so the path is stored either
        // relative to that folder or in full. The check below decides which.
        var full = Path.GetFullPath(path);
        var basePath = Path.GetFullPath(AppContext.BaseDirectory);
        // This is a plain prefix test without a separator check. A path under the exe folder, such
        // as "C:\App\data\x.db" with base "C:\App\", is stored as "data\x.db".
        var stored = full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(basePath, full) : full;

        // The commented header is written only when the file is new, so an existing INI keeps its
        // own content and comments.
        if (!File.Exists(ConfigPath))
            File.WriteAllLines(ConfigPath,
            [
                "; BelvoRo yapılandırması",
                "",
                "[Database]",
                "; Ortak veritabanı. Göreli yol exe klasörüne göre çözülür. Ağ paylaşımı (UNC) olabilir."
            ]);

        IniFile.Write(ConfigPath, Section, Key, stored);
    }

    /// <summary>
    /// The property name is lowercase to match the legacy JSON key, and System.Text.Json matches
    /// names case-sensitively by default.
    /// </summary>
    private sealed class LegacyModel { public string? databasePath { get; set; } }
}
