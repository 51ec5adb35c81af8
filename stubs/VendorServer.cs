// Stand-in for the vendor's own server (licence registration, update info, push websocket and the
// default catalogue), as ServerClient and DefaultDataService in src/Services call it. It grants no
// licences: registration always reports "pending" and activation is always refused.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvoRo.Stubs;

static class VendorServer
{
    sealed record RegisterRequest(string? MachineId, string? MachineName, string? Version,
        string? CompanyTitle, string? CompanyTaxNo, string? LicenseKey);

    // The client appends these paths to the Server.Url setting (trailing slash trimmed).
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/clients/register", Register);
        app.MapPost("/api/clients/activate", () =>
            Results.Json(new { error = "Bu sunucu lisans vermez; anahtar etkinleştirilemedi." }, statusCode: 403));
        app.Map("/ws", Socket);
        app.MapGet("/api/catalog/defaults/products", (HttpRequest r) => Catalogue(r, "products.json"));
        app.MapGet("/api/catalog/defaults/quick-screens", (HttpRequest r) => Catalogue(r, "quick-screens.json"));
    }

    static async Task<IResult> Register(HttpRequest req, StubStore store)
    {
        RegisterRequest? r;
        try { r = await req.ReadFromJsonAsync<RegisterRequest>(); }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { r = null; }
        if (string.IsNullOrWhiteSpace(r?.MachineId))
            return Results.Json(new { error = "machineId gerekli." }, statusCode: 400);

        store.Machines[r.MachineId] = r.Version ?? "";
        var latest = JsonNode.Parse(await File.ReadAllTextAsync(StubStore.DataFile("latest.json")));
        var customerTitle = string.IsNullOrWhiteSpace(r.CompanyTitle) ? null : r.CompanyTitle;
        return Results.Json(new
        {
            license = new { status = "pending", licensee = "", expiresAt = "", plan = "", customerTitle },
            latest
        });
    }

    // The client only sends {"type":"ping"} every 30 s and expects no answer; the socket is held
    // open until the client closes it or the stand-in stops.
    static async Task Socket(HttpContext ctx, IHostApplicationLifetime life)
    {
        if (!ctx.WebSockets.IsWebSocketRequest || string.IsNullOrWhiteSpace(ctx.Request.Query["machineId"]))
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // On shutdown the stand-in sends a close frame, so the client drops the socket and reconnects later.
        using var stopping = life.ApplicationStopping.Register(() => ws
            .CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "Sunucu kapanıyor", CancellationToken.None)
            .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted));
        var buf = new byte[4096];
        try
        {
            while ((await ws.ReceiveAsync(buf, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { /* client went away */ }
    }

    // DefaultDataService sends only X-Machine-Id; without it the request is refused with 403.
    static IResult Catalogue(HttpRequest req, string file) =>
        string.IsNullOrWhiteSpace(req.Headers["X-Machine-Id"])
            ? Results.Json(new { error = "X-Machine-Id başlığı gerekli." }, statusCode: 403)
            : Results.File(StubStore.DataFile(file), "application/json; charset=utf-8");
}
