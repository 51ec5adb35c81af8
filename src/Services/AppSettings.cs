/*
 * Exposes the application's settings as static typed properties, each reading and writing one
 * string key through Repo.GetSetting and Repo.SetSetting. Nothing is cached here: every get goes
 * to Repo and every set writes straight back. A property's default applies only when the lookup
 * returns null. Booleans are stored as "1" or "0", and the hidden-menu set is stored as one
 * comma-separated string. The server address falls back to a value read once from the assembly's
 * metadata.
 */
using System.Reflection;
using BelvoRo.Data;

namespace BelvoRo.Services;

/// <summary>Ayarlar — tüm değerler settings tablosunda.</summary>
public static class AppSettings
{
    /// <summary>
    /// Uses def only when Repo returns null. A stored empty string is returned as is, so an empty
    /// "Theme" value yields "" rather than "Dark".
    /// </summary>
    private static string Get(string key, string def = "") => Repo.GetSetting(key) ?? def;
    private static void Set(string key, string value) => Repo.SetSetting(key, value);

    // Genel
    public static string ServerUrl
    {
        get
        {
            // Unlike the other getters, an empty stored value also counts as missing here, so
            // clearing the field brings back DefaultServerUrl.
            var url = Get("Server.Url", DefaultServerUrl);
            return string.IsNullOrEmpty(url) ? DefaultServerUrl : url;
        }
        // The value is stored unchanged, so a trailing slash is kept, whereas DefaultServerUrl has
        // its trailing slashes trimmed.
        set => Set("Server.Url", value);
    }

    /// <summary>
    /// Derlemeye AssemblyMetadata ("DefaultServerUrl") ile gömülen sunucu adresi;
    /// yoksa yerleşik varsayılan.
    /// </summary>
    public static string DefaultServerUrl { get; } = typeof(AppSettings).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "DefaultServerUrl")?.Value is { Length: > 0 } u
        ? u.TrimEnd('/') : "https://pos.vendor.example";
    /// <summary>
    /// The getter returns any stored text; no check against known theme names happens here.
    /// </summary>
    public static string Theme { get => Get("Theme", "Dark"); set => Set("Theme", value); }

    // Firma
    public static string CompanyTitle { get => Get("Company.Title"); set => Set("Company.Title", value); }
    /// <summary>
    /// The company fields default to "" when unset, so callers get an empty string rather than
    /// null.
    /// </summary>
    public static string CompanyTaxNo { get => Get("Company.TaxNo"); set => Set("Company.TaxNo", value); }
    public static string CompanyTaxOffice { get => Get("Company.TaxOffice"); set => Set("Company.TaxOffice", value); }
    public static string CompanyAddress { get => Get("Company.Address"); set => Set("Company.Address", value); }
    public static string CompanyDistrict { get => Get("Company.District"); set => Set("Company.District", value); }
    public static string CompanyCity { get => Get("Company.City"); set => Set("Company.City", value); }
    public static string CompanyPhone { get => Get("Company.Phone"); set => Set("Company.Phone", value); }
    public static string CompanyEmail { get => Get("Company.Email"); set => Set("Company.Email", value); }
    public static string CompanyWeb { get => Get("Company.Web"); set => Set("Company.Web", value); }
    public static string CompanyMersis { get => Get("Company.Mersis"); set => Set("Company.Mersis", value); }
    public static string CompanyTradeRegNo { get => Get("Company.TradeRegNo"); set => Set("Company.TradeRegNo", value); }
    public static string CompanyIban { get => Get("Company.Iban"); set => Set("Company.Iban", value); }

    // E-Fatura/e-Arşiv
    public static string EInvoicePrefix { get => Get("EInv.Prefix", "MKF"); set => Set("EInv.Prefix", value); }
    /// <summary>
    /// The e-Invoice and e-Archive prefixes are separate keys with separate defaults; changing one
    /// leaves the other unchanged.
    /// </summary>
    public static string EArchivePrefix { get => Get("EInv.ArchivePrefix", "MKA"); set => Set("EInv.ArchivePrefix", value); }
    public static string SenderAlias { get => Get("EInv.SenderAlias", "urn:mail:defaultgb@"); set => Set("EInv.SenderAlias", value); }
    public static string Provider { get => Get("EInv.Provider", "None"); set => Set("EInv.Provider", value); }
    /// <summary>
    /// Defaults to true when the key is absent. Any stored value other than exactly "1" reads as
    /// false, while the setter only ever writes "1" or "0".
    /// </summary>
    public static bool TestMode { get => Get("EInv.TestMode", "1") == "1"; set => Set("EInv.TestMode", value ? "1" : "0"); }
    public static string Username { get => Get("EInv.Username"); set => Set("EInv.Username", value); }
    public static string Password { get => Get("EInv.Password"); set => Set("EInv.Password", value); }
    public static string TenantId { get => Get("EInv.TenantId"); set => Set("EInv.TenantId", value); }
    /// <summary>
    /// Unlike ServerUrl, this has no fallback: an unset or empty value is returned as "".
    /// </summary>
    public static string ServiceUrl { get => Get("EInv.ServiceUrl"); set => Set("EInv.ServiceUrl", value); }

    // Stok
    public static string ProductCodeStart { get => Get("Stock.CodeStart", "153.0001"); set => Set("Stock.CodeStart", value); }

    // Menü görünürlüğü — gizlenen sekme anahtarları
    public static HashSet<string> HiddenMenu
    {
        // Entries are split on commas, trimmed and stripped of empties, so " a, ,b" gives {a, b},
        // and duplicates collapse. Each get builds a new set, so adding to the returned set
        // persists nothing until it is assigned back.
        get => Get("Menu.Hidden", "outDespatch,inDespatch")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        // An empty set is stored as "", which the getter then reads as an empty set, not the
        // two-key default, because the stored value is no longer null.
        set => Set("Menu.Hidden", string.Join(",", value));
    }

    // POS — sıfır fiyatlı satış politikaları
    /// <summary>Sıfır fiyatlı ürünlerin satışına izin ver.</summary>
    public static bool PosAllowZeroPriceSale { get => Get("Pos.AllowZeroPriceSale", "0") == "1"; set => Set("Pos.AllowZeroPriceSale", value ? "1" : "0"); }
    /// <summary>Sıfır fiyatlı ürünler için onay iste.</summary>
    public static bool PosRequireApprovalForZeroPrice { get => Get("Pos.RequireApprovalForZeroPrice", "1") == "1"; set => Set("Pos.RequireApprovalForZeroPrice", value ? "1" : "0"); }
    /// <summary>Fiyatsız ürünler için fiyat iste.</summary>
    public static bool PosRequirePriceForUnpricedProducts { get => Get("Pos.RequirePriceForUnpricedProducts", "0") == "1"; set => Set("Pos.RequirePriceForUnpricedProducts", value ? "1" : "0"); }
}
