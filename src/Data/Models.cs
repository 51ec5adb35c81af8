namespace BelvoRo.Data;

/// <summary>
/// Veri modelleri
/// </summary>
public class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsSystem { get; set; }
    /// <summary>Dolgu — bu kategoriye bağlı ürün sayısı</summary>
    public long ProductCount { get; set; }
}

public class Unit
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>UBL birim kodu (örn. C62, KGM, MTR)</summary>
    public string UblCode { get; set; } = "";
    public bool IsSystem { get; set; }
    public string Display => $"{Name} ({UblCode})";
}

public class Warehouse
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
}

public class ExpenseCategory
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public class Product
{
    public long Id { get; set; }
    public string? Code { get; set; }
    /// <summary>Otomatik üretilen kod</summary>
    public string? AutoCode { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// New products default to category and unit Id 1, so those rows must exist.
    /// </summary>
    public long CategoryId { get; set; } = 1;
    public long UnitId { get; set; } = 1;
    public decimal PurchasePrice { get; set; }
    public decimal SalePrice { get; set; }
    /// <summary>Dolgu — barkodlar</summary>
    public string? Barcodes { get; set; }
    /// <summary>Fiyatlar KDV dahil mi</summary>
    public bool PriceIncludesVat { get; set; }
    /// <summary>
    /// The default is 20, the top entry of Lookups.VatRates.
    /// </summary>
    public decimal VatRate { get; set; } = 20m;
    /// <summary>Dolgu — stok</summary>
    public decimal Stock { get; set; }
    /// <summary>
    /// Zero or below turns the critical warning off, because IsCritical requires CriticalLevel &gt;
    /// 0.
    /// </summary>
    public decimal CriticalLevel { get; set; }
    /// <summary>Hesaplanan — stok kritik seviyenin altındaysa true (CriticalLevel > 0 iken)</summary>
    public bool IsCritical => CriticalLevel > 0 && Stock <= CriticalLevel;
    /// <summary>Dolgu — kategorinin adı</summary>
    public string? CategoryName { get; set; }
    /// <summary>Dolgu — birimin adı (görünen değer)</summary>
    public string? UnitName { get; set; }
    /// <summary>Dolgu — birimin UBL kodu (C62, KGM, MTR)</summary>
    public string? UnitCode { get; set; }
    /// <summary>"869" ile başlayan barkod Türkiye menşeli sayılır</summary>
    public static bool IsTurkishBarcode(string? barcode) => barcode?.Trim().StartsWith("869") == true;
    /// <summary>Köken boşsa ve barkodlardan biri "869" ile başlıyorsa TR atanır</summary>
    public static string? ResolveOrigin(string? origin, IEnumerable<string> barcodes)
        => string.IsNullOrWhiteSpace(origin) && barcodes.Any(IsTurkishBarcode) ? "TR" : origin?.Trim().ToUpperInvariant();

    /// <summary>
    /// Defaults to "TR". ResolveOrigin only fills an origin that is blank, for example a blank
    /// origin with barcode "8690001" gives "TR".
    /// </summary>
    public string Origin { get; set; } = "TR";
    public string? Gtip { get; set; }
    public string? Brand { get; set; }
    /// <summary>Açıklama</summary>
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Hızlı satış ürünü</summary>
    public bool PosQuick { get; set; }
}

public class Party
{
    public long Id { get; set; }
    /// <summary>
    /// Drives KindText through Lookups.PartyKindName.
    /// </summary>
    public PartyKind Kind { get; set; }
    public string? Code { get; set; }
    public bool IsPerson { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>Firma/kişi unvanı</summary>
    public string Title { get; set; } = "";
    public string? TaxNo { get; set; }
    public string? TaxOffice { get; set; }
    public string? Address { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? PostalCode { get; set; }
    /// <summary>
    /// The default is the Turkish country name, not an ISO code, unlike Product.Origin.
    /// </summary>
    public string Country { get; set; } = "Türkiye";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Web { get; set; }
    public bool IsEInvoice { get; set; }
    public string? EInvoiceAlias { get; set; }
    public string? Iban { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>Dolgu — bakiye</summary>
    public decimal Balance { get; set; }
    /// <summary>
    /// Computed on every read. It is for display only and is not stored.
    /// </summary>
    public string KindText => Lookups.PartyKindName(Kind);
}

public class CashAccount
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Types from Cek upward count as portfolio (check/note) accounts in Lookups.IsPortfolio, so
    /// new enum members must be placed with that ordering in mind.
    /// </summary>
    public CashAccountType Type { get; set; }
    public string? Code { get; set; }
    public string Currency { get; set; } = "TRY";
    public string? BankName { get; set; }
    public string? Branch { get; set; }
    public string? AccountNo { get; set; }
    public string? Iban { get; set; }
    /// <summary>
    /// Balance is filled in separately; OpeningBalance is the stored starting figure.
    /// </summary>
    public decimal OpeningBalance { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Note { get; set; }
    /// <summary>Dolgu — hesaplanan bakiye</summary>
    public decimal Balance { get; set; }
    public string TypeText => Lookups.CashTypeName(Type);
    public string Display => $"{Name} · {TypeText}";
}

public class CashMove
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    /// <summary>
    /// Defaults to today at midnight local time.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public CashMoveKind Kind { get; set; }
    /// <summary>
    /// Amount is expected to be positive, with the sign coming from Direction. In and Out show
    /// Amount as is, so a negative Amount would appear as a negative entry.
    /// </summary>
    public decimal Amount { get; set; }
    public long? PartyId { get; set; }
    public string? Description { get; set; }
    public string? DocNo { get; set; }
    /// <summary>Portföy hareketlerinde vade tarihi</summary>
    public DateTime? DueDate { get; set; }
    /// <summary>Portföy hareketlerinde çek/senet no</summary>
    public string? SerialNo { get; set; }
    /// <summary>Bağlı hareket</summary>
    public long? LinkedId { get; set; }
    /// <summary>Bağlı masraf kaydı</summary>
    public long? ExpenseId { get; set; }
    /// <summary>Virmanlarda karşı hesap</summary>
    public long? TargetAccountId { get; set; }
    /// <summary>Dolgu — hesap adı</summary>
    public string? AccountName { get; set; }
    /// <summary>Dolgu — cari unvanı</summary>
    public string? PartyTitle { get; set; }
    /// <summary>Dolgu — hareket sonrası bakiye</summary>
    public decimal RunningBalance { get; set; }
    /// <summary>Hareket yönü — pozitif giriş, negatif çıkış</summary>
    public int Direction { get; set; } = 1;
    /// <summary>
    /// Computed for display only.
    /// </summary>
    public string KindText => Lookups.CashMoveKindName(Kind);
    /// <summary>Ekstre gösterimi için: tahsilat/giriş</summary>
    public decimal In => Direction > 0 ? Amount : 0;
    /// <summary>Ekstre gösterimi için: ödeme/çıkış</summary>
    public decimal Out => Direction < 0 ? Amount : 0;
}

public class Expense
{
    public long Id { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    /// <summary>
    /// Defaults to expense category Id 1, so that row must exist.
    /// </summary>
    public long CategoryId { get; set; } = 1;
    public decimal Amount { get; set; }
    public decimal VatRate { get; set; }
    public string? Description { get; set; }
    public string? DocNo { get; set; }
    /// <summary>Ödemenin yapıldığı kasa hesabı</summary>
    public long AccountId { get; set; } = 1;
    /// <summary>Dolgu — masraf kategorisinin adı</summary>
    public string? CategoryName { get; set; }
    /// <summary>Dolgu — kasa hesabının adı</summary>
    public string? AccountName { get; set; }
}

public class XsltTemplate
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>1=e-Arşiv, 2=e-İrsaliye, diğeri e-Fatura</summary>
    public int Kind { get; set; }
    public bool IsDefault { get; set; }
    public string Content { get; set; } = "";
    /// <summary>
    /// Mirrors the Kind mapping: 1 is e-Arşiv, 2 is e-İrsaliye, and anything else is e-Fatura.
    /// </summary>
    public string KindText => Kind == 1 ? "e-Arşiv" : Kind == 2 ? "e-İrsaliye" : "e-Fatura";
}
