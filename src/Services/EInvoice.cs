/*
 * Builds UBL invoice XML for a stored document, renders it as an HTML preview and sends it to the
 * e-invoice integrator chosen in the settings. EInvoiceService picks a provider from
 * AppSettings.Provider, checks the document and its party with ValidateBeforeSend, builds the UBL,
 * passes it to the provider and records the outcome as the document's e-status. One provider posts
 * the UBL inside SOAP envelopes. The other posts it base64-encoded in JSON, using a cached bearer
 * token. Both providers send through the shared HttpClient and read credentials and the service
 * URL from AppSettings on every call.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BelvoRo.Data;

namespace BelvoRo.Services
{
    public static class EInvoiceService
    {
        /// <summary>
        /// A new provider instance is created on each read. Any setting other than the two known
        /// names yields null, which SendAsync turns into an exception.
        /// </summary>
        public static IEInvoiceProvider Provider => AppSettings.Provider switch
        {
            "Uyumsoft" => new UyumsoftProvider(),
            "Mysoft" => new MysoftProvider(),
            _ => null
        };

        public static string BuildUbl(long documentId)
        {
            // Works even when the document has no party: a missing PartyId gives an empty Party
            // here. An id that Repo.Party cannot resolve is replaced with an empty Party by the ??
            // below.
            var (d, lines) = DocumentService.Load(documentId);
            var party = d.PartyId.HasValue ? Repo.Party(d.PartyId.Value) : new Party();
            // The document's own XSLT wins if its id resolves. Otherwise the default of kind 1 is
            // used for the EARSIVFATURA profile and kind 0 for every other profile.
            var xslt = (d.XsltId.HasValue ? Repo.Xslt(d.XsltId.Value) : null)
                       ?? Repo.DefaultXslt(d.Profile == "EARSIVFATURA" ? 1 : 0);
            return UblBuilder.Build(d, lines, party ?? new Party(), xslt?.Content);
        }

        public static string PreviewHtml(long documentId)
        {
            var d = DocumentService.Load(documentId).Doc;
            // Uses the same XSLT choice as BuildUbl. If no XSLT exists, the built-in default
            // content from XsltService is used instead, so a preview is always produced.
            var xslt = (d.XsltId.HasValue ? Repo.Xslt(d.XsltId.Value) : null)
                       ?? Repo.DefaultXslt(d.Profile == "EARSIVFATURA" ? 1 : 0);
            return XsltService.Transform(BuildUbl(documentId), xslt?.Content ?? XsltService.DefaultContent());
        }

        /// <summary>
        /// Returns null when the document may be sent, otherwise a user-facing message. The checks
        /// run in order and stop at the first hit: company settings, paper profile, invoice type,
        /// incoming invoice types, party presence, then profile-specific rules. SendAsync treats
        /// any non-null result, including the export-currency note, as a refusal.
        /// </summary>
        public static string ValidateBeforeSend(Document doc, Party? party)
        {
            if (string.IsNullOrWhiteSpace(AppSettings.CompanyTitle) ||
                string.IsNullOrWhiteSpace(AppSettings.CompanyTaxNo))
                return "Ayarlar > Firma Bilgileri bölümünde unvan ve VKN/TCKN girilmelidir.";

            if (doc.Profile == "KAGIT")
                return "Kağıt fatura senaryosundaki belgeler entegratöre gönderilmez.";

            if (!Lookups.Info(doc.DocType).IsInvoice)
                return "Sadece faturalar gönderilebilir.";

            if (doc.DocType is DocType.AlisFatura or DocType.SatisIadeFatura)
                return "Gelen faturalar entegratöre gönderilmez.";

            if (party == null) return "Faturada cari seçili değil.";
            // The `is ... or ...` pattern binds tighter than &&. So only these three profiles
            // require the party to be registered for e-invoice, and e-archive invoices skip this
            // check.
            if (doc.Profile is "TEMELFATURA" or "TICARIFATURA" or "KAMU" && !party.IsEInvoice)
                return "Cari e-Fatura mükellefi olarak işaretli değil. e-Arşiv senaryosunu kullanın ya da cari kartında e-Fatura mükellefi seçeneğini açın.";

            if (doc.Profile == "YOLCUBERABERFATURA" && string.IsNullOrWhiteSpace(doc.BuyerPassportNo))
                return "Yolcu beraber faturada pasaport numarası zorunludur.";
            if (doc.Profile == "IHRACAT" && doc.Currency == "TRY")
                return "İhracat faturasında genellikle döviz kullanılır. Para birimini kontrol edin.";
            return null;
        }

        public static async Task<SendResult> SendAsync(long documentId)
        {
            // A missing provider throws instead of returning a failed SendResult. Validation
            // failures, in contrast, return early without touching the document's e-status.
            var p = Provider ?? throw new InvalidOperationException("Ayarlar > e-Belge bölümünden bir entegratör seçin.");
            var doc = DocumentService.Load(documentId).Doc;
            var party = doc.PartyId.HasValue ? Repo.Party(doc.PartyId.Value) : null;
            var msg = ValidateBeforeSend(doc, party);
            if (msg != null) return new SendResult(false, msg);

            var ubl = BuildUbl(documentId);
            SendResult res;
            // The ! is backed by ValidateBeforeSend, which returns a message whenever party is
            // null. Any exception from the provider, such as a timeout, an HTTP error or a SOAP
            // fault, becomes a failed result, so the status below is always written.
            try { res = await p.SendInvoiceAsync(doc, party!, ubl); }
            catch (Exception ex) { res = new SendResult(false, ex.Message); }

            DocumentService.SetEStatus(documentId,
                res.Success ? EStatus.Gonderildi : EStatus.Hata, res.Message);
            return res;
        }

        /// <summary>
        /// One client is shared by both providers for every request, with each request limited to
        /// 60 seconds.
        /// </summary>
        internal static HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(60) };
    }

    // ------------------------------------------------------------------
    // UYUMSOFT e-Fatura Entegrasyon Servisi
    // ------------------------------------------------------------------
    public sealed class UyumsoftProvider : IEInvoiceProvider
    {
        public string Name => "Uyumsoft";
        public static string DefaultUrl(bool test) => test
            ? "https://efatura-test.uyumsoft.com.tr/Services/Integration"
            : "https://efatura.uyumsoft.com.tr/Services/Integration";
        /// <summary>
        /// A non-blank ServiceUrl overrides the built-in endpoint. Otherwise TestMode chooses
        /// between the test and live defaults.
        /// </summary>
        private static string Url => string.IsNullOrWhiteSpace(AppSettings.ServiceUrl)
            ? DefaultUrl(AppSettings.TestMode) : AppSettings.ServiceUrl;

        /// <summary>
        /// These are the SOAP 1.1 envelope namespace and the service's contract namespace. Every
        /// element in a request body is built in Tns.
        /// </summary>
        private static readonly XNamespace Soap = XNamespace.Get("http://schemas.xmlsoap.org/soap/envelope/");
        private static readonly XNamespace Tns = XNamespace.Get("http://tempuri.org/");

        /// <summary>
        /// The credentials are sent as attributes of this element, which is added as the first
        /// child of every operation except the generic call wrapper.
        /// </summary>
        private static XElement UserInfo() => new(Tns + "userInfo",
            new XAttribute("Username", AppSettings.Username),
            new XAttribute("Password", AppSettings.Password));

        private static async Task<XElement> CallAsync(string action, XElement body)
        {
            // The envelope has a Body and no Header. The s prefix is declared explicitly so the
            // serialized envelope uses it.
            var env = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body", body));
            using var req = new HttpRequestMessage(HttpMethod.Post, Url)
            {
                Content = new StringContent(env.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            // The action name must match both this quoted SOAPAction URI and the "<action>Result"
            // element looked up in the response.
            req.Headers.Add("SOAPAction", $"\"http://tempuri.org/IIntegration/{action}\"");

            // The HTTP status code is not checked. A fault returned with an error status is still
            // parsed, so its faultstring is surfaced below.
            using var resp = await EInvoiceService.Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            XElement root;
            // A non-XML body, such as an HTML error page, is reported with its status code and at
            // most 300 characters of the text.
            try { root = XElement.Parse(text); }
            catch { throw new InvalidOperationException($"Uyumsoft beklenmeyen yanıt döndü ({(int)resp.StatusCode}): {Truncate(text)}"); }

            // Elements are matched by local name anywhere in the response, so prefixes and
            // namespaces do not matter.
            var fault = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring");
            if (fault != null) throw new InvalidOperationException($"Uyumsoft: {fault.Value}");

            // If no "<action>Result" element is present, First throws InvalidOperationException.
            return root.Descendants().First(e => e.Name.LocalName == action + "Result");
        }

        private static string Truncate(string s) => s.Length > 300 ? s[..300] + "…" : s;

        private static SendResult ToResult(XElement r, string okMessage)
        {
            // An absent IsSucceded attribute casts to null, so it counts as failure. The
            // comparison is case-sensitive.
            var ok = (string)r.Attribute("IsSucceded") == "true";
            var msg = (string)r.Attribute("Message");
            var id = r.Descendants().FirstOrDefault(e => e.Name.LocalName == "Value")
                      ?.Attribute("Id")?.Value;
            // On success a blank service message is replaced by okMessage. On failure only a null
            // message falls back to "Bilinmeyen hata". The id comes from the Id attribute of the
            // first Value element, if there is one.
            return new SendResult(ok, ok ? (string.IsNullOrWhiteSpace(msg) ? okMessage : msg) : (msg ?? "Bilinmeyen hata"), id);
        }

        public async Task<SendResult> TestAsync()
        {
            var r = await CallAsync("WhoAmI", new XElement(Tns + "WhoAmI", UserInfo()));
            return ToResult(r, "Bağlantı başarılı.");
        }

        public async Task<SendResult> SendInvoiceAsync(Document doc, Party party, string ublXml)
        {
            // The generated document's root is replaced by an Invoice element in the service
            // namespace; only the prefixed namespace declarations (cac, cbc, ext) are copied across,
            // since the UBL default xmlns would clash with the service's default namespace, and
            // other attributes on the original root are dropped.
            var invoiceXml = XElement.Parse(ublXml);
            // Kök element Invoice olarak yeniden oluşturulur; önekli namespace tanımları ve alt elementler aktarılır.
            var invoice = new XElement(Tns + "Invoice",
                invoiceXml.Attributes().Where(a => a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns),
                invoiceXml.Elements());

            // A null tax number or alias is sent as an empty string. LocalDocumentId carries the
            // document number.
            var info = new XElement(Tns + "InvoiceInfo",
                new XAttribute("LocalDocumentId", doc.No),
                invoice,
                new XElement(Tns + "TargetCustomer",
                    new XAttribute("VknTckn", party.TaxNo ?? ""),
                    new XAttribute("Alias", party.EInvoiceAlias ?? ""),
                    new XAttribute("Title", party.Title)));

            // For e-archive, electronic delivery is requested and the scenario is set to eArchive.
            // Every other profile is sent with the eInvoice scenario.
            if (doc.Profile == "EARSIVFATURA")
                info.Add(new XElement(Tns + "EArchiveInvoiceInfo",
                    new XAttribute("DeliveryType", "Electronic")));
            info.Add(new XElement(Tns + "Scenario",
                doc.Profile == "EARSIVFATURA" ? "eArchive" : "eInvoice"));

            // Each call sends exactly one InvoiceInfo inside the invoices wrapper.
            var body = new XElement(Tns + "SendInvoice", UserInfo(),
                new XElement(Tns + "invoices", info));
            var r = await CallAsync("SendInvoice", body);
            return ToResult(r, "Fatura Uyumsoft'a iletildi.");
        }

        /// <summary>
        /// Always returns a non-null tuple. Errors from the first call propagate to the caller.
        /// </summary>
        public async Task<(bool EInvoice, string? Alias)?> QueryUserAsync(string vknTckn)
        {
            var r = await CallAsync("IsEInvoiceUser", new XElement(Tns + "IsEInvoiceUser", UserInfo(),
                new XElement(Tns + "vknTckn", vknTckn), new XElement(Tns + "alias", "")));
            var ok = (string)r.Attribute("IsSucceded") == "true";
            var val = r.Descendants().FirstOrDefault(e => e.Name.LocalName == "Value");
            // The answer is read from the Value element's Value attribute, or from its text if
            // that attribute is missing. It is compared to "true" ignoring case, and it counts
            // only if IsSucceded is also true.
            var isUser = ok && string.Equals(
                (string)val?.Attribute("Value") ?? val?.Value, "true", StringComparison.OrdinalIgnoreCase);

            string alias = null;
            if (isUser)
            {
                // The alias lookup runs only for registered users. A failure here leaves the alias
                // null but still reports the user as registered.
                try
                {
                    var a = await CallAsync("GetUserAliasses", new XElement(Tns + "GetUserAliasses",
                        UserInfo(), new XElement(Tns + "vknTckn", vknTckn)));
                    // The alias is taken from an Alias attribute on the first Alias element, or
                    // else from that element's text.
                    alias = a.Descendants().FirstOrDefault(e => e.Name.LocalName == "Alias")
                        ?.Attribute("Alias")?.Value
                        ?? a.Descendants().FirstOrDefault(e => e.Name.LocalName == "Alias")?.Value;
                }
                catch { }
            }
            return (isUser, alias);
        }
    }

    // ------------------------------------------------------------------
    // MYSOFT e-Belge REST API
    // ------------------------------------------------------------------
    public sealed class MysoftProvider : IEInvoiceProvider
    {
        public string Name => "Mysoft";
        public static string DefaultUrl(bool test) => test
            ? "https://edocumentapitest.mysoft.com.tr"
            : "https://edocumentapi.mysoft.com.tr";
        /// <summary>
        /// The trailing '/' is trimmed so appending a path that starts with '/' never yields a
        /// double slash.
        /// </summary>
        private static string BaseUrl => (string.IsNullOrWhiteSpace(AppSettings.ServiceUrl)
            ? DefaultUrl(AppSettings.TestMode) : AppSettings.ServiceUrl).TrimEnd('/');

        /// <summary>
        /// The token is static, so it is shared by every MysoftProvider instance and survives
        /// changes to the settings until it expires or TestAsync clears it.
        /// </summary>
        private static string _token;
        private static DateTime _tokenExpires;

        /// <summary>
        /// Reuses the cached token until _tokenExpires. After that it logs in with the password
        /// grant, adding tenantId only when configured. A non-success status throws with the
        /// response body.
        /// </summary>
        private static async Task<string> TokenAsync()
        {
            if (_token != null && DateTime.Now < _tokenExpires) return _token;
            var pairs = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = AppSettings.Username,
                ["password"] = AppSettings.Password
            };
            if (!string.IsNullOrWhiteSpace(AppSettings.TenantId)) pairs["tenantId"] = AppSettings.TenantId;

            using var resp = await EInvoiceService.Http.PostAsync(BaseUrl + "/oauth/token",
                new FormUrlEncodedContent(pairs));
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Mysoft oturum açılamadı ({(int)resp.StatusCode}): {text}");
            using var json = JsonDocument.Parse(text);
            _token = json.RootElement.GetProperty("access_token").GetString();
            // The expiry is shortened by 60 seconds. For example, with the default 3600 the token
            // is reused for 3540 seconds. An expires_in of 60 or less leaves the token already
            // expired, so every call logs in again.
            var expires = json.RootElement.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600;
            _tokenExpires = DateTime.Now.AddSeconds(expires - 60);
            return _token;
        }

        /// <summary>
        /// Throws on any non-success status. An empty body is parsed as "{}" so callers still get
        /// an object. Callers own and dispose the returned document.
        /// </summary>
        private static async Task<JsonDocument> PostJsonAsync(string path, object body)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await TokenAsync());
            using var resp = await EInvoiceService.Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Mysoft hata ({(int)resp.StatusCode}): {text}");
            return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        }

        public async Task<SendResult> TestAsync()
        {
            // The cache is cleared so the test always performs a real login with the current
            // settings.
            _token = null;
            await TokenAsync();
            return new SendResult(true, "Mysoft oturumu açıldı.");
        }

        public async Task<SendResult> SendInvoiceAsync(Document doc, Party party, string ublXml)
        {
            // The endpoint is chosen by profile: e-archive documents go to the e-archive outbox,
            // and all others go to the invoice outbox.
            var path = doc.Profile == "EARSIVFATURA"
                ? "/api/InvoiceOutbox/eArchiveInvoiceOutbox"
                : "/api/InvoiceOutbox/invoiceOutbox";
            // The UBL is sent as base64 of its UTF-8 bytes, together with the document's ETTN and
            // number and the party's tax number and alias.
            using var json = await PostJsonAsync(path, new
            {
                ettn = doc.Ettn,
                localDocumentId = doc.No,
                vknTckn = party.TaxNo,
                alias = party.EInvoiceAlias,
                content = Convert.ToBase64String(Encoding.UTF8.GetBytes(ublXml))
            });
            var root = json.RootElement;
            // Only an explicit JSON false in succeed marks a failure. A missing succeed property,
            // or any other value, counts as success.
            var ok = !root.TryGetProperty("succeed", out var s) || s.ValueKind != JsonValueKind.False;
            var msg = root.TryGetProperty("message", out var m) ? m.ToString() : null;
            return new SendResult(ok, msg ?? (ok ? "Fatura Mysoft'a iletildi." : "Bilinmeyen hata"));
        }

        /// <summary>
        /// Returns a completed null, which is distinct from (false, null): this provider reports no
        /// registration lookup at all.
        /// </summary>
        public Task<(bool EInvoice, string? Alias)?> QueryUserAsync(string vknTckn)
            => Task.FromResult<(bool, string?)?>(null);
    }
}
