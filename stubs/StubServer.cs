// Host for the three stand-in servers (Uyumsoft SOAP integrator, Mysoft REST integrator and the
// vendor's licence/update/catalogue server), all mapped on one ASP.NET Core app.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Xml.Linq;

namespace BelvoRo.Stubs;

public static class StubServer
{
    /// <summary>Builds the app with every endpoint mapped; pass "--urls" in args to choose the address.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<StubStore>();
        var app = builder.Build();
        app.UseWebSockets();
        Uyumsoft.Map(app);
        Mysoft.Map(app);
        VendorServer.Map(app);
        return app;
    }

    /// <summary>Builds and starts the app; port 0 picks a free port (see <see cref="BaseAddress"/>).</summary>
    public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0")
    {
        var app = Build(["--urls", url]);
        await app.StartAsync();
        return app;
    }

    /// <summary>The address actually bound after start, without a trailing slash, e.g. "http://127.0.0.1:50123".</summary>
    public static string BaseAddress(this WebApplication app) => app.Urls.First().TrimEnd('/');

    /// <summary>The app's in-memory state (received invoices, tokens, registered machines).</summary>
    public static StubStore Store(this WebApplication app) => app.Services.GetRequiredService<StubStore>();
}

public sealed record Account(string Username, string Password, string? TenantId);
public sealed record Taxpayer(string VknTckn, string Title, List<string> Aliases);

/// <summary>State of one running stand-in; data files are read from Data/ next to the assembly.</summary>
public sealed class StubStore
{
    public static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);
    static T Read<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(DataFile(name)), Json)!;

    public List<Account> Accounts { get; } = Read<List<Account>>("accounts.json");
    public List<Taxpayer> Taxpayers { get; } = Read<List<Taxpayer>>("taxpayers.json");

    /// <summary>Invoices accepted by each integrator, keyed by their UUID (ETTN).</summary>
    public ConcurrentDictionary<Guid, XElement> UyumsoftInvoices { get; } = new();
    public ConcurrentDictionary<Guid, XElement> MysoftInvoices { get; } = new();
    /// <summary>Mysoft bearer tokens and their expiry (UTC).</summary>
    public ConcurrentDictionary<string, DateTime> MysoftTokens { get; } = new();
    /// <summary>Machines that called /api/clients/register, with the version they reported.</summary>
    public ConcurrentDictionary<string, string> Machines { get; } = new();

    public Account? Login(string? username, string? password) =>
        Accounts.FirstOrDefault(a => a.Username == username && a.Password == password);

    public Taxpayer? FindTaxpayer(string? vknTckn) =>
        Taxpayers.FirstOrDefault(t => t.VknTckn == vknTckn?.Trim());

    /// <summary>
    /// Checks a UBL invoice and keeps it in <paramref name="box"/>; returns null when accepted,
    /// otherwise the reason (Turkish, shown to the user by the program).
    /// </summary>
    public string? Accept(ConcurrentDictionary<Guid, XElement> box, XElement invoice, bool archive, string? receiverVkn)
    {
        var id = invoice.Element(Cbc + "ID")?.Value.Trim();
        var uuidText = invoice.Element(Cbc + "UUID")?.Value.Trim();
        var profile = invoice.Element(Cbc + "ProfileID")?.Value.Trim();
        if (string.IsNullOrEmpty(id)) return "Faturada cbc:ID (fatura numarası) yok.";
        if (!Guid.TryParse(uuidText, out var uuid)) return "Faturada geçerli bir cbc:UUID (ETTN) yok.";
        if (archive != (profile == "EARSIVFATURA"))
            return archive ? "e-Arşiv gönderiminde ProfileID EARSIVFATURA olmalı." : "EARSIVFATURA profilli belge e-Fatura olarak gönderilemez.";
        // The program itself requires an e-invoice taxpayer for these profiles; the receiver
        // must have a GİB inbox here too.
        if (profile is "TEMELFATURA" or "TICARIFATURA" or "KAMU" && FindTaxpayer(receiverVkn) == null)
            return $"Alıcı ({receiverVkn}) e-Fatura mükellefi değil.";
        if (!box.TryAdd(uuid, invoice)) return $"{uuidText} ETTN'li fatura daha önce alınmış.";
        return null;
    }
}
