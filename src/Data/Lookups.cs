/*
 * Holds the display lists and per-document-type settings that the rest of the data layer draws on.
 * Option pairs a stored value with its visible text. DocTypeInfo records, for each document type,
 * its number prefix, the sign of its stock and account effect, and which fields apply. ShowsParty
 * is true when HasParty is set or PartySign is nonzero, so the retail sale row (HasParty false,
 * PartySign 1) still shows a party. The name helpers turn enum values into labels, and Info finds
 * a type's row in DocTypes.
 */
namespace BelvoRo.Data;

/// <summary>Seçim listesindeki bir öğe — ComboBox.ItemsSource için</summary>
public record Option(object Value, string Text)
{
    /// <summary>
    /// Returning only Text means any control that shows an item through ToString displays the
    /// label, not the record's generated text listing both Value and Text.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>e-Belge tipi özellikleri — hangi alanlar gösterilir ve sadeleştirmeler</summary>
public record DocTypeInfo(DocType Type, string Name, string Prefix, int StockSign, int PartySign,
    bool IsInvoice, bool IsDespatch, bool HasParty, bool HasPrices, PartyKind? PartyKind)
{
    /// <summary>Fiş ekranında cari alanı gösterilir</summary>
    public bool ShowsParty => HasParty || PartySign != 0;
}

/// <summary>Lookup ve seçenek listelerinin tek noktası</summary>
public static class Lookups
{
    /// <summary>
    /// FirstOrDefault on a tuple array returns a default tuple when nothing matches, whose Name is
    /// null, so the lookup falls back to the code itself and then to "". Matching ignores case:
    /// "tr" gives "Türkiye", "XX" gives "XX", and a null code gives "".
    /// </summary>
    public static string CountryName(string code)
        => Countries.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)).Name ?? code ?? "";

    /// <summary>Menşe ülkeleri — ISO kodu ve Türkçe adı</summary>
    public static readonly (string Code, string Name)[] Countries =
    [
        ("TR", "Türkiye"), ("CN", "Çin"), ("DE", "Almanya"), ("IT", "İtalya"), ("US", "ABD"),
        ("GB", "Birleşik Krallık"), ("FR", "Fransa"), ("ES", "İspanya"), ("NL", "Hollanda"), ("KR", "Güney Kore"),
        ("JP", "Japonya"), ("IN", "Hindistan"), ("VN", "Vietnam"), ("BD", "Bangladeş"), ("PL", "Polonya"),
        ("RU", "Rusya"), ("IR", "İran"), ("GR", "Yunanistan"), ("BG", "Bulgaristan"), ("RO", "Romanya"),
        ("EG", "Mısır"), ("PK", "Pakistan"), ("TW", "Tayvan"), ("ID", "Endonezya"), ("TH", "Tayland"),
        ("MY", "Malezya"), ("CH", "İsviçre"), ("AT", "Avusturya"), ("BE", "Belçika"), ("SE", "İsveç")
    ];


    /// <summary>Fiş türleri — önek, stok ve cari etkisi</summary>
    public static readonly DocTypeInfo[] DocTypes =
    [
        new(DocType.SatisFatura,     "Satış Faturası",              "SF",  -1,  1, true,  false, true,  true,  PartyKind.Musteri),
        new(DocType.AlisFatura,      "Alış Faturası",               "AF",   1, -1, true,  false, true,  true,  PartyKind.Tedarikci),
        new(DocType.SatisIadeFatura, "Satış İade Faturası",         "SIF",  1, -1, true,  false, true,  true,  PartyKind.Musteri),
        new(DocType.AlisIadeFatura,  "Alış İade Faturası",          "AIF", -1,  1, true,  false, true,  true,  PartyKind.Tedarikci),
        new(DocType.GidenIrsaliye,   "Giden İrsaliye",              "GI",  -1,  0, false, true,  true,  true,  PartyKind.Musteri),
        new(DocType.GelenIrsaliye,   "Gelen İrsaliye",              "GLI",  1,  0, false, true,  true,  true,  PartyKind.Tedarikci),
        new(DocType.AcilisFisi,      "Açılış Fişi",                 "AC",   1,  0, false, false, false, true,  null),
        new(DocType.SayimFisi,       "Sayım Fişi",                  "SY",   0,  0, false, false, false, false, null),
        new(DocType.SayimFazlasi,    "Sayım Fazlası Fişi",          "SYF",  1,  0, false, false, false, true,  null),
        new(DocType.SayimEksigi,     "Sayım Eksiği Fişi",           "SYE", -1,  0, false, false, false, true,  null),
        new(DocType.TransferFisi,    "Depo Transfer Fişi",          "TR",   0,  0, false, false, false, false, null),
        new(DocType.PerakendeSatis,  "Perakende Satış (POS)",       "PS",  -1,  1, false, false, false, true,  PartyKind.Musteri),
    ];

    // ---- Cari ----

    public static readonly Option[] PartyKinds =
    [
        new(PartyKind.Musteri, "Müşteri"),
        new(PartyKind.Tedarikci, "Tedarikçi"),
        new(PartyKind.Her_Ikisi, "Müşteri + Tedarikçi"),
    ];

    /// <summary>
    /// Only Musteri and Tedarikci get their own labels; Her_Ikisi and any other value, including an
    /// out-of-range cast, fall to the combined "Müşteri + Tedarikçi" text.
    /// </summary>
    public static string PartyKindName(PartyKind k) => k switch
    {
        PartyKind.Musteri => "Müşteri",
        PartyKind.Tedarikci => "Tedarikçi",
        _ => "Müşteri + Tedarikçi"
    };

    // ---- Ürün ----

    /// <summary>Yaygın para birimleri</summary>
    public static readonly string[] Currencies = ["TRY", "USD", "EUR", "GBP"];

    /// <summary>Standart KDV oranları: 0, %1, %10, %20</summary>
    public static readonly decimal[] VatRates = [0m, 1m, 10m, 20m];

    // ---- e-Belge seçenekleri ----

    public static readonly Option[] Profiles =
    [
        new("TEMELFATURA", "e-Fatura · Temel"),
        new("TICARIFATURA", "e-Fatura · Ticari"),
        new("EARSIVFATURA", "e-Arşiv Fatura"),
        new("IHRACAT", "İhracat Faturası"),
        new("YOLCUBERABERFATURA", "Yolcu Beraber Fatura"),
        new("KAMU", "Kamu Faturası"),
        new("KAGIT", "Kağıt Fatura (e-Belge değil)"),
    ];

    /// <summary>
    /// Like Profiles, the values here are plain string codes, so a control bound to Option.Value
    /// hands back the code string rather than an enum.
    /// </summary>
    public static readonly Option[] InvoiceTypes =
    [
        new("SATIS", "Satış"),
        new("IADE", "İade"),
        new("ISTISNA", "İstisna"),
        new("IHRACKAYITLI", "İhraç Kayıtlı"),
        new("TEVKIFAT", "Tevkifat"),
        new("OZELMATRAH", "Özel Matrah"),
    ];

    /// <summary>KDV istisna nedenleri — 3065 KDV Kanunu</summary>
    public static readonly Option[] ExemptionCodes =
    [
        new("", "—"),
        new("301", "301 · 11/1-a Mal ihracatı"),
        new("302", "302 · 11/1-a Hizmet ihracatı"),
        new("308", "308 · 13/a Deniz/hava/demiryolu taşıma araçları"),
        new("311", "311 · 14/1 Uluslararası taşımacılık"),
        new("322", "322 · 11/1-a Türkiye'de ikamet etmeyenlere (Yolcu beraberi)"),
        new("350", "350 · Diğer istisnalar"),
        new("351", "351 · KDV istisna olmayan diğer"),
        new("701", "701 · 3065 G.20/1 İhraç kayıtlı teslim"),
        new("702", "702 · DİİB ve geçici kabul kapsamında ihraç kayıtlı"),
    ];

    // ---- Kasa ----

    /// <summary>Hesap türleri</summary>
    public static Option[] CashTypes =>
        Enum.GetValues<CashAccountType>().Select(t => new Option(t, CashTypeName(t))).ToArray();

    /// <summary>
    /// Values not listed fall back to the enum member's name. CashTypes above builds a new array
    /// from this method on every access, in declaration order. IsPortfolio below compares
    /// numerically, so every member declared at or after Cek counts as a portfolio account, and
    /// reordering the enum changes that result.
    /// </summary>
    public static string CashTypeName(CashAccountType t) => t switch
    {
        CashAccountType.Kasa => "Kasa",
        CashAccountType.Banka => "Banka",
        CashAccountType.KrediKarti => "Kredi Kartı / POS",
        CashAccountType.Cek => "Müşteri Çeki",
        CashAccountType.Senet => "Müşteri Senedi",
        CashAccountType.KendiCekimiz => "Kendi Çekimiz",
        CashAccountType.KendiSenedimiz => "Kendi Senedimiz",
        CashAccountType.ProtestoluCek => "Protestolu Çek",
        CashAccountType.ProtestoluSenet => "Protestolu Senet",
        _ => t.ToString()
    };

    /// <summary>Portföy (çek/senet) hesabı mı</summary>
    public static bool IsPortfolio(CashAccountType t) => t >= CashAccountType.Cek;

    /// <summary>
    /// Any kind without a case here is shown by its enum name instead of a Turkish label.
    /// </summary>
    public static string CashMoveKindName(CashMoveKind k) => k switch
    {
        CashMoveKind.Tahsilat => "Tahsilat",
        CashMoveKind.Odeme => "Ödeme",
        CashMoveKind.Gelir => "Diğer Gelir",
        CashMoveKind.Gider => "Diğer Gider",
        CashMoveKind.Virman => "Virman",
        CashMoveKind.Masraf => "Masraf",
        CashMoveKind.Acilis => "Açılış",
        _ => k.ToString()
    };

    // ---- e-Belge (e-Fatura) ----

    public static string DocTypeName(DocType t) => Info(t).Name;

    /// <summary>
    /// First throws InvalidOperationException when a DocType has no row in DocTypes, and
    /// DocTypeName fails the same way, so each new type needs a row there.
    /// Info(DocType.SatisFatura) returns prefix "SF", StockSign -1 (stock goes down) and PartySign
    /// 1.
    /// </summary>
    public static DocTypeInfo Info(DocType t) => DocTypes.First(d => d.Type == t);

    /// <summary>
    /// Unlike the cash name helpers, an unlisted status shows "—" here rather than its enum name.
    /// </summary>
    public static string EStatusName(EStatus s) => s switch
    {
        EStatus.Taslak => "Taslak",
        EStatus.Gonderildi => "Gönderildi",
        EStatus.Basarili => "Başarılı",
        EStatus.Hata => "Hata",
        EStatus.Iptal => "İptal",
        _ => "—"
    };
}
