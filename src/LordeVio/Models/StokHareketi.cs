/*
 * Holds one stock movement line as observable state. The toolkit's source generator turns each
 * private field marked ObservableProperty into a public property that raises change notifications
 * when set, for example Quantity from quantity.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LordeVio.Models;

public partial class StokHareketi : ObservableObject
{
    [ObservableProperty]
    private int productId;
    [ObservableProperty]
    private string? description;
    [ObservableProperty]
    private decimal quantity;
    [ObservableProperty]
    private decimal netAmount; // Tutar Net
    [ObservableProperty]
    private decimal vatAmount; // Tutar KDV
    [ObservableProperty]
    private decimal grossAmount; // Tutar Toplam
    [ObservableProperty]
    private decimal systemQty;

    [ObservableProperty]
    private int unitId;
    [ObservableProperty]
    private decimal unitPrice;
    [ObservableProperty]
    private decimal discountRate;
    [ObservableProperty]
    private decimal vatRate;

    [ObservableProperty]
    private decimal difference;
}
