namespace BelvoRo.Views
{
    /// <summary>
    /// RF names the filters a report offers. Each member is one bit, so a report can combine
    /// several filters with bitwise OR.
    /// </summary>
    [Flags]
    public enum RF
    {
        None = 0,
        Range = 1 << 0,
        AsOf = 1 << 1,
        Depo = 1 << 2,
        Kategori = 1 << 3,
        Musteri = 1 << 4,
        Tedarikci = 1 << 5,
        CariTuru = 1 << 6,
        TopN = 1 << 7,
        Bucket = 1 << 8,
        Days = 1 << 9,
    }

    /// <summary>
    /// RK names the kind of a report column, one per column.
    /// </summary>
    public enum RK
    {
        Text, Date, Money, Qty, Pct, Int, Rate, Num
    }

    /// <summary>Rapor sütunu: başlık, satır özelliği, tür, genişlik (0 = kalan alan), toplanır mı.</summary>
    public sealed record RC(string Header, string Path, RK Kind, double Width, bool Sum = false);

    /// <summary>Bir rapor çalıştırmasının parametreleri.</summary>
    public sealed record RP(BelvoRo.Data.ReportRepo.Filter Filter, BelvoRo.Data.ReportRepo.Bucket Bucket, int Top, bool Best, int Days,
        BelvoRo.Data.PartyKind? PartyKind = null);

    /// <summary>Rapor sonucu: satırlar, toplam satırı düzeltmesi, tablo altı notu, toplam satırı istenmiyor mu.</summary>
    public sealed record RD(System.Collections.IEnumerable Rows, Action<Dictionary<string, object?>>? FixTotals = null,
        string? Note = null, bool NoTotals = false);

    /// <summary>Rapor tanımı.</summary>
    public sealed record ReportDef(string Key, string Title, string Subtitle, RF Filters, RC[] Cols, Func<RP, RD> Run);
}
