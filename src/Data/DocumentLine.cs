/*
 * Represents a document line whose money amounts and count difference are computed on read from
 * quantity, price, discount and VAT rates. The generated observable properties raise change
 * notifications for every computed amount that depends on the edited input, so bound views refresh
 * totals while the user types.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace BelvoRo.Data;

/// <summary>Belge satırı + türetilmiş tutarlar (LINE_AMOUNT/NET_AMOUNT/LINE_VAT/LINE_TOTAL).</summary>
public partial class DocumentLine : ObservableObject
{
    public long Id { get; set; }
    public long DocumentId { get; set; }
    public int SortOrder { get; set; }

    [ObservableProperty] private long? productId;
    [ObservableProperty] private string? description;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineAmount), nameof(NetAmount), nameof(DiscountAmount), nameof(VatAmount), nameof(GrossAmount), nameof(Difference))]
    private decimal quantity = 1m;
    [ObservableProperty] private long? unitId;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LineAmount), nameof(NetAmount), nameof(DiscountAmount), nameof(VatAmount), nameof(GrossAmount))]
    private decimal unitPrice;
    /// <summary>
    /// LineAmount is left out because the discount does not enter it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NetAmount), nameof(DiscountAmount), nameof(VatAmount), nameof(GrossAmount))]
    private decimal discountRate;        // %
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VatAmount), nameof(GrossAmount))]
    private decimal vatRate;             // %

    // SAYIM bilgisi
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Difference))]
    private decimal? systemQty;          // sayım anındaki sistem miktarı (dondurulmuş)

    // gösterim amaçlı (join)
    public string? ProductCode { get; set; }
    public string? UnitName { get; set; }
    public string? UnitCode { get; set; }

    /// <summary>
    /// Each amount is rounded to 2 decimals with halves away from zero: 3 × 3.335 = 10.005 becomes
    /// 10.01.
    /// </summary>
    public decimal LineAmount => Math.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Rounds the discounted product once: quantity 2, price 10.00, discount 15% gives 17.00
    /// against a LineAmount of 20.00.
    /// </summary>
    public decimal NetAmount => Math.Round(Quantity * UnitPrice * (1 - DiscountRate / 100m), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Taken as the difference of two rounded values, so LineAmount always equals NetAmount plus
    /// DiscountAmount (3.00 in the example).
    /// </summary>
    public decimal DiscountAmount => LineAmount - NetAmount;
    /// <summary>
    /// Computed on the already rounded net: 17.00 at 20% gives 3.40, so GrossAmount is 20.40.
    /// </summary>
    public decimal VatAmount => Math.Round(NetAmount * VatRate / 100m, 2, MidpointRounding.AwayFromZero);
    public decimal GrossAmount => NetAmount + VatAmount;
    /// <summary>
    /// A missing SystemQty counts as 0, so Difference then equals Quantity; counted 8 against
    /// system 10 gives -2.
    /// </summary>
    public decimal Difference => Quantity - (SystemQty ?? 0m);
}
