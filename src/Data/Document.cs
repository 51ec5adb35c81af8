/*
 * Holds one header record with its identity, type, dates, party and warehouses, currency,
 * e-document status, UBL fields, POS links, stored totals and joined display names. The type and
 * e-status labels are not stored; they are resolved through Lookups from the enum values each time
 * they are read.
 */
using System;

namespace BelvoRo.Data;

/// <summary>Fatura / İrsaliye başlık satırı.</summary>
public class Document
{
    public long Id { get; set; }
    public string No { get; set; } = "";
    public DocType DocType { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    public DateTime? DueDate { get; set; }
    public long? PartyId { get; set; }
    /// <summary>
    /// Nullable, yet a new document starts out pointing at warehouse 1 unless the caller sets it or
    /// clears it to null.
    /// </summary>
    public long? WarehouseId { get; set; } = 1;
    public long? TargetWarehouseId { get; set; }
    public string Currency { get; set; } = "TRY";
    /// <summary>
    /// A rate of 1 pairs with the TRY default, so a domestic document needs no conversion.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public bool AffectsStock { get; set; } = true;

    // e-belge simülasyon alanları
    public string? Profile { get; set; }
    public string? InvoiceTypeCode { get; set; }
    public string? Ettn { get; set; }
    public EStatus EStatus { get; set; }
    public string? EMessage { get; set; }

    // UBL alanları
    public string? ExemptionCode { get; set; }
    public string? ExemptionReason { get; set; }
    public string? ExportRegNo { get; set; }
    public string? BuyerPassportNo { get; set; }
    public string? BuyerNationality { get; set; }
    public string? DespatchNo { get; set; }
    public DateTime? DespatchDate { get; set; }
    public string? OrderNo { get; set; }
    public string? Note { get; set; }
    public long? XsltId { get; set; }
    public long? PosDeviceId { get; set; }
    public long? PosCashierId { get; set; }
    /// <summary>
    /// A string, the same type as PosShift.Id2 and not the long PosShift.Id.
    /// </summary>
    public string? PosShiftId2 { get; set; }  // Hangi kasa vardiyasına bağlı
    public string? ExternalId { get; set; }

    /// <summary>
    /// These totals are plain stored values; nothing in this class recomputes them from
    /// DocumentLine amounts.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal VatTotal { get; set; }
    public decimal GrandTotal { get; set; }

    // görünüm
    public string? PartyTitle { get; set; }
    public string? WarehouseName { get; set; }
    public string? TargetWarehouseName { get; set; }

    public string TypeText => Lookups.DocTypeName(DocType);
    public string EStatusText => Lookups.EStatusName(EStatus);
}
