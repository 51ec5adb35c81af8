using System;

namespace BelvoRo.Data;

/// <summary>
/// POS Cihazı — Bir mağaza bilgisayarına atanmış kimlik.
/// Bu cihaz kendi ayarlarını (varsayılan kasa hesabı, depo, cari) cihaza göre buluyor.
/// </summary>
public class Device
{
    public long Id { get; set; }
    public string Name { get; set; } = "";           // "Merkez POS", "Şube POS 1" vb.
    public string? DeviceKey { get; set; }           // Benzersiz cihaz kodu
    public long? DefaultPartyId { get; set; }        // Varsayılan perakende cari (perakende müşteri)
    public long? CashAccountId { get; set; }         // Varsayılan kasa hesabı
    public long? CardAccountId { get; set; }         // POS tahsilatı için banka hesabı
    public string? PavoSerialNumber { get; set; }    // Bu POS'a bağlı Pavo ÖKC seri no
    /// <summary>
    /// Not nullable, unlike the other links, so every device always has an outgoing warehouse,
    /// defaulting to 1.
    /// </summary>
    public long WarehouseId { get; set; } = 1;       // Varsayılan çıkış deposu
    public string ReceiptPrefix { get; set; } = "POS";// Dijital fiş no ön eki (POS-2026-0001 gibi)

    // Donanım ayarları
    public string FiscalMode { get; set; } = "none";  // "none" | "pavo"
    /// <summary>
    /// Used only when FiscalMode is "pavo", together with PavoPort and PavoUseHttp.
    /// </summary>
    public string? PavoIpAddress { get; set; }       // Pavo ÖKC IP (FiscalMode=pavo)
    public int PavoPort { get; set; } = 4567;        // Pavo ÖKC portu
    public bool PavoUseHttp { get; set; }            // Pavo ile HTTP üzerinden bağlan

    // Sistem takibi
    public string? MachineId { get; set; }           // Makinenin MAC/otomatik ID'si
    public string? MachineName { get; set; }         // Bilgisayar adı
    public string? AppVersion { get; set; }          // Son kullanılan uygulama versiyonu
    public DateTime? LastSeen { get; set; }          // Son görünen zaman
    public bool IsActive { get; set; } = true;
    public string? Note { get; set; }

    // Join'lerden gelen görünüm alanları
    public string? WarehouseName { get; set; }
    public string? DefaultPartyTitle { get; set; }
    public string? CashAccountName { get; set; }
    public string? CardAccountName { get; set; }
    public string FiscalText => FiscalMode == "pavo" ? "Pavo" : "Yok";

    // Combobox seçim alanları (NULL'sız id) — liste/form için
    public long DefaultPartySel { get => DefaultPartyId ?? 0; set => DefaultPartyId = value == 0 ? null : value; }
    public long CashAccountSel { get => CashAccountId ?? 0; set => CashAccountId = value == 0 ? null : value; }
    public long CardAccountSel { get => CardAccountId ?? 0; set => CardAccountId = value == 0 ? null : value; }

    // Hızlı satış düzeni
    public long? QuickLayoutId { get; set; }
    public string? QuickLayoutName { get; set; }
    /// <summary>
    /// Writing 0 clears the quick sale layout.
    /// </summary>
    public long QuickLayoutSel { get => QuickLayoutId ?? 0; set => QuickLayoutId = value == 0 ? null : value; }
}
