/*
 * Normalizes, validates and stores the license key. Reading tries user preferences first and falls
 * back to the stored database setting; saving writes both places and ignores a failure in either.
 */
using System.Text.RegularExpressions;

namespace BelvoRo.Services;

/// <summary>
/// Lisans anahtarı — sunucunun ürettiği MK-XXXX-XXXX-XXXX-XXXX biçimindeki gövde.
/// </summary>
public static class LicenseKey
{
    /// <summary>Anahtarın biçimi (XXXX şablon — kullanıcı bunu görür)</summary>
    public const string FormatHint = "MK-XXXX-XXXX-XXXX-XXXX";

    private static readonly Regex Pattern = new(
        @"^MK-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Strips whitespace anywhere in the key and uppercases it, so " mk-ab12 -cd34" becomes
    /// "MK-AB12-CD34". Null becomes an empty string.
    /// </summary>
    public static string Normalize(string? key) => new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    public static bool IsValid(string? key) => Pattern.IsMatch(Normalize(key));

    public static string Current
    {
        get
        {
            // An empty preference falls through to the repository setting, and an error there
            // yields an empty key.
            var fromPrefs = Normalize(UserPrefs.Get(PrefKey));
            if (fromPrefs.Length > 0) return fromPrefs;
            try { return Normalize(BelvoRo.Data.Repo.GetSetting(PrefKey)); }
            catch { return ""; }
        }
    }
    public const string PrefKey = "License.Key";

    public static void Save(string key)
    {
        key = Normalize(key);
        try { UserPrefs.Set(PrefKey, key); } catch { }
        try { BelvoRo.Data.Repo.SetSetting(PrefKey, key); } catch { }
    }
}
