/*
 * Keeps a background connection to the configured server. Each cycle posts a registration with
 * machine, version, company and key data and applies the license and latest-version objects from
 * the reply. It then holds a WebSocket open for pushed updates and announcements. When
 * registration or the socket fails, the loop waits and retries with a doubling delay capped at one
 * minute, and the delay resets once a socket connects. State lives in static properties, each
 * change is announced through events posted to the WPF dispatcher, and Start must be called for
 * the loop to run.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BelvoRo.Services;

/// <summary>
/// Sunucuya bağlanır: lisans doğrulama, sürüm kontrolü ve sunucudan gelen mesajlar.
/// Bağlantı koptuğunda sessizce yeniden bağlanır. Tüm olaylar UI iş parçacığında tetiklenir.
/// </summary>
public static class ServerClient
{
    /// <summary>
    /// Case-insensitive matching lets the server's camelCase fields fill the PascalCase record
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One client serves all HTTP requests; the ten-second timeout covers registration and
    /// activation but not the WebSocket.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Controls the current background loop and is replaced on each Start.
    /// </summary>
    private static CancellationTokenSource? _cts;
    private static string? _machineId;

    // ---- Durum ----
    public static string BaseUrl => AppSettings.ServerUrl.Trim().TrimEnd('/');
    public static bool Connected { get; private set; }
    public static LicenseInfo? License { get; private set; }
    public static VersionInfo? Latest { get; private set; }
    public static string LastError { get; private set; } = "";

    /// <summary>Durum (bağlı / lisans) değiştiğinde — UI iş parçacığı</summary>
    public static event Action? Changed;

    /// <summary>Sunucudan gelen duyuru (başlık, metin) — UI iş parçacığı</summary>
    public static event Action<string, string>? MessageReceived;

    /// <summary>Kurulu uygulama sürümü (MAJOR.MINOR.BUILD)</summary>
    public static Version AppVersion => NormalizeVersion(typeof(ServerClient).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>
    /// Kurulu sürüm, sunucunun (AssemblyVersion = MAJOR.MINOR.BUILD.0) ile aynı düzeye indirilir;
    /// yoksa Revision farkı yüzünden "her sürüm yeni" görünür.
    /// </summary>
    private static Version NormalizeVersion(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>Verilen sürüm, kurulu sürümden yeni mi?</summary>
    public static bool IsNewer(string version) => Version.TryParse(version, out var v) && NormalizeVersion(v) > AppVersion;

    /// <summary>Donanım kimliği (MachineGuid'ten türetilmiş 32 haneli hex). PC adına bağlı kalmaz.</summary>
    public static string MachineId => _machineId ??= ComputeMachineId();

    /// <summary>
    /// Hashes the Windows MachineGuid with SHA-256 and keeps the first 32 lowercase hex characters.
    /// If the registry value can't be read, the PC name is hashed instead, and the id then changes
    /// whenever the PC is renamed.
    /// </summary>
    private static string ComputeMachineId()
    {
        string source;
        try
        {
            // Opening the 64-bit view explicitly means a 32-bit process reads the 64-bit registry
            // rather than the redirected WOW64 view.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            source = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { source = Environment.MachineName; }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant()[..32];
    }

    // ---- Arkaplan döngüsü ----

    public static void Start()
    {
        // Cancelling the previous token ends the earlier loop at its next cancellable step, so
        // repeated Start calls don't stack loops.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // The returned task is discarded, so loop errors are only visible through LastError.
        _ = Task.Run(() => RunAsync(ct));
    }

    /// <summary>Bir kez bağlanıp sonucu döndürür (uygulama ayarlarındaki "Test et").</summary>
    public static async Task<(bool Ok, string Message)> TestAsync()
    {
        try
        {
            // Registers directly so that a failure reaches the caller, then restarts the
            // background loop, which registers again on its own.
            await RegisterAsync(CancellationToken.None);
            Start();
            return (true, "Sunucuya bağlanıldı.\nLisans: " + (License?.StatusText ?? "-") + "\nSon sürüm: " + (Latest?.Version ?? "-"));
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            Raise();
            return (false, ex.Message);
        }
    }

    private static async Task RunAsync(CancellationToken ct)
    {
        // Waits between attempts run 2, 4, 8, 16, 32 and then 60 seconds. Once a socket opens,
        // onConnected resets the delay to 2, so the first retry after a dropped session is short.
        var delay = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await RegisterAsync(ct);
                await SocketLoopAsync(ct, () => delay = TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { LastError = ex.Message; }

            // Runs after every session exit, including a normal server close, so the state shows
            // offline during the wait.
            SetConnected(false);
            // Cancellation during the wait ends the loop.
            try { await Task.Delay(delay, ct); } catch { break; }
            delay = TimeSpan.FromSeconds(Math.Min(60, delay.TotalSeconds * 2));
        }
    }

    /// <summary>
    /// A non-success HTTP status throws; RunAsync records the error in LastError and TestAsync
    /// returns it as the message.
    /// </summary>
    private static async Task RegisterAsync(CancellationToken ct)
    {
        // A setting that throws is sent as an empty string instead of aborting registration.
        var body = new
        {
            machineId   = MachineId,
            machineName = Environment.MachineName,
            version     = AppVersion.ToString(3),
            // Firma bilgileri Kasa ayarlarından
            companyTitle = SafeSetting(() => AppSettings.CompanyTitle),
            companyTaxNo = SafeSetting(() => AppSettings.CompanyTaxNo),
            licenseKey   = SafeSetting(() => LicenseKey.Current),
        };
        using var res = await Http.PostAsJsonAsync(BaseUrl + "/api/clients/register", body, ct);
        res.EnsureSuccessStatusCode();
        Apply(await res.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Lisans anahtarını doğrular ve etkinleştirir: sunucu makineyi anahtarla eşleştirir.
    /// </summary>
    public static async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        // Normalizing before validation means the key that is sent and later saved is in canonical
        // form.
        key = LicenseKey.Normalize(key);
        if (!LicenseKey.IsValid(key))
            return (false, "Lisans anahtarı " + LicenseKey.FormatHint + " biçiminde olmalı.");

        try
        {
            var body = new { machineId = MachineId, key };
            using var res = await Http.PostAsJsonAsync(BaseUrl + "/api/clients/activate", body);
            var raw = await res.Content.ReadAsStringAsync();
            // On failure, the server's "error" string is shown when the body is JSON with a
            // non-empty one. Otherwise the message names the status code, for example "Sunucu
            // hatası (404)".
            if (!res.IsSuccessStatusCode)
            {
                var msg = $"Sunucu hatası ({(int)res.StatusCode})";
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    if (doc.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } s)
                        msg = s;
                }
                catch { /* JSON değil — hazır kalıbı kullan */ }
                return (false, msg);
            }

            // Applying the reply before building the result lets the returned text show the new
            // license. Start restarts the loop so later registrations include the saved key.
            Apply(raw);
            LicenseKey.Save(key);
            Start();                              // bundan sonra anahtarla kayıt olsun ve senkron başlasın
            return (true, "Lisans etkinleştirildi.\nFirma: " + (License?.Company ?? "-") + "\nDurum: " + (License?.StatusText ?? "-"));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Only properties that are present and are objects replace License or Latest, so a reply
    /// without one keeps the previous value. Malformed JSON throws to the caller, and on success
    /// LastError is cleared.
    /// </summary>
    private static void Apply(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("license", out var li) && li.ValueKind == JsonValueKind.Object)
            License = JsonSerializer.Deserialize<LicenseInfo>(li.GetRawText(), Json);
        if (doc.RootElement.TryGetProperty("latest", out var lt) && lt.ValueKind == JsonValueKind.Object)
            Latest = JsonSerializer.Deserialize<VersionInfo>(lt.GetRawText(), Json);
        LastError = "";
        Raise();
    }

    /// <summary>Ayar okunamazsa boş metin döner.</summary>
    private static string SafeSetting(Func<string> get) { try { return get(); } catch { return ""; } }

    /// <summary>WebSocket dinler; bağlantı koptuğunda döner (üstteki döngü yeniden bağlanır).</summary>
    private static async Task SocketLoopAsync(CancellationToken ct, Action onConnected)
    {
        var wsUrl = BaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + BaseUrl[8..]
                  : BaseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + BaseUrl[7..]
                  : "ws://" + BaseUrl;
        var uri = new Uri($"{wsUrl}/ws?machineId={Uri.EscapeDataString(MachineId)}&version={Uri.EscapeDataString(AppVersion.ToString(3))}");

        using var ws = new ClientWebSocket();
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // Only the connect attempt is limited to ten seconds; the linked source still responds
            // to loop cancellation.
            connectCts.CancelAfter(TimeSpan.FromSeconds(10));
            await ws.ConnectAsync(uri, connectCts.Token);
        }
        SetConnected(true);
        // The outer backoff resets only after a successful connect.
        onConnected();

        // A separate source lets the ping task be stopped when this session ends without
        // cancelling the whole client.
        using var loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Pings every 30 seconds. A send failure not caused by cancellation aborts the socket,
        // which makes the pending ReceiveAsync fail and ends the session.
        var ping = Task.Run(async () =>
        {
            var pingBytes = Encoding.UTF8.GetBytes("{\"type\":\"ping\"}");
            while (!loopCts.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Task.Delay(TimeSpan.FromSeconds(30), loopCts.Token);
                try { await ws.SendAsync(pingBytes, WebSocketMessageType.Text, true, loopCts.Token); }
                catch when (!loopCts.IsCancellationRequested) { ws.Abort(); throw; }
            }
        });

        try
        {
            var buf = new byte[8192];
            using var ms = new MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Fragments collect in the memory stream until EndOfMessage, because one message
                // may span several 8 KB reads.
                var r = await ws.ReceiveAsync(buf, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                ms.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(ms.ToArray());
                // Clears the buffer so the next message starts empty.
                ms.SetLength(0);
                try { Handle(text); } catch { /* bozuk mesaj bağlantıyı düşürmesin */ }
            }
        }
        finally
        {
            // Stops the ping task and waits for it, so it doesn't outlive the socket that is
            // disposed when this method returns.
            loopCts.Cancel();
            try { await ping; } catch { /* iptal beklenen */ }
        }
    }

    /// <summary>
    /// Dispatches on "type". "version" and "license" replace the matching property, "message"
    /// raises MessageReceived with its title and text (empty when missing), and any other type is
    /// ignored.
    /// </summary>
    private static void Handle(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
        doc.RootElement.TryGetProperty("data", out var data);

        switch (type)
        {
            case "version":
                Latest = JsonSerializer.Deserialize<VersionInfo>(data.GetRawText(), Json);
                Raise();
                break;
            case "license":
                License = JsonSerializer.Deserialize<LicenseInfo>(data.GetRawText(), Json);
                Raise();
                break;
            case "message":
            {
                var title = data.TryGetProperty("title", out var tt) ? tt.GetString() ?? "" : "";
                var body  = data.TryGetProperty("text",  out var bt) ? bt.GetString() ?? "" : "";
                OnUi(() => MessageReceived?.Invoke(title, body));
                break;
            }
        }
    }

    // ---- UI iş parçacığına yönlendirme (sessizce yutulur) ----

    private static void SetConnected(bool v) { if (Connected == v) return; Connected = v; Raise(); }
    /// <summary>
    /// Every change notification goes through OnUi, so Changed handlers run on the UI thread.
    /// </summary>
    private static void Raise() => OnUi(() => Changed?.Invoke());

    /// <summary>
    /// Without a running WPF application the action is dropped. Otherwise it is queued
    /// asynchronously, and any exception from a handler is swallowed.
    /// </summary>
    private static void OnUi(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is null) return;
        d.BeginInvoke((Action)(() => { try { a(); } catch { /* UI düşmesin */ } }));
    }

    /// <summary>Son sürümün indirme adresi (sunucu göreli veya tam URL döndürebilir)</summary>
    public static string? DownloadUrl =>
        string.IsNullOrWhiteSpace(Latest?.File) ? null :
        Latest.File!.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Latest.File : BaseUrl + "/" + Latest.File.TrimStart('/');
}
