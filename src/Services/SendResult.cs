namespace BelvoRo.Services;

/// <summary>e-Fatura/e-Arşiv/e-İrsaliye gönderim sonucu.</summary>
public record SendResult(bool Success, string Message, string? RemoteId = null);
