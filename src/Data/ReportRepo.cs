/*
 * Runs read-only report queries over documents, document lines, stock moves, cash moves and
 * expenses, and turns the results into rows for sales, purchase, cost, stock, party, cash, expense
 * and VAT reports. A small set of loaders run the SQL: SaleLines, SaleDocs, PurchaseLines,
 * AvgCosts, ProductInfos, StockAt, PartyEvents and ExpensesRaw. Most report methods then group,
 * sum and rank those results in memory. Direction is applied in SQL by joining an inline table of
 * document type and sign, so return lines arrive already negated and plain sums give net figures.
 * Every method that runs SQL opens its own connection through Db.Open, and the static class keeps
 * no shared state between calls.
 */
using Dapper;

namespace BelvoRo.Data;

/// <summary>
/// Okunur rapor/analiz sorguları (satış, alış, maliyet, stok, cari, kasa, gider, KDV).
/// Satış yönü: satış faturası ve perakende satış (+), satış iadesi (−); alış yönü: alış
/// faturası (+), alış iadesi (−). Tutarlar belge kuruyla (<c>ExchangeRate</c>) yerel
/// para birimine çevrilir.
/// </summary>
public static class ReportRepo
{
    /// <summary>Gün/Hafta/Ay kırılımı (dönemsel satış özeti).</summary>
    public enum Bucket { Gun, Hafta, Ay }

    /// <summary>Ortak rapor filtresi. Tarih çifti ters girilse de her zaman artan biçimde
    /// <see cref="F"/>/<see cref="T"/> üzerinden kullanılır.</summary>
    public sealed record Filter(DateTime From, DateTime To, long? WarehouseId = null, long? CategoryId = null, long? PartyId = null)
    {
        /// <summary>
        /// F and T order and trim the range: the earlier of From and To becomes F and the later
        /// becomes T, both at midnight. So From on the 10th and To on the 3rd gives F on the 3rd
        /// and T on the 10th. The queries compare these with date(...), so both end days are
        /// included in full.
        /// </summary>
        public DateTime F => (From <= To ? From : To).Date;
        public DateTime T => (From <= To ? To : From).Date;
    }

    private static object Args(Filter f) => new { from = f.F, to = f.T, wh = f.WarehouseId, cat = f.CategoryId, party = f.PartyId };

    /// <summary>
    /// Returns the percentage rounded to two decimals, or 0 when the total is zero (for example
    /// when returns cancel out sales). Pct(25, 200) gives 12.5.
    /// </summary>
    private static decimal Pct(decimal part, decimal total) => total == 0 ? 0 : Math.Round(part / total * 100m, 2);

    // =======================================================================
    // Satışlar
    // =======================================================================

    /// <summary>Dönemdeki satır satır satış hareketleri (satış fatura + perakende satış +,
    /// satış iade −) — ürün, kategori ve KDV oranı kırılımlarının ortak hammaddesi.</summary>
    public sealed class SaleLine
    {
        public long DocId { get; set; }
        public DateTime Date { get; set; }
        public int DocType { get; set; }
        public string No { get; set; } = "";
        public long? ProductId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? UnitName { get; set; }
        public long? CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public string? WarehouseName { get; set; }
        public string? PartyTitle { get; set; }
        public decimal VatRate { get; set; }
        /// <summary>
        /// Qty, Amount and Vat arrive signed and converted to local currency. VatRate is the line's
        /// stored rate, unchanged.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
    }

    public static List<SaleLine> SaleLines(Filter f)
    {
        using var cn = Db.Open();
        // Inner-joining the inline (type, sign) table does two things. It keeps only document
        // types 1, 20 and 3, and it multiplies quantity, net amount and VAT by +1 or −1. So a type
        // 3 line of 2 units at 100 comes back as Qty −2 and Amount −100 × ExchangeRate. When a
        // category filter is set, lines without a product have a NULL p.CategoryId and drop out.
        return cn.Query<SaleLine>(
            """
            SELECT d.Id AS DocId, d.No, d.Date, d.DocType, l.ProductId, p.Code, COALESCE(p.Name, l.Description, '(serbest satır)') AS Name,
                   u.Name AS UnitName, p.CategoryId, c.Name AS CategoryName, w.Name AS WarehouseName, pt.Title AS PartyTitle, l.VatRate,
                   l.Quantity * s.Sgn AS Qty, l.NetAmount * d.ExchangeRate * s.Sgn AS Amount, l.VatAmount * d.ExchangeRate * s.Sgn AS Vat
            FROM DocumentLines l
            JOIN Documents d ON d.Id = l.DocumentId
            JOIN (SELECT 1 AS T, 1 AS Sgn UNION ALL SELECT 20, 1 UNION ALL SELECT 3, -1) s ON s.T = d.DocType
            LEFT JOIN Products p ON p.Id = l.ProductId
            LEFT JOIN Categories c ON c.Id = p.CategoryId
            LEFT JOIN Units u ON u.Id = p.UnitId
            LEFT JOIN Warehouses w ON w.Id = d.WarehouseId
            LEFT JOIN Parties pt ON pt.Id = d.PartyId
            WHERE date(d.Date) BETWEEN date(@from) AND date(@to)
              AND (@wh IS NULL OR d.WarehouseId = @wh) AND (@party IS NULL OR d.PartyId = @party) AND (@cat IS NULL OR p.CategoryId = @cat)
            ORDER BY d.Date, d.Id, l.SortOrder
            """, Args(f)).ToList();
    }

    /// <summary>
    /// One signed document header. Total and Vat are already multiplied by exchange rate and sign,
    /// so Net is negative for returns as well.
    /// </summary>
    public sealed class SaleDoc
    {
        public long Id { get; set; }
        public string No { get; set; } = "";
        public DateTime Date { get; set; }
        public int DocType { get; set; }
        public long? PartyId { get; set; }
        public string? PartyTitle { get; set; }
        public string? WarehouseName { get; set; }
        public decimal Total { get; set; }
        public decimal Vat { get; set; }
        /// <summary>Net (KDV hariç) = <c>Total − Vat</c>.</summary>
        public decimal Net => Total - Vat;
        public string TypeText => Lookups.DocTypeName((DocType)DocType);
    }

    /// <summary>
    /// Dönemdeki belgeler. <paramref name="purchases"/>: satış yerine alış belgeleri
    /// (alış fatura +, alış iade −).
    /// </summary>
    public static List<SaleDoc> SaleDocs(Filter f, bool purchases = false)
    {
        using var cn = Db.Open();
        // One of two fixed sign tables is spliced into the SQL text, while the filter values still
        // travel as parameters. The sale table is the same as in SaleLines, and the purchase table
        // is the same as in PurchaseLines and AvgCosts. This keeps document and line reports in
        // agreement on which types count and with which sign.
        var types = purchases
            ? "SELECT 2 AS T, 1 AS Sgn UNION ALL SELECT 4, -1"
            : "SELECT 1 AS T, 1 AS Sgn UNION ALL SELECT 20, 1 UNION ALL SELECT 3, -1";
        // The category filter is not applied here, since no product table is joined. Total comes
        // from GrandTotal, so it includes VAT.
        return cn.Query<SaleDoc>(
            $"""
            SELECT d.Id, d.No, d.Date, d.DocType, d.PartyId, pt.Title AS PartyTitle, w.Name AS WarehouseName,
                   d.GrandTotal * d.ExchangeRate * s.Sgn AS Total, d.VatTotal * d.ExchangeRate * s.Sgn AS Vat
            FROM Documents d
            JOIN ({types}) s ON s.T = d.DocType
            LEFT JOIN Parties pt ON pt.Id = d.PartyId
            LEFT JOIN Warehouses w ON w.Id = d.WarehouseId
            WHERE date(d.Date) BETWEEN date(@from) AND date(@to)
              AND (@wh IS NULL OR d.WarehouseId = @wh) AND (@party IS NULL OR d.PartyId = @party)
            ORDER BY d.Date, d.Id
            """, Args(f)).ToList();
    }

    // =======================================================================
    // Alışlar
    // =======================================================================

    /// <summary>Dönemdeki satır satır alış hareketleri (alış fatura +, alış iade −) —
    /// "Ürünlere göre alışlar" raporunun hammaddesi.</summary>
    public sealed class PurchaseLine
    {
        public DateTime Date { get; set; }
        public long DocId { get; set; }
        public int DocType { get; set; }
        public long? ProductId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? UnitName { get; set; }
        public string? PartyTitle { get; set; }
        public decimal VatRate { get; set; }
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
    }

    public static List<PurchaseLine> PurchaseLines(Filter f)
    {
        using var cn = Db.Open();
        const string types = "SELECT 2 AS T, 1 AS Sgn UNION ALL SELECT 4, -1";
        // Same shape as SaleLines, but over the purchase sign table: type 2 lines count +1 and
        // type 4 lines count −1. With a category filter set, lines without a product are again
        // excluded.
        return cn.Query<PurchaseLine>(
            $"""
            SELECT d.Date, d.Id AS DocId, d.DocType, l.ProductId, p.Code, COALESCE(p.Name, l.Description, '(serbest satır)') AS Name, u.Name AS UnitName,
                   pt.Title AS PartyTitle, l.VatRate,
                   l.Quantity * s.Sgn AS Qty, l.NetAmount * d.ExchangeRate * s.Sgn AS Amount, l.VatAmount * d.ExchangeRate * s.Sgn AS Vat
            FROM DocumentLines l
            JOIN Documents d ON d.Id = l.DocumentId
            JOIN ({types}) s ON s.T = d.DocType
            LEFT JOIN Products p ON p.Id = l.ProductId
            LEFT JOIN Units u ON u.Id = p.UnitId
            LEFT JOIN Parties pt ON pt.Id = d.PartyId
            WHERE date(d.Date) BETWEEN date(@from) AND date(@to)
              AND (@wh IS NULL OR d.WarehouseId = @wh) AND (@party IS NULL OR d.PartyId = @party) AND (@cat IS NULL OR p.CategoryId = @cat)
            ORDER BY d.Date, d.Id, l.SortOrder
            """, Args(f)).ToList();
    }

    // =======================================================================
    // Maliyet — ağırlıklı ortalama alış maliyeti; uygun alış hareketi yoksa
    // ürün kartındaki PurchasePrice kullanılır.
    // =======================================================================

    public static Dictionary<long, decimal> AvgCosts(DateTime asOf)
    {
        // Computes each product's weighted average purchase cost up to and including asOf. The
        // cost is the signed sum of converted net purchase amounts divided by the signed sum of
        // quantities. There is no start date, so all earlier history takes part.
        using var cn = Db.Open();
        const string types = "SELECT 2 AS T, 1 AS Sgn UNION ALL SELECT 4, -1";
        // Net miktar ya da net tutar sıfır/eksi ise ortalama hesaplanmaz, kart fiyatına düşülür.
        var moves = cn.Query<(long ProductId, decimal Qty, decimal FxBase)>(
            $"""
            SELECT l.ProductId, SUM(l.Quantity * s.Sgn), SUM(l.NetAmount * d.ExchangeRate * s.Sgn)
            FROM DocumentLines l JOIN Documents d ON d.Id = l.DocumentId
            JOIN ({types}) s ON s.T = d.DocType
            WHERE l.ProductId IS NOT NULL AND date(d.Date) <= date(@asOf)
            GROUP BY l.ProductId
            """, new { asOf = asOf.Date }).ToDictionary(x => x.ProductId);
        var result = new Dictionary<long, decimal>();
        // Every row of Products gets an entry, so callers can look up any existing product id.
        // Products with no purchase sums up to asOf take their card PurchasePrice. For example,
        // net quantity 10 and net base 1234.5 give 123.45, kept to four decimals.
        foreach (var (id, card) in cn.Query<(long Id, decimal PurchasePrice)>("SELECT Id, PurchasePrice FROM Products"))
            result[id] = moves.TryGetValue(id, out var m) && m.Qty > 0 && m.FxBase > 0 ? Math.Round(m.FxBase / m.Qty, 4) : card;
        return result;
    }

    // =======================================================================
    // Birim/Kategori/Ürün özetleri.
    // =======================================================================

    public sealed class ProductInfo
    {
        public long Id { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; } = "";
        public long CategoryId { get; set; }
        public string? CategoryName { get; set; }
        public string? UnitName { get; set; }
        public decimal CriticalLevel { get; set; }
        public bool IsActive { get; set; }
    }

    public static List<ProductInfo> ProductInfos()
    {
        using var cn = Db.Open();
        // Loads every product, active or not, ordered by name. Category and unit names stay null
        // when the referenced row is missing, because of the left joins. Callers apply the
        // IsActive filter themselves.
        return cn.Query<ProductInfo>(
            """
            SELECT p.Id, p.Code, p.Name, p.CategoryId, c.Name AS CategoryName, u.Name AS UnitName, p.CriticalLevel, p.IsActive
            FROM Products p LEFT JOIN Categories c ON c.Id = p.CategoryId LEFT JOIN Units u ON u.Id = p.UnitId ORDER BY p.Name
            """).ToList();
    }

    /// <summary>Verilen tarihe kadarki stok miktarı, ürün/depo çifti başına
    /// (<paramref name="warehouseId"/> = null → tüm depolar).</summary>
    public static List<(long ProductId, long WarehouseId, decimal Qty)> StockAt(DateTime asOf, long? warehouseId = null)
    {
        using var cn = Db.Open();
        // Sums the signed Qty of stock moves, dated by their owning document rather than by the
        // move. The inner join drops moves whose document row is missing. A product and warehouse
        // pair with no moves up to asOf has no row, and a returned pair can be zero or negative.
        return cn.Query<(long ProductId, long WarehouseId, decimal Qty)>(
            """
            SELECT m.ProductId, m.WarehouseId, SUM(m.Qty) FROM StockMoves m JOIN Documents d ON d.Id = m.DocumentId
            WHERE date(d.Date) <= date(@asOf) AND (@wh IS NULL OR m.WarehouseId = @wh)
            GROUP BY m.ProductId, m.WarehouseId
            """, new { asOf = asOf.Date, wh = warehouseId }).ToList();
    }

    /// <summary>
    /// One bucket of SalesSummary. Start is the first day the bucket actually covers, so for the
    /// first bucket it is clamped to the filter start.
    /// </summary>
    public sealed class PeriodRow
    {
        public DateTime Start { get; set; }
        public string Period { get; set; } = "";
        public long DocCount { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>“Dönemsel satışlar” — satış belgeleri gün, hafta (pazartesi başlangıçlı)
    /// ya da ay kırılımında; belgesi olmayan dönemler de 0 ile listelenir.</summary>
    public static List<PeriodRow> SalesSummary(Filter f, Bucket bucket)
    {
        // Maps a date to the first day of its bucket. The week formula counts days since Monday: a
        // Wednesday (DayOfWeek 3) gives (3 + 6) % 7 = 2 and steps back two days, and a Sunday (0)
        // steps back six.
        DateTime Start(DateTime d) => bucket switch
        {
            Bucket.Hafta => d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)),
            Bucket.Ay => new DateTime(d.Year, d.Month, 1),
            _ => d.Date
        };
        // Documents are loaded once for the whole range. Because SaleDocs already limits them to
        // F..T, each document's bucket start lies between Start(F) and T, so it lands in exactly
        // one generated bucket.
        var docs = SaleDocs(f);
        var result = new List<PeriodRow>();
        // The loop starts at the bucket containing F, which can begin before F, and steps one
        // bucket at a time until the start passes T. Periods with no documents still yield a row
        // of zeros, so a three-day daily range always gives three rows.
        for (var k = Start(f.F); k <= f.T; k = bucket switch { Bucket.Hafta => k.AddDays(7), Bucket.Ay => k.AddMonths(1), _ => k.AddDays(1) })
        {
            // from and to are the bucket bounds clipped to the filter range. A monthly report
            // starting on the 15th therefore shows its first period from the 15th, and a range
            // ending mid-week ends the last week label at T.
            var from = k < f.F ? f.F : k;
            var to = bucket switch { Bucket.Hafta => k.AddDays(6), Bucket.Ay => k.AddMonths(1).AddDays(-1), _ => k };
            if (to > f.T) to = f.T;
            // Each bucket rescans the whole document list, so the work grows with buckets times
            // documents.
            var period = docs.Where(d => Start(d.Date) == k).ToList();
            // Day and week labels use the clipped from and to, while month labels use the bucket
            // start k. Month and weekday names follow the current culture, since no culture is
            // passed to ToString.
            result.Add(new PeriodRow
            {
                Start = from,
                Period = bucket switch
                {
                    Bucket.Gun => from.ToString("dd.MM.yyyy ddd"),
                    Bucket.Ay => k.ToString("MMMM yyyy"),
                    _ => $"{from:dd.MM} – {to:dd.MM.yyyy}"
                },
                DocCount = period.Count,
                Net = period.Sum(d => d.Net), Vat = period.Sum(d => d.Vat), Total = period.Sum(d => d.Total)
            });
        }
        return result;
    }

    public sealed class ProductSalesRow
    {
        public long? ProductId { get; set; }
        public string? Code { get; set; }
        public string Name { get; set; } = "";
        public string? CategoryName { get; set; }
        public string? UnitName { get; set; }
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
        public decimal Total => Amount + Vat;
        public decimal Share { get; set; }
        /// <summary><c>Qty × UnitCost</c>.</summary>
        public decimal Cost { get; set; }
        public decimal Profit => Amount - Cost;
        public decimal Margin => Amount == 0 ? 0 : Math.Round(Profit / Amount * 100m, 2);
        /// <summary>Ortalama birim maliyet (<see cref="AvgCosts"/>).</summary>
        public decimal UnitCost { get; set; }
    }

    /// <summary>Satılan ürünleri ürün bazında toplar. Ürüne bağlı olmayan satırlar ada göre
    /// gruplanır (aynı ada sahip serbest satırlar tek satırda birleşir).
    ///
    /// <para><c>Cost = Qty × AvgCosts</c>; stok kartsız (ProductId null) satırlar 0
    /// maliyetli sayılır (kâr = net tutar).</para></summary>
    public static List<ProductSalesRow> SalesByProduct(Filter f)
    {
        // Costs are averages as of the filter end date T. Every line in the period is costed at
        // that same average, whatever its own date.
        var costs = AvgCosts(f.T);
        // Product lines are keyed by their id. Free lines are keyed by "~" plus their name, which
        // keeps them apart from numeric ids and merges identical descriptions into one row.
        var rows = SaleLines(f).GroupBy(l => l.ProductId is long id ? id.ToString() : "~" + l.Name).Select(g =>
        {
            var first = g.First();
            // Free lines, and products missing from the cost map, get unit cost 0. Return lines
            // carry negative Qty, so they lower both quantity and cost.
            var unit = first.ProductId is long pid && costs.TryGetValue(pid, out var c) ? c : 0m;
            var qty = g.Sum(x => x.Qty);
            return new ProductSalesRow
            {
                ProductId = first.ProductId, Code = first.Code, Name = first.Name ?? "",
                CategoryName = first.CategoryName ?? (first.ProductId is null ? "(stok kartsız)" : null),
                UnitName = first.UnitName, Qty = qty, Amount = g.Sum(x => x.Amount), Vat = g.Sum(x => x.Vat),
                UnitCost = unit, Cost = Math.Round(qty * unit, 2)
            };
        }).OrderByDescending(r => r.Amount).ToList();
        // Shares are computed only after all rows exist, against the total net amount. If returns
        // offset sales to exactly zero, Pct gives every row 0.
        var grand = rows.Sum(r => r.Amount);
        foreach (var r in rows) r.Share = Pct(r.Amount, grand);
        return rows;
    }

    /// <summary>“En çok/az satan ürünler” — satılmayan aktif ürünler de (0 ile) listelenir;
    /// kategoriyle sınırlı ise yalnız o kategorideki ürünler.</summary>
    public static List<ProductSalesRow> TopProducts(Filter f, int top, bool best)
    {
        // Keeps only product-bound rows, keyed by product id, so free lines never enter this
        // ranking.
        var sold = SalesByProduct(f).Where(r => r.ProductId is long).ToDictionary(r => r.ProductId!.Value);
        // The list is built from active products (optionally one category) rather than from sales.
        // Unsold products therefore appear with zero Qty and Amount, and an inactive product is
        // left out even if it sold.
        var all = ProductInfos().Where(p => p.IsActive && (f.CategoryId is null || p.CategoryId == f.CategoryId))
            .Select(p => sold.TryGetValue(p.Id, out var r) ? r : new ProductSalesRow
            {
                ProductId = p.Id, Code = p.Code, Name = p.Name, CategoryName = p.CategoryName, UnitName = p.UnitName
            }).ToList();
        // The best list sorts by quantity, then amount, descending; otherwise both ascend, so the
        // worst list starts with unsold and net-returned products. Take(top) then trims the list.
        return (best
            ? all.OrderByDescending(r => r.Qty).ThenByDescending(r => r.Amount)
            : all.OrderBy(r => r.Qty).ThenBy(r => r.Amount)).Take(top).ToList();
    }

    /// <summary>
    /// Shared row for category, warehouse, customer and supplier groupings. DocGroups leaves Qty
    /// and Cost at 0, so in those reports Profit equals Amount and Margin is 100 for any nonzero
    /// amount.
    /// </summary>
    public sealed class GroupRow
    {
        public string Name { get; set; } = "";
        public long DocCount { get; set; }
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public decimal Share { get; set; }
        /// <summary>Yalnız kategori gruplarında (<see cref="SalesByCategory"/>) ürün
        /// maliyetlerinin toplamıyla doldurulur.</summary>
        public decimal Cost { get; set; }
        public decimal Profit => Amount - Cost;
        public decimal Margin => Amount == 0 ? 0 : Math.Round(Profit / Amount * 100m, 2);
    }

    /// <summary>Grup satırlarındaki ortak pay hesabı (kategori/depo/cari/tedarikçi).</summary>
    private static List<GroupRow> Shares(List<GroupRow> rows)
    {
        // Each share is set against the total amount first; a new list sorted by amount,
        // descending, is then returned.
        var grand = rows.Sum(r => r.Amount);
        foreach (var r in rows) r.Share = Pct(r.Amount, grand);
        return rows.OrderByDescending(r => r.Amount).ToList();
    }

    /// <summary>“Kategoriye göre satışlar” — stok kartsız satırlar “(stok kartsız)” başlığında
    /// toplanır. Kategori maliyeti = içindeki ürünlerin maliyet toplamı.</summary>
    public static List<GroupRow> SalesByCategory(Filter f)
    {
        // Groups the already aggregated product rows. So DocCount here counts product rows per
        // category, and Qty, Amount and Cost add up product figures. Products with no category
        // name fall under "—", while free lines keep the "(stok kartsız)" label given in
        // SalesByProduct.
        var rows = SalesByProduct(f).GroupBy(r => r.CategoryName ?? "—").Select(g => new GroupRow
        {
            Name = g.Key, DocCount = g.Count(), Qty = g.Sum(x => x.Qty), Amount = g.Sum(x => x.Amount), Vat = g.Sum(x => x.Vat), Total = g.Sum(x => x.Total),
            Cost = g.Sum(x => x.Cost)
        }).ToList();
        return Shares(rows);
    }

    /// <summary>“Depoya göre satışlar” — belge tek bir depoya bağlı kabul edilir.</summary>
    public static List<GroupRow> SalesByWarehouse(Filter f) => DocGroups(SaleDocs(f), d => d.WarehouseName ?? "—");

    /// <summary>
    /// Documents without a party are pooled under "(cari yok)". Grouping is by title text, so
    /// parties with identical titles share one row.
    /// </summary>
    public static List<GroupRow> SalesByCustomer(Filter f) => DocGroups(SaleDocs(f), d => d.PartyTitle ?? "(cari yok)");

    /// <summary>“Tedarikçiye göre alışlar”.</summary>
    public static List<GroupRow> PurchasesBySupplier(Filter f) => DocGroups(SaleDocs(f, purchases: true), d => d.PartyTitle ?? "(cari yok)");

    /// <summary>
    /// Groups document headers by the given key. Amount takes each document's Net (total minus VAT)
    /// and Total its gross value, both already signed, so returns reduce their group.
    /// </summary>
    private static List<GroupRow> DocGroups(List<SaleDoc> docs, Func<SaleDoc, string> key) =>
        Shares(docs.GroupBy(key).Select(g => new GroupRow
        {
            Name = g.Key, DocCount = g.Count(), Amount = g.Sum(x => x.Net), Vat = g.Sum(x => x.Vat), Total = g.Sum(x => x.Total)
        }).ToList());

    public sealed class VatRow
    {
        public decimal Rate { get; set; }
        public decimal Base { get; set; }
        public decimal Vat { get; set; }
        public decimal Total => Base + Vat;
        public decimal Share { get; set; }
    }

    /// <summary>“KDV oranlarına göre satışlar” — pay, matrah üzerinden hesaplanır.</summary>
    public static List<VatRow> SalesByVatRate(Filter f)
    {
        // Groups lines by stored VAT rate, in ascending rate order. Base is the signed, converted
        // net amount, and the row Total adds the VAT on top.
        var rows = SaleLines(f).GroupBy(l => l.VatRate).OrderBy(g => g.Key).Select(g => new VatRow
        {
            Rate = g.Key, Base = g.Sum(x => x.Amount), Vat = g.Sum(x => x.Vat)
        }).ToList();
        var grand = rows.Sum(r => r.Base);
        foreach (var r in rows) r.Share = Pct(r.Base, grand);
        return rows;
    }

    /// <summary>Belge başına kâr (satırlar <see cref="SaleLines"/>'tan).</summary>
    public sealed class InvoiceProfitRow
    {
        public DateTime Date { get; set; }
        public string No { get; set; } = "";
        public string TypeText { get; set; } = "";
        public string? PartyTitle { get; set; }
        public decimal Amount { get; set; }
        public decimal Cost { get; set; }
        public decimal Profit => Amount - Cost;
        public decimal Margin => Amount == 0 ? 0 : Math.Round(Profit / Amount * 100m, 2);
    }

    public static List<InvoiceProfitRow> ProfitByInvoice(Filter f)
    {
        var costs = AvgCosts(f.T);
        // Each line costs Qty times the average at T; lines without a product or cost entry cost
        // 0. A return document therefore yields negative amount and cost. Rows are ordered by
        // date, then by document number compared as text.
        return SaleLines(f).GroupBy(l => l.DocId).Select(g =>
        {
            var first = g.First();
            return new InvoiceProfitRow
            {
                Date = first.Date, No = first.No, TypeText = Lookups.DocTypeName((DocType)first.DocType), PartyTitle = first.PartyTitle,
                Amount = g.Sum(l => l.Amount),
                Cost = Math.Round(g.Sum(l => l.ProductId is long id && costs.TryGetValue(id, out var c) ? l.Qty * c : 0m), 2)
            };
        }).OrderBy(r => r.Date).ThenBy(r => r.No).ToList();
    }

    /// <summary>“Ürünlere göre alışlar” — alış faturalarındaki birim fiyatların ilk, son,
    /// en düşük, en yüksek ve ağırlıklı ortalama değerleri.</summary>
    public sealed class PurchasePriceRow
    {
        public string Name { get; set; } = "";
        public string? Code { get; set; }
        public string? UnitName { get; set; }
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal First { get; set; }
        public decimal Last { get; set; }
        public decimal Min { get; set; }
        public decimal Max { get; set; }
        public decimal Avg { get; set; }
        /// <summary>İlk ile son alış fiyatı arasındaki yüzde değişim.</summary>
        public decimal Change => First == 0 ? 0 : Math.Round((Last - First) / First * 100m, 2);
    }

    public static List<PurchasePriceRow> PurchasesByProduct(Filter f) =>
        PurchaseLines(f).GroupBy(l => l.ProductId is long id ? id.ToString() : "~" + l.Name).Select(g =>
        {
            var first = g.First();
            // Unit prices come only from positive-quantity lines of document type 2, kept in
            // PurchaseLines' date order, so First and Last are the earliest and latest of those
            // prices. For example, a line of 5 units at amount 62.5 gives 12.5, rounded to four
            // decimals.
            var ordered = g.Where(l => l.DocType == 2 && l.Qty > 0).Select(l => Math.Round(l.Amount / l.Qty, 4)).ToList();
            // Avg is weighted by quantity (total amount of those same lines over their total
            // quantity), whereas Min and Max treat each line alike. A group with no qualifying
            // line gets 0 for every price figure, and then Change is 0 too.
            var totalQty = g.Where(l => l.DocType == 2 && l.Qty > 0).Sum(l => l.Qty);
            // Qty and Amount add up every line in the group, returns included, even though the
            // price statistics leave returns out.
            return new PurchasePriceRow
            {
                Code = first.Code, Name = first.Name ?? "", UnitName = first.UnitName,
                Qty = g.Sum(l => l.Qty), Amount = g.Sum(l => l.Amount),
                First = ordered.FirstOrDefault(), Last = ordered.LastOrDefault(),
                Min = ordered.Count > 0 ? ordered.Min() : 0, Max = ordered.Count > 0 ? ordered.Max() : 0,
                Avg = totalQty > 0 ? Math.Round(g.Where(l => l.DocType == 2 && l.Qty > 0).Sum(l => l.Amount) / totalQty, 4) : 0
            };
        }).OrderByDescending(r => r.Amount).ToList();

    // =======================================================================
    // Envanter/Stok.
    // =======================================================================

    public sealed class StockValueRow
    {
        public string Name { get; set; } = "";
        public long ProductCount { get; set; }
        public decimal Qty { get; set; }
        public decimal Value { get; set; }
        public decimal Share { get; set; }
    }

    /// <summary>“Depolara göre envanter değeri” — yalnız pozitif stoklar, ortalama
    /// maliyetle değerlenir.</summary>
    public static List<StockValueRow> StockValueByWarehouse(DateTime asOf, long? categoryId)
    {
        // Stock is valued at the average cost as of the same date; products without a cost entry
        // are valued at 0.
        var costs = AvgCosts(asOf);
        var products = ProductInfos().ToDictionary(p => p.Id);
        var warehouses = Repo.Warehouses().ToDictionary(w => w.Id, w => w.Name);
        // Filtering works on product and warehouse pairs, so negative stock in one warehouse does
        // not reduce another. When a category is given, stock of products missing from the product
        // list is dropped.
        var rows = StockAt(asOf, null).Where(s => s.Qty > 0 && (categoryId is null || (products.TryGetValue(s.ProductId, out var p) && p.CategoryId == categoryId))).ToList()
            .GroupBy(s => s.WarehouseId).Select(g => new StockValueRow
            {
                Name = warehouses.TryGetValue(g.Key, out var n) ? n : "—",
                ProductCount = g.Select(x => x.ProductId).Distinct().Count(),
                Qty = g.Sum(x => x.Qty),
                Value = Math.Round(g.Sum(x => x.Qty * costs.GetValueOrDefault(x.ProductId)), 2)
            }).OrderByDescending(r => r.Value).ToList();
        // Shares are each warehouse's part of the total value, with 0 for all when the total is
        // zero.
        var grand = rows.Sum(r => r.Value);
        foreach (var r in rows) r.Share = Pct(r.Value, grand);
        return rows;
    }

    public sealed class StockProductRow
    {
        public string Name { get; set; } = "";
        public string? Code { get; set; }
        public string? CategoryName { get; set; }
        public string? UnitName { get; set; }
        public decimal CriticalLevel { get; set; }
        public decimal Stock { get; set; }
        /// <summary>
        /// Shortfall to the critical level, never below zero: level 10 with stock 4 gives 6, and
        /// stock 12 gives 0.
        /// </summary>
        public decimal Missing => Math.Max(0, CriticalLevel - Stock);
        /// <summary>Ortalama birim maliyet (<see cref="AvgCosts"/>).</summary>
        public decimal UnitCost { get; set; }
        public decimal Value { get; set; }
        /// <summary>“Hareket görmeyen ürünler” — son satış tarihi ve o günden bu yana geçen gün.</summary>
        public DateTime? LastSale { get; set; }
        public long? DaysIdle { get; set; }
        /// <summary>Stok devir hızı: <c>Turnover = SoldCost / AvgStockValue</c>
        /// (ortalama stok = dönem başı ve dönem sonu pozitif stok ortalaması);
        /// <c>DaysOfStock = dönem gün sayısı / Turnover</c>. Ortalama stok değeri sıfırsa 0 kalır.</summary>
        public decimal SoldCost { get; set; }
        public decimal AvgStockValue { get; set; }
        public decimal Turnover { get; set; }
        public decimal DaysOfStock { get; set; }
    }

    /// <summary>“Kritik stok altındaki ürünler” — kritik seviyesi 0 olan ürünler rapora
    /// alınmaz; stok kritik seviyeye eşit ya da altındaysa listelenir.</summary>
    public static List<StockProductRow> CriticalStock(long? warehouseId, long? categoryId)
    {
        // Asking for stock a hundred years ahead takes in every move, including future-dated ones.
        // Quantities are summed per product across all warehouses, or within one warehouse when
        // given, and products without moves count as 0.
        var stock = StockAt(DateTime.Today.AddYears(100), warehouseId).GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        // Products whose stock equals the level are included. Rows are sorted by shortfall,
        // largest first.
        return ProductInfos().Where(p => p.IsActive && p.CriticalLevel > 0 && (categoryId is null || p.CategoryId == categoryId))
            .Select(p => new StockProductRow
            {
                Code = p.Code, Name = p.Name, CategoryName = p.CategoryName, UnitName = p.UnitName, CriticalLevel = p.CriticalLevel,
                Stock = stock.GetValueOrDefault(p.Id)
            }).Where(r => r.Stock <= r.CriticalLevel).OrderByDescending(r => r.Missing).ToList();
    }

    /// <summary>“Hareket görmeyen ürünler” — stokta olan (stok &gt; 0) ama son
    /// <paramref name="days"/> gündür satışı olmayan ürünler (hiç satılmadıysa DaysIdle null).</summary>
    public static List<StockProductRow> DormantProducts(int days, long? warehouseId, long? categoryId)
    {
        using var cn = Db.Open();
        // Finds each product's last sale across all warehouses and periods, from types 1 and 20
        // only, so returns never count as a sale. The MAX date is read as text and parsed with the
        // invariant culture.
        var lastSale = cn.Query<(long ProductId, string Date)>(
            """
            SELECT l.ProductId, MAX(d.Date) FROM DocumentLines l JOIN Documents d ON d.Id = l.DocumentId
            WHERE d.DocType IN (1,20) AND l.ProductId IS NOT NULL GROUP BY l.ProductId
            """).ToDictionary(x => x.ProductId, x => DateTime.Parse(x.Date, System.Globalization.CultureInfo.InvariantCulture).Date);
        var costs = AvgCosts(DateTime.Today);
        // Current stock counts every move, summed per product within the optional warehouse.
        var stock = StockAt(DateTime.Today.AddYears(100), warehouseId).GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        // A product qualifies when its stock is positive and it either never sold or last sold on
        // or before today minus days. With days 30, a sale exactly 30 days ago still counts as
        // dormant.
        var limit = DateTime.Today.AddDays(-days);
        return ProductInfos().Where(p => p.IsActive && (categoryId is null || p.CategoryId == categoryId) && stock.GetValueOrDefault(p.Id) > 0
            && (!lastSale.TryGetValue(p.Id, out var d) || d <= limit))
            .Select(p => { DateTime? last = lastSale.TryGetValue(p.Id, out var d) ? d : null; var s = stock.GetValueOrDefault(p.Id);
                var cost = costs.GetValueOrDefault(p.Id);
                // DaysIdle is the whole number of days from the last sale to today, truncated. The
                // list puts never-sold products first through long.MaxValue, then the longest
                // idle, then higher stock value.
                return new StockProductRow { Code = p.Code, Name = p.Name, CategoryName = p.CategoryName, UnitName = p.UnitName, Stock = s,
                    UnitCost = cost, Value = Math.Round(s * cost, 2),
                    LastSale = last, DaysIdle = last is { } ld ? (long)(DateTime.Today - ld).TotalDays : null }; })
            .OrderByDescending(r => r.DaysIdle ?? long.MaxValue).ThenByDescending(r => r.Value).ToList();
    }

    /// <summary>“Stok devir hızı” — dönemde satılanın maliyetinin ortalama stok değerine
    /// oranı; dönemde satışı ya da dönem başı/sonu stoğu olan tüm ürünler (pasifler dahil)
    /// listelenir.</summary>
    public static List<StockProductRow> StockTurnover(Filter f)
    {
        var costs = AvgCosts(f.T);
        // Sold quantities are net of returns and cover product-bound lines in the period, under
        // the same filter.
        var sold = SaleLines(f).Where(l => l.ProductId is long).GroupBy(l => l.ProductId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        // Opening stock is read at the end of the day before F and closing stock at the end of T,
        // both within the filter's warehouse.
        var open = StockAt(f.F.AddDays(-1), f.WarehouseId).GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        var close = StockAt(f.T, f.WarehouseId).GroupBy(s => s.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));
        // Period length in days, counted inclusively, so F equal to T gives 1.
        var days = (decimal)(f.T - f.F).TotalDays + 1;
        // Any product, active or not, is listed when it sold in the period or has a stock row at
        // either end.
        return ProductInfos().Where(p => (f.CategoryId is null || p.CategoryId == f.CategoryId)
                && (sold.ContainsKey(p.Id) || open.ContainsKey(p.Id) || close.ContainsKey(p.Id)))
            .Select(p =>
            {
                var unit = costs.GetValueOrDefault(p.Id);
                // Negative stock counts as zero in the average. Example: opening 10, closing 30
                // and unit cost 5 give AvgStockValue 100. Selling 40 then gives SoldCost 200 and
                // Turnover 2, and over 30 days DaysOfStock 15.
                var avgStock = (Math.Max(0, open.GetValueOrDefault(p.Id)) + Math.Max(0, close.GetValueOrDefault(p.Id))) / 2m;
                var soldCost = Math.Round(sold.GetValueOrDefault(p.Id) * unit, 2);
                var avgValue = Math.Round(avgStock * unit, 2);
                var turnover = avgValue > 0 ? Math.Round(soldCost / avgValue, 2) : 0m;
                return new StockProductRow { Code = p.Code, Name = p.Name, CategoryName = p.CategoryName, UnitName = p.UnitName,
                    Stock = close.GetValueOrDefault(p.Id), UnitCost = unit, SoldCost = soldCost, AvgStockValue = avgValue, Turnover = turnover,
                    DaysOfStock = turnover > 0 ? Math.Round(days / turnover, 1) : 0m };
            })
            .OrderByDescending(r => r.Turnover).ThenBy(r => r.Name).ToList();
    }

    public sealed class CountDiffRow
    {
        public DateTime Date { get; set; }
        public string No { get; set; } = "";
        public string? WarehouseName { get; set; }
        public long? ProductId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public decimal SystemQty { get; set; }
        public decimal Quantity { get; set; }
        public decimal Difference => Quantity - SystemQty;
        /// <summary>Farkın ortalama maliyetle tutarı: <c>Difference × UnitCost</c>.</summary>
        public decimal UnitCost { get; set; }
        public decimal Value => Math.Round(Difference * UnitCost, 2);
    }

    /// <summary>“Sayım farkları” — sayım belgelerindeki sistem miktarı ile sayılan miktar
    /// arasındaki fark, dönem sonu ortalama maliyetiyle değerlenir.</summary>
    public static List<CountDiffRow> CountDifferences(Filter f)
    {
        var unitCost = AvgCosts(f.T);
        using var cn = Db.Open();
        // Reads only type 11 document lines within the range. A missing system quantity reads as
        // 0, so the whole counted quantity becomes the difference.
        var rows = cn.Query<CountDiffRow>(
            """
            SELECT d.Date, d.No, w.Name AS WarehouseName, l.ProductId, p.Code, COALESCE(p.Name, l.Description) AS Name,
                   COALESCE(l.SystemQty, 0) AS SystemQty, l.Quantity
            FROM DocumentLines l JOIN Documents d ON d.Id = l.DocumentId
            LEFT JOIN Products p ON p.Id = l.ProductId LEFT JOIN Warehouses w ON w.Id = d.WarehouseId
            WHERE d.DocType = 11 AND date(d.Date) BETWEEN date(@from) AND date(@to)
              AND (@wh IS NULL OR d.WarehouseId = @wh) AND (@cat IS NULL OR p.CategoryId = @cat)
            ORDER BY d.Date, d.Id, l.SortOrder
            """, Args(f)).ToList();
        // Free lines and products without a cost entry get unit cost 0, so their Value is 0.
        // Example: system 10, counted 8 and unit cost 5 give Difference −2 and Value −10.
        foreach (var r in rows) r.UnitCost = r.ProductId is long id ? unitCost.GetValueOrDefault(id) : 0m;
        return rows;
    }

    // =======================================================================
    // Cari.
    // =======================================================================

    /// <summary>Her cari hesap hareketi tek satır: borcu artıran (Debit) ve azaltan (Credit)
    /// taraflarıyla.</summary>
    public sealed class PartyEvent
    {
        public long PartyId { get; set; }
        public DateTime Date { get; set; }
        public long Ord { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
    }

    /// <summary>
    /// <paramref name="to"/> tarihine kadarki cari hareketleri (belgeler + kasa), tarih
    /// sırasıyla: satış faturası, perakende satış ve alış iadesi borç; alış faturası ve
    /// satış iadesi alacak; kasa çıkışı borç, kasa girişi alacak.
    /// </summary>
    public static List<PartyEvent> PartyEvents(DateTime to)
    {
        using var cn = Db.Open();
        // Documents use their own Id as Ord, while cash moves add 1,000,000,000 to theirs. On an
        // identical Date value, documents therefore sort before cash moves as long as document ids
        // stay below that offset. Document totals are converted by exchange rate; cash amounts are
        // used as stored.
        return cn.Query<PartyEvent>(
            """
            SELECT PartyId, Date, Ord, Debit, Credit FROM (
              SELECT d.PartyId, d.Date, d.Id AS Ord,
                     CASE WHEN d.DocType IN (1,4,20) THEN d.GrandTotal * d.ExchangeRate ELSE 0 END AS Debit,
                     CASE WHEN d.DocType IN (2,3) THEN d.GrandTotal * d.ExchangeRate ELSE 0 END AS Credit
              FROM Documents d WHERE d.PartyId IS NOT NULL AND d.DocType IN (1,2,3,4,20)
              UNION ALL
              SELECT c.PartyId, c.Date, 1000000000 + c.Id,
                     CASE WHEN c.Direction < 0 THEN c.Amount ELSE 0 END, CASE WHEN c.Direction > 0 THEN c.Amount ELSE 0 END
              FROM CashMoves c WHERE c.PartyId IS NOT NULL
            ) WHERE date(Date) <= date(@to) ORDER BY Date, Ord
            """, new { to = to.Date }).ToList();
    }

    public sealed class PartyBalanceRow
    {
        public long Id { get; set; }
        public string Title { get; set; } = "";
        public string? Code { get; set; }
        public string KindText { get; set; } = "";
        public decimal Opening { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        /// <summary>Pozitif = borçlu cari.</summary>
        public decimal Balance => Opening + Debit - Credit;
        public string State => Balance > 0 ? "Borçlu" : Balance < 0 ? "Alacaklı" : "—";
    }

    /// <summary><paramref name="kind"/> = null → tüm cariler.</summary>
    public static List<PartyBalanceRow> PartyBalances(Filter f, PartyKind? kind, bool hideZero)
    {
        // Events up to T are loaded once and split per party. GroupBy keeps the date order from
        // PartyEvents inside each list.
        var events = PartyEvents(f.T).GroupBy(e => e.PartyId).ToDictionary(g => g.Key, g => g.ToList());
        return Repo.Parties(kind).Where(p => f.PartyId is null || p.Id == f.PartyId)
            .Select(p =>
            {
                var ev = events.GetValueOrDefault(p.Id) ?? [];
                // A party with no events gets an empty list, so all its figures are zero. Opening
                // is the net of events before F; Debit and Credit cover F through T. With
                // hideZero, a row stays if it has a balance or any movement in the period.
                return new PartyBalanceRow
                {
                    Id = p.Id, Code = p.Code, Title = p.Title, KindText = p.KindText,
                    Opening = ev.Where(e => e.Date.Date < f.F).Sum(e => e.Debit - e.Credit),
                    Debit = ev.Where(e => e.Date.Date >= f.F).Sum(e => e.Debit),
                    Credit = ev.Where(e => e.Date.Date >= f.F).Sum(e => e.Credit)
                };
            })
            .Where(r => !hideZero || r.Balance != 0 || r.Debit != 0 || r.Credit != 0)
            .OrderByDescending(r => r.Balance).ToList();
    }

    public sealed class AgingRow
    {
        public long PartyId { get; set; }
        public string Title { get; set; } = "";
        public decimal D0_30 { get; set; }
        public decimal D31_60 { get; set; }
        public decimal D61_90 { get; set; }
        public decimal D90 { get; set; }
        public decimal Total => D0_30 + D31_60 + D61_90 + D90;
        public DateTime? Oldest { get; set; }
    }

    /// <summary>“Vadesi geçmiş alacaklar” — müşterinin tüm alacak hareketleri en eski
    /// borçlardan başlayarak düşülür (FIFO); kalan borçlar yaşlarına göre 0–30, 31–60,
    /// 61–90 ve 90+ gün dilimlerine ayrılır.</summary>
    public static List<AgingRow> ReceivableAging(DateTime asOf, long? partyId = null)
    {
        // asOf is cut to a date so that ages come out in whole days.
        asOf = asOf.Date;
        var events = PartyEvents(asOf).GroupBy(e => e.PartyId).ToDictionary(g => g.Key, g => g.ToList());
        var result = new List<AgingRow>();
        foreach (var p in Repo.Parties(PartyKind.Musteri).Where(p => partyId is null || p.Id == partyId))
        {
            // Customers with no events at all are skipped.
            if (!events.TryGetValue(p.Id, out var debits)) continue;
            // All credits up to asOf form one pool, which is applied to debits in date order,
            // oldest first.
            var credit = debits.Sum(e => e.Credit);
            var row = new AgingRow { PartyId = p.Id, Title = p.Title };
            foreach (var e in debits.Where(e => e.Debit > 0))
            {
                // Example: debits of 100 (70 days old) and 50 (10 days old) against 120 of credit.
                // The first is fully covered, leaving 20 of credit, which brings the second down
                // to 30, so D0_30 is 30 and D61_90 is 0.
                var applied = Math.Min(credit, e.Debit);
                credit -= applied;
                var rest = e.Debit - applied;
                if (rest <= 0) continue;
                // Oldest is the date of the first debit that still has an open remainder.
                row.Oldest ??= e.Date.Date;
                // Events never come after asOf, so ages are zero or more. Days 0 to 30, same day
                // included, fall in the first bucket, 31 to 60 in the second, 61 to 90 in the
                // third, and older ones in the last.
                var days = (asOf - e.Date.Date).TotalDays;
                if (days <= 30) row.D0_30 += rest;
                else if (days <= 60) row.D31_60 += rest;
                else if (days <= 90) row.D61_90 += rest;
                else row.D90 += rest;
            }
            // Customers whose credits cover every debit produce no row.
            if (row.Total > 0) result.Add(row);
        }
        return result.OrderByDescending(r => r.Total).ToList();
    }

    // =======================================================================
    // Kasa/Çek/Senet.
    // =======================================================================

    public sealed class CashSummaryRow
    {
        public int Type { get; set; }
        public string TypeText { get; set; } = "";
        public string Name { get; set; } = "";
        public string Currency { get; set; } = "";
        public decimal Opening { get; set; }
        public decimal In { get; set; }
        public decimal Out { get; set; }
        public decimal Balance => Opening + In - Out;
    }

    public static List<CashSummaryRow> CashSummary(Filter f)
    {
        using var cn = Db.Open();
        // Opening adds to the account's opening balance the signed sum (Direction × Amount) of
        // every move before F. In and Out are unsigned sums of inward and outward moves within
        // F..T. Their aliases are quoted because IN is an SQL keyword.
        var rows = cn.Query<CashSummaryRow>(
            """
            SELECT a.Type, a.Name, a.Currency,
                   a.OpeningBalance + COALESCE((SELECT SUM(m.Direction * m.Amount) FROM CashMoves m WHERE m.AccountId = a.Id AND date(m.Date) < date(@from)), 0) AS Opening,
                   COALESCE((SELECT SUM(m.Amount) FROM CashMoves m WHERE m.AccountId = a.Id AND m.Direction > 0 AND date(m.Date) BETWEEN date(@from) AND date(@to)), 0) AS "In",
                   COALESCE((SELECT SUM(m.Amount) FROM CashMoves m WHERE m.AccountId = a.Id AND m.Direction < 0 AND date(m.Date) BETWEEN date(@from) AND date(@to)), 0) AS "Out"
            FROM CashAccounts a ORDER BY a.Type, a.Name
            """, Args(f)).ToList();
        // The type text is filled in after mapping, by casting the stored integer to
        // CashAccountType.
        foreach (var r in rows) r.TypeText = Lookups.CashTypeName((CashAccountType)r.Type);
        return rows;
    }

    public sealed class DueRow
    {
        public DateTime DueDate { get; set; }
        public DateTime Date { get; set; }
        public string AccountName { get; set; } = "";
        public int Kind { get; set; }
        public string KindText => Lookups.CashMoveKindName((CashMoveKind)Kind);
        public string? PartyTitle { get; set; }
        public string? SerialNo { get; set; }
        public string? DocNo { get; set; }
        public decimal In { get; set; }
        public decimal Out { get; set; }
        /// <summary>
        /// Counted against today, not the filter dates; the value turns negative once the due date
        /// has passed.
        /// </summary>
        public long DaysLeft => (long)(DueDate.Date - DateTime.Today).TotalDays;
    }

    /// <summary>“Vadesi gelen çek/senetler” — çek/senet hesaplarındaki vadesi dönem içinde
    /// olan hareketler.</summary>
    public static List<DueRow> ChequeDues(Filter f)
    {
        using var cn = Db.Open();
        // Selects moves with a due date in range on accounts whose Type is 3 or higher, optionally
        // for one party, ordered by due date. The warehouse and category filters play no part
        // here.
        return cn.Query<DueRow>(
            """
            SELECT m.DueDate, m.Date, a.Name AS AccountName, m.Kind, p.Title AS PartyTitle, m.SerialNo, m.DocNo,
                   CASE WHEN m.Direction > 0 THEN m.Amount ELSE 0 END AS "In", CASE WHEN m.Direction < 0 THEN m.Amount ELSE 0 END AS "Out"
            FROM CashMoves m JOIN CashAccounts a ON a.Id = m.AccountId LEFT JOIN Parties p ON p.Id = m.PartyId
            WHERE a.Type >= 3 AND m.DueDate IS NOT NULL AND date(m.DueDate) BETWEEN date(@from) AND date(@to)
              AND (@party IS NULL OR m.PartyId = @party)
            ORDER BY m.DueDate, m.Id
            """, Args(f)).ToList();
    }

    // =======================================================================
    // Masraf/Gider + Kâr-Zarar + KDV.
    // =======================================================================

    public sealed class ExpenseGroupRow
    {
        public string Name { get; set; } = "";
        public long Count { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
        /// <summary>KDV hariç tutar (brüt toplam da satırda korunur).</summary>
        public decimal Net => Amount - Vat;
        public decimal Share { get; set; }
    }

    /// <summary>Gider kaydı — tutar KDV dahildir; <see cref="Vat"/> içindeki KDV'yi ayırır.</summary>
    public sealed class ExpenseRaw
    {
        public string CategoryName { get; set; } = "";
        public decimal Amount { get; set; }
        public decimal VatRate { get; set; }
        /// <summary>
        /// Extracts the VAT contained in a gross amount: 120 at rate 20 gives 120 × 20 / 120 = 20,
        /// rounded to two decimals. Rates of zero or below give 0.
        /// </summary>
        public decimal Vat => VatRate <= 0 ? 0 : Math.Round(Amount * VatRate / (100m + VatRate), 2);
    }

    public static List<ExpenseGroupRow> ExpensesByCategory(Filter f)
    {
        // Amount is the gross total. Vat sums each record's rounded VAT, so Net can differ by
        // cents from extracting VAT from the category total.
        var rows = ExpensesRaw(f).GroupBy(e => e.CategoryName).Select(g => new ExpenseGroupRow
        {
            Name = g.Key, Count = g.Count(), Amount = g.Sum(e => e.Amount), Vat = g.Sum(e => e.Vat)
        }).OrderByDescending(r => r.Amount).ToList();
        // Each category's share is measured on gross amounts.
        var grand = rows.Sum(r => r.Amount);
        foreach (var r in rows) r.Share = Pct(r.Amount, grand);
        return rows;
    }

    public static List<ExpenseRaw> ExpensesRaw(Filter f)
    {
        using var cn = Db.Open();
        // Only the date range applies here; the warehouse, category and party filters are ignored.
        // The inner join drops expenses whose category row is missing.
        return cn.Query<ExpenseRaw>(
            """
            SELECT c.Name AS CategoryName, e.Amount, e.VatRate FROM Expenses e JOIN ExpenseCategories c ON c.Id = e.CategoryId
            WHERE date(e.Date) BETWEEN date(@from) AND date(@to)
            """, Args(f)).ToList();
    }

    public sealed class StatementLine
    {
        public string Item { get; set; } = "";
        public decimal Amount { get; set; }
        public bool IsTotal { get; set; }
    }

    /// <summary>“Gelir tablosu” — net satışlar, satılan malın maliyeti, masraflar (KDV hariç)
    /// ve kasa gelir/gider hareketlerinden net kâr/zarar.</summary>
    public static List<StatementLine> IncomeStatement(Filter f)
    {
        // Net sales and cost come from SalesByProduct, so they share its signs, filters and
        // end-date average costs.
        var sales = SalesByProduct(f);
        var net = sales.Sum(s => s.Amount);
        var cost = sales.Sum(s => s.Cost);
        // Expenses enter net of their embedded VAT.
        var expenses = ExpensesRaw(f).Sum(e => e.Amount - e.Vat);
        using var cn = Db.Open();
        // Kasa “Gelir”/“Gider” hareketleri “Diğer gelirler/Diğer giderler” olarak dökülür.
        var otherKasa = cn.Query<(int Kind, decimal Amount)>(
            "SELECT Kind, SUM(Amount) FROM CashMoves WHERE Kind IN (2,3) AND date(Date) BETWEEN date(@from) AND date(@to) GROUP BY Kind", Args(f)).ToDictionary(x => x.Kind, x => x.Amount);
        // Kind 2 sums become other income and Kind 3 sums other expenses. A kind with no moves in
        // range counts as 0.
        var gelir = otherKasa.GetValueOrDefault(2);
        var gider = otherKasa.GetValueOrDefault(3);
        var brut = net - cost;
        // Cost and expense lines are shown negated, so the statement reads as a column of
        // additions. The last label turns to loss when brut − expenses + gelir − gider is below
        // zero; a result of exactly zero is labelled profit.
        return
        [
            new StatementLine { Item = "Net satışlar (satış − satış iade, KDV hariç)", Amount = net },
            new StatementLine { Item = "Satılan malın maliyeti (ağırlıklı ort. alış maliyeti)", Amount = -cost },
            new StatementLine { Item = "Brüt kâr", Amount = brut, IsTotal = true },
            new StatementLine { Item = "Masraflar (KDV hariç)", Amount = -expenses },
            new StatementLine { Item = "Diğer gelirler (kasa “Gelir” hareketleri)", Amount = gelir },
            new StatementLine { Item = "Diğer giderler (kasa “Gider” hareketleri)", Amount = -gider },
            new StatementLine { Item = (brut - expenses + gelir - gider) >= 0 ? "Net kâr" : "Net zarar", Amount = brut - expenses + gelir - gider, IsTotal = true }
        ];
    }

    public sealed class VatSummaryRow
    {
        public decimal Rate { get; set; }
        public decimal SalesVat { get; set; }
        public decimal SalesReturnVat { get; set; }
        public decimal Output => SalesVat - SalesReturnVat;
        public decimal PurchaseVat { get; set; }
        public decimal PurchaseReturnVat { get; set; }
        /// <summary>Masrafların içindeki KDV (indirilecek KDV'ye eklenir).</summary>
        public decimal ExpenseVat { get; set; }
        /// <summary>
        /// Input is purchase VAT, less purchase-return VAT, plus VAT contained in expenses. A
        /// positive Difference means more output than input VAT.
        /// </summary>
        public decimal Input => PurchaseVat - PurchaseReturnVat + ExpenseVat;
        public decimal Difference => Output - Input;
    }

    /// <summary>“KDV özeti” — oran başına hesaplanan (satış) ve indirilecek (alış + masraf)
    /// KDV; KDV oranı 0 olan masraflar dahil edilmez.</summary>
    public static List<VatSummaryRow> VatSummary(Filter f)
    {
        using var cn = Db.Open();
        // VAT is summed in SQL per rate and document type, converted by exchange rate but left
        // unsigned. Return VAT goes into its own column and is subtracted later, in Output and
        // Input.
        var agg = cn.Query<(decimal Rate, int DocType, decimal Vat)>(
            """
            SELECT l.VatRate, d.DocType, SUM(l.VatAmount * d.ExchangeRate) FROM DocumentLines l JOIN Documents d ON d.Id = l.DocumentId
            WHERE d.DocType IN (1,2,3,4,20) AND date(d.Date) BETWEEN date(@from) AND date(@to)
            GROUP BY l.VatRate, d.DocType
            """, Args(f)).ToList();
        var rows = new Dictionary<decimal, VatSummaryRow>();
        // Fetches or creates the entry for a rate, so a rate appears only when some document or
        // expense uses it.
        VatSummaryRow Row(decimal r) => rows.TryGetValue(r, out var row) ? row : rows[r] = new VatSummaryRow { Rate = r };
        foreach (var (rate, docType, vat) in agg)
        {
            var r = Row(rate);
            switch ((DocType)docType)
            {
                // Both sale document types add to SalesVat.
                case DocType.SatisFatura: r.SalesVat += vat; break;
                case DocType.SatisIadeFatura: r.SalesReturnVat += vat; break;
                case DocType.AlisFatura: r.PurchaseVat += vat; break;
                case DocType.AlisIadeFatura: r.PurchaseReturnVat += vat; break;
                case DocType.PerakendeSatis: r.SalesVat += vat; break;
                default: continue;
            }
        }
        // Expense VAT is filed under the expense's own rate, which can create a row with no
        // document VAT. Zero-rate expenses are skipped, so they never add a row.
        foreach (var e in ExpensesRaw(f).Where(e => e.VatRate > 0))
        {
            var r = Row(e.VatRate);
            r.ExpenseVat += e.Vat;
        }
        // Rows are returned in ascending rate order.
        return rows.Values.OrderBy(r => r.Rate).ToList();
    }
}
