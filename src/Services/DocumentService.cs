/*
 * Reads, numbers, saves and deletes business documents in a relational database through Dapper,
 * each method opening its own connection. New fills defaults and calls NextNo for a number that
 * depends on the chosen profile. Save validates the document, fills totals through Recalculate,
 * and writes the header, its lines and its stock moves in one transaction; an edited document has
 * its lines and stock moves rebuilt rather than patched. Load reads a document with its lines, and
 * ConvertDespatchToInvoice combines Load and New into an unsaved invoice. Delete refuses documents
 * whose e-status is sent or successful and removes linked POS cash moves together with the
 * document.
 */
using Dapper;
using BelvoRo.Data;

namespace BelvoRo.Services;

/// <summary>
/// Belge sorgulama, numara üretme, kaydetme/silme ve e-belge durum güncelleme.
/// Fiş/fatura/irsaliye ve POS belgeleri aynı kaydetme ve stok hareketi mantığını kullanır.
/// </summary>
public static class DocumentService
{
    /// <summary>Tarih aralığı + tür filtresiyle belge listesi (cari adı ile).</summary>
    public static List<Document> List(DocType[] types, DateTime from, DateTime to, string? search)
    {
        using var cn = Db.Open();
        // The type list is joined into the SQL as enum integers while the other values are
        // parameters. date() drops the time part, so both ends of the range are inclusive whole
        // days. A blank search becomes null, which turns the text filter off; otherwise it is
        // trimmed and wrapped in % for a substring match.
        return cn.Query<Document>(@"SELECT d.*, p.Title AS PartyTitle, w.Name AS WarehouseName, tw.Name AS TargetWarehouseName FROM Documents d
LEFT JOIN Parties p ON p.Id=d.PartyId LEFT JOIN Warehouses w ON w.Id=d.WarehouseId LEFT JOIN Warehouses tw ON tw.Id=d.TargetWarehouseId
WHERE d.DocType IN (" + string.Join(",", types.Select(t => (int)t)) + @") AND date(d.Date) BETWEEN date(@from) AND date(@to)
  AND (@s IS NULL OR d.No LIKE @s OR p.Title LIKE @s OR d.Note LIKE @s)
ORDER BY d.Date DESC, d.Id DESC",
            new { from, to, s = string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%" }).ToList();
    }

    /// <summary>
    /// Loads one document by id together with its lines in their saved order. QueryFirst throws
    /// when no document has this id. Each line also gets its product code and its unit's name and
    /// UBL code.
    /// </summary>
    public static (Document Doc, List<DocumentLine> Lines) Load(long id)
    {
        using var cn = Db.Open();
        var doc = cn.QueryFirst<Document>(
            "SELECT d.*, p.Title AS PartyTitle FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId WHERE d.Id=@id", new { id });
        var lines = cn.Query<DocumentLine>(@"SELECT l.*, p.Code AS ProductCode, u.Name AS UnitName, u.UblCode AS UnitCode FROM DocumentLines l
LEFT JOIN Products p ON p.Id=l.ProductId LEFT JOIN Units u ON u.Id=l.UnitId WHERE l.DocumentId=@id ORDER BY l.SortOrder, l.Id", new { id }).ToList();
        return (doc, lines);
    }

    /// <summary>Yeni belge için varsayılanlar: tarih bugün, numara üretilmiş.</summary>
    public static Document New(DocType type)
    {
        var info = Lookups.Info(type);
        var doc = new Document { DocType = type, Date = DateTime.Today };
        if (info.IsInvoice)
        {
            doc.Profile = "EARSIVFATURA"; // varsayılan: e-Arşiv (iade de fatura tipi)
            doc.InvoiceTypeCode = type is DocType.SatisIadeFatura or DocType.AlisIadeFatura ? "IADE" : "SATIS";
            // Invoices and despatch documents get an upper-case GUID as their ETTN.
            doc.Ettn = Guid.NewGuid().ToString().ToUpperInvariant();
        }
        if (info.IsDespatch) doc.Ettn = Guid.NewGuid().ToString().ToUpperInvariant();
        // The number is generated last because it depends on the Profile set above.
        doc.No = NextNo(type, doc.Profile);
        return doc;
    }

    /// <summary>
    /// Sıradaki belge numarası: prefix + YIL + 9 hane. e-Fatura/e-Arşiv seri
    /// prefix'leri ayarlardan gelir. Son 9 hanelik sıra numaradan okunur;
    /// okunamazsa sıra 1'den başlar.
    /// </summary>
    public static string NextNo(DocType type, string? profile = null)
    {
        var info = Lookups.Info(type);
        // The pattern reads as type is (SatisFatura or AlisIadeFatura), so only these two types
        // take the settings prefix, chosen by profile. Every prefix is upper-cased, padded with X
        // and cut to three characters: "ab" gives "ABX" and "invoice" gives "INV".
        var prefix = (info.IsInvoice && type is DocType.SatisFatura or DocType.AlisIadeFatura
            ? (profile == "EARSIVFATURA" ? AppSettings.EArchivePrefix : AppSettings.EInvoicePrefix)
            : info.Prefix).ToUpperInvariant().PadRight(3, 'X')[..3];
        var year = DateTime.Today.Year.ToString();
        using var cn = Db.Open();
        // The LIKE has no DocType filter, so every document sharing the prefix and year shares one
        // counter. A string sort finds the highest number because each number has a fixed width of
        // 3 + 4 + 9 = 16 characters.
        var last = cn.ExecuteScalar<string?>("SELECT No FROM Documents WHERE No LIKE @p ORDER BY No DESC LIMIT 1", new { p = prefix + year + "%" });
        long seq = 0;
        // Skips the 3-character prefix and the 4-digit year. If the last number is the prefix, the
        // year and "000000041", seq is 41 and the result ends in "000000042". Any other length
        // restarts the sequence at 1.
        if (last != null && last.Length == 16 && long.TryParse(last[7..], out var n)) seq = n;
        return $"{prefix}{year}{(seq + 1):D9}";
    }

    /// <summary>
    /// Totals are plain sums of the per-line computed amounts; an empty list gives all zeros.
    /// </summary>
    public static void Recalculate(Document doc, IEnumerable<DocumentLine> lines)
    {
        var ls = lines.ToList();
        doc.SubTotal = ls.Sum(l => l.LineAmount);
        doc.DiscountTotal = ls.Sum(l => l.DiscountAmount);
        doc.VatTotal = ls.Sum(l => l.VatAmount);
        doc.GrandTotal = ls.Sum(l => l.GrossAmount);
    }

    /// <summary>Belgeyi satırları ve stok hareketleriyle birlikte kaydeder. Fiş/fatura/irsaliye ve POS bunu kullanır.</summary>
    public static void Save(Document doc, List<DocumentLine> lines)
    {
        var info = Lookups.Info(doc.DocType);
        // Lines with neither a product nor a description are dropped before any check or write.
        lines = lines.Where(l => l.ProductId != null || !string.IsNullOrWhiteSpace(l.Description)).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Belgede en az bir satır olmalı.");
        if (info.HasParty && doc.PartyId == null) throw new InvalidOperationException("Lütfen bir cari seçin.");
        // The party stays null if the setting is missing or not a number.
        if (doc.DocType == DocType.PerakendeSatis) doc.PartyId ??= WalkInPartyId(); // perakende satış: kayıtlı ana cari
        if (doc.WarehouseId == null) throw new InvalidOperationException("Lütfen bir depo seçin.");
        if (doc.DocType == DocType.TransferFisi)
        {
            if (doc.TargetWarehouseId == null || doc.TargetWarehouseId == doc.WarehouseId)
                throw new InvalidOperationException("Transfer için farklı bir hedef depo seçin.");
        }
        if (!info.HasPrices) // fiyatsız belge: fiyat/iskonto/KDV 0 → belge toplamları 0
            foreach (var l in lines) { l.UnitPrice = 0; l.DiscountRate = 0; l.VatRate = 0; }
        Recalculate(doc, lines);

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // The duplicate check is limited to the same document type and excludes the document
        // itself. It runs inside the transaction.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Documents WHERE No=@No AND DocType=@DocType AND Id<>@Id", doc, tx) > 0)
            throw new InvalidOperationException("“" + doc.No + "” numaralı belge zaten var.");

        if (doc.Id == 0)
        {
            // last_insert_rowid() runs in the same command, so the new Id comes back from the
            // insert.
            doc.Id = cn.ExecuteScalar<long>(@"INSERT INTO Documents(DocType, No, Date, DueDate, PartyId, WarehouseId, TargetWarehouseId, Currency, ExchangeRate, AffectsStock, Profile,
    InvoiceTypeCode, Ettn, EStatus, EMessage, ExemptionCode, ExemptionReason, ExportRegNo, BuyerPassportNo, BuyerNationality, DespatchNo,
    DespatchDate, OrderNo, Note, XsltId, SubTotal, DiscountTotal, VatTotal, GrandTotal, CreatedAt)
VALUES (@DocType, @No, @Date, @DueDate, @PartyId, @WarehouseId, @TargetWarehouseId, @Currency, @ExchangeRate, @AffectsStock, @Profile,
    @InvoiceTypeCode, @Ettn, @EStatus, @EMessage, @ExemptionCode, @ExemptionReason, @ExportRegNo, @BuyerPassportNo, @BuyerNationality, @DespatchNo,
    @DespatchDate, @OrderNo, @Note, @XsltId, @SubTotal, @DiscountTotal, @VatTotal, @GrandTotal, datetime('now','localtime'));
SELECT last_insert_rowid();", doc, tx);
        }
        else
        {
            // The old number and party are read before the update so that cash moves keyed by them
            // follow a renamed or re-partied document. IS also matches rows where both parties are
            // null.
            var old = cn.QuerySingleOrDefault<(string? No, long? PartyId)>("SELECT No, PartyId FROM Documents WHERE Id=@Id", doc, tx);
            if (old.No is not null && (old.No != doc.No || old.PartyId != doc.PartyId))
                cn.Execute("UPDATE CashMoves SET DocNo=@NewNo, PartyId=@NewParty WHERE DocNo=@OldNo AND PartyId IS @OldParty",
                    new { NewNo = doc.No, NewParty = doc.PartyId, OldNo = old.No, OldParty = old.PartyId }, tx);
            cn.Execute(@"UPDATE Documents SET No=@No, Date=@Date, DueDate=@DueDate, PartyId=@PartyId, WarehouseId=@WarehouseId, TargetWarehouseId=@TargetWarehouseId,
    Currency=@Currency, ExchangeRate=@ExchangeRate, AffectsStock=@AffectsStock, Profile=@Profile, InvoiceTypeCode=@InvoiceTypeCode, Ettn=@Ettn,
    EStatus=@EStatus, EMessage=@EMessage, ExemptionCode=@ExemptionCode, ExemptionReason=@ExemptionReason, ExportRegNo=@ExportRegNo,
    BuyerPassportNo=@BuyerPassportNo, BuyerNationality=@BuyerNationality, DespatchNo=@DespatchNo, DespatchDate=@DespatchDate, OrderNo=@OrderNo,
    Note=@Note, XsltId=@XsltId, SubTotal=@SubTotal, DiscountTotal=@DiscountTotal, VatTotal=@VatTotal, GrandTotal=@GrandTotal WHERE Id=@Id", doc, tx);
            // Old lines and stock moves are deleted and rewritten below, so saving twice never
            // doubles stock.
            cn.Execute("DELETE FROM DocumentLines WHERE DocumentId=@Id; DELETE FROM StockMoves WHERE DocumentId=@Id;", doc, tx);
        }
        int order = 0;
        foreach (var l in lines)
        {
            l.DocumentId = doc.Id;
            // SortOrder is renumbered from 0 in list order, which is the order Load returns.
            l.SortOrder = order++;
            cn.Execute(@"INSERT INTO DocumentLines(DocumentId, ProductId, Description, Quantity, UnitId, UnitPrice, DiscountRate, VatRate, NetAmount, VatAmount, SystemQty, SortOrder)
VALUES (@DocumentId, @ProductId, @Description, @Quantity, @UnitId, @UnitPrice, @DiscountRate, @VatRate, @NetAmount, @VatAmount, @SystemQty, @SortOrder)", l, tx);
            // Description-only lines, and documents with AffectsStock off, store the line but
            // write no stock move.
            if (l.ProductId == null || !doc.AffectsStock) continue;
            switch (doc.DocType)
            {
                case DocType.SayimFisi:
                    // A count slip posts the line's Difference, not its Quantity.
                    MoveStock(doc.WarehouseId!.Value, l.Difference);
                    break;
                case DocType.TransferFisi:
                    // A transfer writes one negative move at the source warehouse and one positive
                    // move at the target for the same quantity.
                    MoveStock(doc.WarehouseId!.Value, -l.Quantity);
                    MoveStock(doc.TargetWarehouseId!.Value, l.Quantity);
                    break;
                default:
                    // Every other type multiplies the quantity by its StockSign: 5 units with sign
                    // -1 post -5.
                    MoveStock(doc.WarehouseId!.Value, info.StockSign * l.Quantity);
                    break;
            }

            void MoveStock(long wh, decimal qty)
            {
                // Zero quantities write no StockMoves row.
                if (qty == 0) return;
                cn.Execute("INSERT INTO StockMoves(DocumentId, ProductId, WarehouseId, Qty) VALUES (@d, @p, @w, @q)",
                    new { d = doc.Id, p = l.ProductId, w = wh, q = qty }, tx);
            }
        }
        // If an exception is thrown before this point, disposing the uncommitted transaction
        // discards every write above.
        tx.Commit();
    }

    /// <summary>Perakende Satış belgeleri için kayıtlı ana cari (yoksa null).</summary>
    public static long? WalkInPartyId()
        => long.TryParse(Repo.GetSetting("Pos.WalkInPartyId"), out var id) ? id : null;

    /// <summary>Belgeyi siler; POS belgeleri için ödeme/tahsilat hareketini de kaldırır.</summary>
    public static void Delete(long id)
    {
        using var cn = Db.Open();
        // The status is read before the transaction; Gonderildi and Basarili block deletion.
        var status = cn.ExecuteScalar<EStatus>("SELECT EStatus FROM Documents WHERE Id=@id", new { id });
        if (status is EStatus.Gonderildi or EStatus.Basarili) throw new InvalidOperationException("Entegratöre gönderilmiş bir e-belge silinemez.");
        using var tx = cn.BeginTransaction();
        // Only cash moves with Kind 0 whose description starts with 'POS satış' are removed, and
        // only for DocType 20. They are matched by the document's number and party, with null
        // parties also matching.
        cn.Execute(@"DELETE FROM CashMoves WHERE Id IN (
  SELECT c.Id FROM CashMoves c JOIN Documents d ON d.No = c.DocNo AND d.PartyId IS c.PartyId
  WHERE d.Id=@id AND d.DocType=20 AND c.Kind=0 AND c.Description LIKE 'POS satış%')", new { id }, tx);
        cn.Execute("DELETE FROM Documents WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    /// <summary>
    /// Overwrites the status and the message together; an unknown id updates nothing and raises no
    /// error.
    /// </summary>
    public static void SetEStatus(long id, EStatus status, string? message)
    {
        using var cn = Db.Open();
        cn.Execute("UPDATE Documents SET EStatus=@status, EMessage=@message WHERE Id=@id", new { id, status, message });
    }

    /// <summary>İrsaliyeden faturaya dönüştürme: satırlar kopyalanır, stok işlemez.</summary>
    public static (Document, List<DocumentLine>) ConvertDespatchToInvoice(long despatchId)
    {
        var (src, srcLines) = Load(despatchId);
        // A GidenIrsaliye becomes a SatisFatura and any other despatch becomes an AlisFatura. New
        // supplies a fresh number, an ETTN and the default profile.
        var inv = New(src.DocType == DocType.GidenIrsaliye ? DocType.SatisFatura : DocType.AlisFatura);
        inv.PartyId = src.PartyId;
        inv.WarehouseId = src.WarehouseId;
        inv.AffectsStock = false; // irsaliye stoğu zaten işledi
        inv.DespatchNo = src.No;
        inv.DespatchDate = src.Date;
        // Zeroed ids make Save insert the copied lines as new rows under the new document. Nothing
        // is written here; the caller must call Save.
        foreach (var l in srcLines) { l.Id = 0; l.DocumentId = 0; }
        return (inv, srcLines);
    }
}
