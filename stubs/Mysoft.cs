// Stand-in for the Mysoft e-document integrator (REST), as MysoftProvider in
// src/Services/EInvoice.cs calls it: password-grant token, e-invoice and e-archive outbox.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BelvoRo.Stubs;

static class Mysoft
{
    static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    const int TokenSeconds = 3600;

    sealed record OutboxRequest(string? Ettn, string? LocalDocumentId, string? VknTckn, string? Alias, string? Content);

    // The provider appends these paths to the EInv.ServiceUrl setting (trailing slash trimmed).
    public static void Map(WebApplication app)
    {
        app.MapPost("/oauth/token", Token);
        app.MapPost("/api/InvoiceOutbox/invoiceOutbox", (HttpRequest r, StubStore s) => Outbox(r, s, archive: false));
        app.MapPost("/api/InvoiceOutbox/eArchiveInvoiceOutbox", (HttpRequest r, StubStore s) => Outbox(r, s, archive: true));
    }

    static async Task<IResult> Token(HttpRequest req, StubStore store)
    {
        if (!req.HasFormContentType)
            return Results.Json(new { error = "invalid_request", error_description = "Form gövdesi bekleniyor." }, statusCode: 400);
        var form = await req.ReadFormAsync();
        if (form["grant_type"] != "password")
            return Results.Json(new { error = "unsupported_grant_type", error_description = "Yalnız grant_type=password desteklenir." }, statusCode: 400);
        var account = store.Login(form["username"], form["password"]);
        string? tenant = form["tenantId"];
        if (account == null || !string.IsNullOrEmpty(tenant) && tenant != account.TenantId)
            return Results.Json(new { error = "invalid_grant", error_description = "Kullanıcı adı, şifre ya da firma kodu hatalı." }, statusCode: 400);

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        store.MysoftTokens[token] = DateTime.UtcNow.AddSeconds(TokenSeconds);
        return Results.Json(new { access_token = token, token_type = "bearer", expires_in = TokenSeconds });
    }

    static async Task<IResult> Outbox(HttpRequest req, StubStore store, bool archive)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            || !store.MysoftTokens.TryGetValue(auth[7..].Trim(), out var expires) || expires < DateTime.UtcNow)
            return Results.Json(new { succeed = false, message = "Oturum geçersiz ya da süresi dolmuş." }, statusCode: 401);

        OutboxRequest? body;
        try { body = await req.ReadFromJsonAsync<OutboxRequest>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { body = null; }
        if (string.IsNullOrWhiteSpace(body?.Content))
            return Results.Json(new { succeed = false, message = "JSON gövdede content (base64 UBL) yok." }, statusCode: 400);

        XElement ubl;
        try { ubl = XElement.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(body.Content)).TrimStart('\uFEFF')); }
        catch (Exception e) when (e is FormatException or System.Xml.XmlException)
        {
            return Reply(false, "content base64 kodlu bir XML belgesi değil.");
        }
        if (ubl.Name != Inv + "Invoice") return Reply(false, "Belgenin kökü UBL Invoice değil.");
        var uuid = ubl.Element(StubStore.Cbc + "UUID")?.Value.Trim();
        if (!string.IsNullOrWhiteSpace(body.Ettn) && !string.Equals(body.Ettn.Trim(), uuid, StringComparison.OrdinalIgnoreCase))
            return Reply(false, "ettn alanı belgedeki UUID ile aynı değil.");
        if (store.Accept(store.MysoftInvoices, ubl, archive, body.VknTckn) is { } error) return Reply(false, error);
        return Reply(true, $"Fatura kuyruğa alındı. ETTN: {uuid}");
    }

    static IResult Reply(bool ok, string message) => Results.Json(new { succeed = ok, message });
}
