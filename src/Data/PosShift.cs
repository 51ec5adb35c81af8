using System;

namespace BelvoRo.Data;

/// <summary>
/// PosShift entity — POS vardiya/oturum kaydı.
/// Bir kasiyerin belirli cihazda belirli süre için açılmış oturumu.
/// </summary>
public class PosShift
{
    public long Id { get; set; }
    /// <summary>
    /// String key that documents refer to through PosShiftId2.
    /// </summary>
    public string Id2 { get; set; } = "";
    public long? DeviceId { get; set; }               // Hangi cihaz
    public long? CashierId { get; set; }              // Hangi kasiyer
    public string? CashierName { get; set; }           // Görüntü için kasiyer adı
    public DateTime OpenedAt { get; set; }            // Açılış zamanı
    public decimal OpeningCash { get; set; }          // Açılış kasa devri
    /// <summary>
    /// Stays null while the shift is open.
    /// </summary>
    public DateTime? ClosedAt { get; set; }           // Kapanış zamanı
    public decimal? ClosingCashCounted { get; set; }  // Kasiyerin saydığı
    public decimal? ClosingCashExpected { get; set; } // Sistemin beklediği
    /// <summary>
    /// Null until both counted and expected cash are set; a positive value means a surplus, for
    /// example 510 counted minus 500 expected gives 10.
    /// </summary>
    public decimal? Difference => ClosingCashCounted.HasValue && ClosingCashExpected.HasValue ? ClosingCashCounted.Value - ClosingCashExpected.Value : null;
    public string? ReportJson { get; set; }           // Kapanış raporu (JSON)
    /// <summary>
    /// Any value other than "CLOSED" is shown as open.
    /// </summary>
    public string Status { get; set; } = "OPEN";      // OPEN | CLOSED
    public string StatusText => Status == "CLOSED" ? "Kapalı" : "Açık";
    public string? DeviceName { get; set; }           // Görüntü için cihaz adı
}
