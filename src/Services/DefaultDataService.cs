/*
 * Downloads the default product catalog and quick-sale screen layouts from the server as JSON and
 * writes them into the local SQLite database through Dapper. GetInfoAsync reports what the server
 * offers. DownloadProductsAsync fetches the catalog, CategoryCounts lets the caller pick
 * categories, and ImportProductsAsync writes the chosen part in one transaction on a thread-pool
 * thread. ImportQuickScreensAsync downloads layouts and links their items to active products by
 * code, so products have to be imported first or the items are counted as missing. Each import
 * stores a local timestamp in Settings, which ImportedAt reads back, and ProperName turns all-caps
 * product names into title case.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using BelvoRo.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BelvoRo.Services;

/// <summary>Varsayılan ürün kataloğunu ve hızlı satış ekranlarını sunucudan indirip kurar.</summary>
public static class DefaultDataService
{
    /// <summary>
    /// One client is shared by every request in this class; the three-minute timeout covers a whole
    /// catalog download, and gzip bodies are decompressed transparently.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip })
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names bind to these PascalCase properties;
    /// JsonPropertyName attributes cover the names that differ.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>
    /// ProperName writes these unit words in lower case wherever they appear, matched
    /// case-insensitively, so "500 GR" becomes "500 gr".
    /// </summary>
    private static readonly HashSet<string> UnitWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "GR", "G", "KG", "MG", "LT", "L", "ML", "CL", "CC", "CM", "MM", "MT", "M", "GRAM", "LITRE"
    };

    /// <summary>
    /// ProperName lowercases these joining words unless one is the first word of the name.
    /// </summary>
    private static readonly HashSet<string> Connectives = new(StringComparer.OrdinalIgnoreCase) { "VE", "İLE", "ILE", "VEYA" };

    /// <summary>
    /// Shape of the /api/catalog/defaults reply; a kind missing from the JSON stays null.
    /// </summary>
    public sealed class Info
    {
        public KindInfo? Products { get; set; }

        [JsonPropertyName("quick-screens")]
        public KindInfo? QuickScreens { get; set; }
    }

    public sealed class KindInfo
    {
        public bool Available { get; set; }
        public string? GeneratedAt { get; set; }
        /// <summary>
        /// The JSON property "products" holds a count here, not a list.
        /// </summary>
        [JsonPropertyName("products")] public int? ProductCount { get; set; }
        public List<string>? Layouts { get; set; }
        public decimal? MarkupPercent { get; set; }
    }

    /// <summary>
    /// Unlike DownloadAsync, this request sends no machine id header and has no retry; a literal
    /// JSON null body yields an empty Info instead of null.
    /// </summary>
    public static async Task<Info> GetInfoAsync(CancellationToken ct = default)
    {
        using var res = await Http.GetAsync(ServerClient.BaseUrl + "/api/catalog/defaults", ct);
        await EnsureOk(res);
        var json = await res.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<Info>(json, Json) ?? new Info();
    }

    /// <summary>
    /// Sends the machine id header and, on 403 only, calls ServerClient.TestAsync once and repeats
    /// the request with a fresh message, because an HttpRequestMessage cannot be sent twice; any
    /// failure of the retry, a second 403 included, is thrown by EnsureOk.
    /// </summary>
    private static async Task<T> DownloadAsync<T>(string kind, CancellationToken ct)
    {
        string url = ServerClient.BaseUrl + "/api/catalog/defaults/" + kind;
        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
        {
            req.Headers.Add("X-Machine-Id", ServerClient.MachineId);
            using (var res = await Http.SendAsync(req, ct))
            {
                if (res.StatusCode == HttpStatusCode.Forbidden)
                {
                    await ServerClient.TestAsync();
                    using var req2 = new HttpRequestMessage(HttpMethod.Get, url);
                    req2.Headers.Add("X-Machine-Id", ServerClient.MachineId);
                    using var res2 = await Http.SendAsync(req2, ct);
                    await EnsureOk(res2);
                    return Parse<T>(await res2.Content.ReadAsStreamAsync(ct));
                }
                await EnsureOk(res);
                return Parse<T>(await res.Content.ReadAsStreamAsync(ct));
            }
        }
    }

    /// <summary>
    /// A body of JSON null throws here, so callers never receive a null payload.
    /// </summary>
    private static T Parse<T>(Stream s)
        => JsonSerializer.Deserialize<T>(s, Json) ?? throw new InvalidOperationException("Sunucudan boş yanıt geldi.");

    /// <summary>
    /// Builds the exception text from the body's "error" string when the body is JSON with that
    /// property, otherwise from the reason phrase; a 404 with {"error":"x"} gives "Sunucu hatası
    /// (404): x". Any parse problem is swallowed so the fallback is used.
    /// </summary>
    private static async Task EnsureOk(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        string content = await res.Content.ReadAsStringAsync();
        string? err = null;
        try { using var doc = JsonDocument.Parse(content); err = doc.RootElement.GetProperty("error").GetString(); }
        catch { }
        throw new InvalidOperationException($"Sunucu hatası ({(int)res.StatusCode}): {err ?? res.ReasonPhrase}");
    }

    /// <summary>
    /// Catalog payload; every list defaults to empty, so a property missing from the JSON leaves an
    /// empty list rather than null.
    /// </summary>
    public sealed class Catalog
    {
        public List<NamedDto> Categories { get; set; } = new();
        public List<UnitDto> Units { get; set; } = new();
        public List<ProductDto> Products { get; set; } = new();
    }

    public sealed class NamedDto { public string Name { get; set; } = ""; }
    public sealed class UnitDto { public string Code { get; set; } = ""; public string Name { get; set; } = ""; }

    public sealed class ProductDto
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        /// <summary>
        /// Used when the JSON omits the unit; UnitId looks this value up against Units.UblCode.
        /// </summary>
        public string Unit { get; set; } = "C62";
        public double VatRate { get; set; }
        public double SalePrice { get; set; }
        public bool PriceIncludesVat { get; set; } = true;
        public bool Weighed { get; set; }
        public List<string> Barcodes { get; set; } = new();
    }

    public static async Task<Catalog> DownloadProductsAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report("Ürün kataloğu indiriliyor…");
        return await DownloadAsync<Catalog>("products", ct);
    }

    /// <summary>Verideki gerçek kategoriler ve içindeki ürün sayısı — seçim ekranında gösterilir.</summary>
    public static List<(string Name, int Count)> CategoryCounts(Catalog cat)
        => cat.Products.GroupBy(p => CategoryName(p.Category), StringComparer.CurrentCultureIgnoreCase)
            .Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ThenBy(x => x.Key, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Blank names fall into "Genel" and others are trimmed; counting and filtering both use this,
    /// so the names offered for selection match the filter keys.
    /// </summary>
    private static string CategoryName(string? name)
        => string.IsNullOrWhiteSpace(name) ? "Genel" : name.Trim();

    /// <summary>
    /// Categories counts only newly inserted categories, and Weighed counts weighed products among
    /// the newly added ones.
    /// </summary>
    public sealed record ProductResult(int Added, int Existing, int Barcodes, int Categories, int Weighed);

    /// <summary>Ürünleri tek transaction içinde ekler; var olan kategori, birim, ürün kodu ve barkodlar yeniden eklenmez.</summary>
    public static async Task<ProductResult> ImportProductsAsync(Catalog cat, IReadOnlyCollection<string>? categories, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Null imports everything; an empty collection matches nothing, so no products or
        // categories are written. Units are always kept whole.
        if (categories != null)
        {
            var selected = new HashSet<string>(categories, StringComparer.CurrentCultureIgnoreCase);
            cat = new Catalog
            {
                Units = cat.Units,
                Categories = cat.Categories.Where(c => selected.Contains(CategoryName(c.Name))).ToList(),
                Products = cat.Products.Where(p => selected.Contains(CategoryName(p.Category))).ToList()
            };
        }
        progress?.Report($"{cat.Products.Count:N0} ürün kaydediliyor…");
        // The database work is synchronous and runs on the thread pool; the token can only stop it
        // from starting.
        return await Task.Run(() => ImportProducts(cat), ct);
    }

    /// <summary>
    /// Every write happens in one transaction, so an exception before Commit leaves the database as
    /// it was, because disposing an uncommitted transaction rolls it back.
    /// </summary>
    private static ProductResult ImportProducts(Catalog cat)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Existing categories are keyed by trimmed name, case-insensitively under the current
        // culture; if two rows share a name, the first one returned is used.
        var categories = cn.Query<(long Id, string Name)>("SELECT Id, Name FROM Categories", transaction: tx)
            .GroupBy(c => c.Name.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.CurrentCultureIgnoreCase);
        int newCategories = 0;
        // Inserts a missing category and caches its id, so later products in the same run reuse
        // it; newCategories counts only these inserts.
        long CategoryId(string? name)
        {
            name = CategoryName(name);
            if (categories.TryGetValue(name, out var id)) return id;
            id = cn.ExecuteScalar<long>("INSERT INTO Categories(Name) VALUES (@name); SELECT last_insert_rowid();", new { name }, tx);
            categories[name] = id;
            newCategories++;
            return id;
        }
        // Categories from the catalog list are created even when no product refers to them.
        foreach (var c in cat.Categories) CategoryId(c.Name);

        // System units sort first, so when two rows share a UBL code the system unit's id wins.
        var units = cn.Query<(long Id, string UblCode)>("SELECT Id, UblCode FROM Units ORDER BY IsSystem DESC, Id", transaction: tx)
            .GroupBy(u => u.UblCode, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // A missing unit takes its display name from the catalog's unit list, or the code itself
        // if the list lacks it, and is stored as a non-system unit.
        long UnitId(string? code)
        {
            if (units.TryGetValue(code!, out var id)) return id;
            string name = cat.Units.FirstOrDefault(u => string.Equals(u.Code, code, StringComparison.OrdinalIgnoreCase))?.Name ?? code!;
            id = cn.ExecuteScalar<long>("INSERT INTO Units(Name, UblCode, IsSystem) VALUES (@name, @code, 0); SELECT last_insert_rowid();", new { name, code }, tx);
            units[code!] = id;
            return id;
        }

        // Existing products are matched by trimmed code, ignoring case; rows without a code cannot
        // be matched.
        var products = cn.Query<(long Id, string Code)>("SELECT Id, Code FROM Products WHERE Code IS NOT NULL AND Code <> ''", transaction: tx)
            .GroupBy(p => p.Code.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // Barcodes compare exactly, ordinal and case-sensitive, across all products.
        var barcodes = new HashSet<string>(cn.Query<string>("SELECT Barcode FROM ProductBarcodes", transaction: tx), StringComparer.Ordinal);

        int added = 0, existing = 0, barAdded = 0, weighed = 0;
        // One local timestamp is shared by every new product and the Settings entry.
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        foreach (var p in cat.Products)
        {
            // Entries with a blank code or name are skipped and not counted anywhere.
            if (string.IsNullOrWhiteSpace(p.Code) || string.IsNullOrWhiteSpace(p.Name)) continue;
            string code = p.Code.Trim();
            // A product whose code already exists is not updated, only counted, but its new
            // barcodes are still attached to it.
            if (!products.TryGetValue(code, out long productId))
            {
                // Category and unit are resolved, and inserted if needed, while the parameters are
                // built; new products start active with zero purchase price, origin 'TR' and a
                // ProperName-formatted name.
                productId = cn.ExecuteScalar<long>(@"INSERT INTO Products(Code, Name, CategoryId, UnitId, VatRate, PurchasePrice, SalePrice, PriceIncludesVat, IsActive, CreatedAt, Origin)
VALUES (@code, @name, @cat, @unit, @vat, 0, @price, @incl, 1, @now, 'TR'); SELECT last_insert_rowid();",
                    new { code, name = ProperName(p.Name), cat = CategoryId(p.Category), unit = UnitId(p.Unit), vat = p.VatRate,
                          price = p.SalePrice, incl = p.PriceIncludesVat ? 1 : 0, now }, tx);
                products[code] = productId;
                added++;
                if (p.Weighed) weighed++;
            }
            else existing++;

            foreach (string raw in p.Barcodes)
            {
                string bc = raw.Trim();
                if (bc.Length == 0) continue;
                // Add returns false for a barcode already in the database or already taken earlier
                // in this run, so each barcode stays with the first product that claims it.
                if (!barcodes.Add(bc)) continue; // aynı barkod farklı ürünlerde olamaz
                cn.Execute("INSERT INTO ProductBarcodes(ProductId, Barcode) VALUES (@productId, @bc)", new { productId, bc }, tx);
                barAdded++;
            }
        }
        // INSERT OR REPLACE overwrites the timestamp of any earlier import.
        cn.Execute("INSERT OR REPLACE INTO Settings(Key, Value) VALUES ('Defaults.ProductsImportedAt', @now)", new { now }, tx);
        tx.Commit();
        return new ProductResult(added, existing, barAdded, newCategories, weighed);
    }

    /// <summary>
    /// Images are keyed by file name, and ItemDto.Image refers to those keys.
    /// </summary>
    private sealed class QuickScreens
    {
        public Dictionary<string, ImageDto> Images { get; set; } = new();
        public List<LayoutDto> Layouts { get; set; } = new();
    }

    private sealed class ImageDto { public string Mime { get; set; } = ""; public string Base64 { get; set; } = ""; }

    private sealed class LayoutDto
    {
        public string Name { get; set; } = "";
        public List<GroupDto> Groups { get; set; } = new();
    }

    private sealed class GroupDto
    {
        public string Name { get; set; } = "";
        public List<ItemDto> Items { get; set; } = new();
    }

    private sealed class ItemDto
    {
        public string ProductCode { get; set; } = "";
        public string? Label { get; set; }
        public string? Color { get; set; }
        public string? Display { get; set; }
        public string? Image { get; set; }
    }

    /// <summary>
    /// MissingProducts counts every item whose code matched no active product, including items in
    /// groups that were skipped.
    /// </summary>
    public sealed record QuickResult(int Layouts, int Groups, int Items, int MissingProducts);

    /// <summary>Hızlı satış ekranlarını çıplak INSERT ile tek transaction'da kurar.</summary>
    public static async Task<QuickResult> ImportQuickScreensAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report("Hızlı satış ekranları indiriliyor…");
        var data = await DownloadAsync<QuickScreens>("quick-screens", ct);
        progress?.Report("Hızlı satış ekranları oluşturuluyor…");
        return await Task.Run(() => ImportQuickScreens(data), ct);
    }

    private static QuickResult ImportQuickScreens(QuickScreens data)
    {
        // Images are decoded up front; bad base64 is dropped, so items pointing at it fall back to
        // text display.
        var images = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (filename, img) in data.Images)
        {
            try { images[filename] = Convert.FromBase64String(img.Base64); }
            catch (FormatException) { /* görsel olmadan öğe yine de kurulur */ }
        }

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Only active products can be placed on a screen.
        var products = cn.Query<(long Id, string Code)>("SELECT Id, Code FROM Products WHERE Code IS NOT NULL AND Code <> '' AND IsActive=1", transaction: tx)
            .GroupBy(p => p.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        // Yields an id only when the database holds exactly one layout, it is named 'Varsayılan'
        // and it has no groups; otherwise null. That untouched default can then be reused by the
        // first downloaded layout instead of standing beside it.
        long? emptyDefaultLayoutId = cn.ExecuteScalar<long?>(
            """
            SELECT l.Id FROM PosQuickLayouts l
            WHERE l.Name='Varsayılan' AND NOT EXISTS (SELECT 1 FROM PosQuickGroups g WHERE g.LayoutId=l.Id)
              AND (SELECT COUNT(*) FROM PosQuickLayouts) = 1
            """, transaction: tx);

        int layouts = 0, groups = 0, items = 0, missing = 0;
        foreach (var layout in data.Layouts)
        {
            if (string.IsNullOrWhiteSpace(layout.Name)) continue;
            long? layoutId = cn.ExecuteScalar<long?>("SELECT Id FROM PosQuickLayouts WHERE Name=@Name ORDER BY Id LIMIT 1", new { layout.Name }, tx);
            // A layout named like the empty default takes it over by name, so it is not reused again.
            if (layoutId == emptyDefaultLayoutId) emptyDefaultLayoutId = null;
            // When no layout has this name, the empty default is renamed and reused; clearing the
            // id makes this happen at most once.
            if (layoutId == null && emptyDefaultLayoutId is { } ed)
            {
                cn.Execute("UPDATE PosQuickLayouts SET Name=@Name WHERE Id=@ed", new { layout.Name, ed }, tx);
                layoutId = ed;
                emptyDefaultLayoutId = null;
            }
            layoutId ??= cn.ExecuteScalar<long>("INSERT INTO PosQuickLayouts(Name) VALUES (@Name); SELECT last_insert_rowid();", new { layout.Name }, tx);
            // Items are deleted before their groups, and the layout's contents are then rebuilt,
            // so re-running the import replaces groups instead of duplicating them; layouts absent
            // from the download are left alone.
            cn.Execute("DELETE FROM PosQuickItems WHERE GroupId IN (SELECT Id FROM PosQuickGroups WHERE LayoutId=@layoutId)", new { layoutId }, tx);
            cn.Execute("DELETE FROM PosQuickGroups WHERE LayoutId=@layoutId", new { layoutId }, tx);
            layouts++;

            // gOrder only advances for groups that are inserted, so sort orders stay contiguous
            // from 0.
            int gOrder = 0;
            foreach (var group in layout.Groups)
            {
                // Pairs each item with its product id, or null when the trimmed code matches no
                // active product.
                var resolved = group.Items.Select(i => (i, productId: products.TryGetValue(i.ProductCode.Trim(), out var pid) ? pid : (long?)null)).ToList();
                missing += resolved.Count(r => r.productId == null);
                // A group with no items is skipped as well, because All is true for an empty list.
                if (resolved.All(r => r.productId == null)) continue; // hiç ürünü yoksa boş grup bırakma

                long groupId = cn.ExecuteScalar<long>("INSERT INTO PosQuickGroups(LayoutId, Name, SortOrder) VALUES (@layoutId, @Name, @gOrder); SELECT last_insert_rowid();",
                    new { layoutId, group.Name, gOrder = gOrder++ }, tx);
                groups++;

                int order = 0;
                foreach (var (it, productId) in resolved)
                {
                    if (productId == null) continue;
                    // An image is used only when the item names one and that name decoded
                    // successfully.
                    byte[]? image = it.Image != null && images.TryGetValue(it.Image, out var b) ? b : null;
                    // With an image, Display is the item's value or "imageText"; without one it is
                    // always "text".
                    cn.Execute(@"INSERT INTO PosQuickItems(GroupId, ProductId, Label, Color, Display, Image, SortOrder)
VALUES (@groupId, @pid, @Label, @Color, @display, @img, @order)",
                        new { groupId, pid = productId, it.Label, it.Color, display = image != null ? it.Display ?? "imageText" : "text", img = image, order = order++ }, tx);
                    // Products placed on a screen are flagged with PosQuick=1.
                    cn.Execute("UPDATE Products SET PosQuick=1 WHERE Id=@pid", new { pid = productId }, tx);
                    items++;
                }
            }
        }
        cn.Execute("INSERT OR REPLACE INTO Settings(Key, Value) VALUES ('Defaults.QuickScreensImportedAt', @v)",
            new { v = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, tx);
        tx.Commit();
        return new QuickResult(layouts, groups, items, missing);
    }

    /// <summary>
    /// Collapses runs of whitespace and trims; input containing any lowercase letter is returned as
    /// is, so only all-caps names are recased.
    /// </summary>
    public static string ProperName(string? raw)
    {
        string s = Regex.Replace(raw ?? "", @"\s+", " ").Trim();
        if (s.Length == 0 || s.Any(char.IsLower)) return s;
        // Example: "ÇİKOLATA VE SDF 500 GR" contains Ç, so the Turkish culture applies, and the
        // loop gives "Çikolata ve SDF 500 gr".
        var ci = s.IndexOfAny(new[] { 'İ', 'Ş', 'Ğ', 'Ç', 'Ö', 'Ü' }) >= 0 ? Tr : CultureInfo.InvariantCulture;
        var sb = new StringBuilder(s.Length);
        bool first = true;
        for (int i = 0; i < s.Length; )
        {
            // Characters that are neither letters nor digits are copied unchanged and split the
            // text into words.
            if (!char.IsLetterOrDigit(s[i])) { sb.Append(s[i++]); continue; }
            int start = i;
            while (i < s.Length && char.IsLetterOrDigit(s[i])) i++;
            string w = s.Substring(start, i - start);
            // Birim kelimeleri, rakam içeren kelimeler ve kesme işaretinden sonraki ekler ("ACI'SIZ", "%16'LI") küçük yazılır.
            bool keepLower = UnitWords.Contains(w) || w.Any(char.IsDigit) || (start > 0 && (s[start - 1] == '\'' || s[start - 1] == '\u2019'));
            // Connectives count only after the first word, so "VE" at the start is capitalized
            // like any other word.
            if (keepLower || (!first && Connectives.Contains(w))) sb.Append(w.ToLower(ci));
            else
            {
                // Words of 2 to 4 letters with no vowel from this list are treated as
                // abbreviations and kept upper case; other words get a capital first letter and a
                // lowercase rest.
                if (w.Length <= 4 && w.Length > 1 && !w.Any(c => "AEIİOÖUÜ".Contains(c))) // kısaltma: SDF, UHT, BPA...
                    sb.Append(w);
                else
                    sb.Append(w.Substring(0, 1).ToUpper(ci)).Append(w.Substring(1).ToLower(ci));
            }
            // Cleared after the first word of any kind, including unit or digit words.
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>İlk çalıştırmada mı sorulmalı?</summary>
    public static bool HasProducts()
    {
        // Any row counts, whether active or not.
        using var cn = Db.Open();
        return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Products") > 0;
    }

    /// <summary>
    /// The key is one of the Settings keys the imports write: 'Defaults.ProductsImportedAt' or
    /// 'Defaults.QuickScreensImportedAt'.
    /// </summary>
    public static string? ImportedAt(string key) => Repo.GetSetting(key);
}
