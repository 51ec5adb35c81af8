namespace BelvoRo.Views
{
    /// <summary>
    /// Each member is one bit, so a report can combine several filters with bitwise OR.
    /// </summary>
    [System.Flags]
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
}
