/*
 * Holds the license state read from server JSON and turns its status code into Turkish display
 * text. For the company name it prefers the customer title and falls back to the licensee.
 */
namespace BelvoRo.Services;

/// <summary>
/// Sunucudan gelen lisans bilgisi.
/// Status: pending | active | expired | revoked | limit
/// </summary>
public sealed record LicenseInfo(string Status, string Licensee, string ExpiresAt, string Plan,
    int? MaxUsers = null, int? UsersOnline = null, string? CustomerTitle = null)
{
    public string StatusText => StatusTextOf(Status, UsersOnline, MaxUsers);

    /// <summary>Firma adı: müşteri unvanı, yoksa lisans sahibi</summary>
    public string? Company =>
        !string.IsNullOrWhiteSpace(CustomerTitle) ? CustomerTitle :
        !string.IsNullOrWhiteSpace(Licensee) ? Licensee : null;

    /// <summary>
    /// Matching is exact and case-sensitive, so any other code gives the unknown text. For "limit"
    /// with 3 users online and 5 allowed, the text ends in "(3/5)"; if either count is missing, the
    /// counts are left out.
    /// </summary>
    public static string StatusTextOf(string status, int? usersOnline = null, int? maxUsers = null) => status switch
    {
        "active" => "Lisanslı",
        "pending" => "Lisans bekleniyor",
        "expired" => "Süresi doldu",
        "revoked" => "İptal edildi",
        "limit" => usersOnline is int a && maxUsers is int b ? $"Kullanıcı limiti dolu ({a}/{b})" : "Kullanıcı limiti dolu",
        _ => "Bilinmiyor",
    };
}
