namespace BelvoRo.Data;

/// <summary>Kasiyer (PIN ile giriş).</summary>
public class Cashier
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// An empty or null hash means no PIN is set, and HasPin reports false.
    /// </summary>
    public string? PinHash { get; set; }
    public string? PinSalt { get; set; }
    public long? WarehouseId { get; set; }
    public string Role { get; set; } = "Kasiyer";
    public bool IsActive { get; set; } = true;

    // Yetki alanları
    public bool CanApplyDiscount { get; set; }   // İndirim uygulayabilsin mi
    /// <summary>
    /// Maximum allowed discount percentage when CanApplyDiscount is set.
    /// </summary>
    public decimal MaxDiscountPercent { get; set; }  // Maksimum indirim %
    public bool CanSwitchPartner { get; set; }   // Cari değiştirebilsin mi (POS'ta)
    public bool CanSellOnCredit { get; set; }    // Vadeli satışa izin var mı

    // Formdaki PIN alanı — kaydedilirken [PinHash]/[PinSalt]'a dönüşür
    public string? NewPin { get; set; }

    // Formda gösterilen hesaplanan değerler
    public string? WarehouseName { get; set; }
    public bool HasPin => !string.IsNullOrEmpty(PinHash);
    public string PinText => HasPin ? "Tanımlı" : "Yok";
    /// <summary>
    /// A null warehouse is shown as "all warehouses".
    /// </summary>
    public string WarehouseText => WarehouseName ?? "Tüm depolar";
    /// <summary>
    /// Maps null to 0 for combo box binding, and writing 0 stores null again, so no real row can
    /// use id 0.
    /// </summary>
    public long WarehouseSel { get => WarehouseId ?? 0; set => WarehouseId = value == 0 ? null : value; }
}
