// Stand-in for the Uyumsoft e-invoice integrator (SOAP 1.1), as UyumsoftProvider in
// src/Services/EInvoice.cs calls it: WhoAmI, IsEInvoiceUser, GetUserAliasses and SendInvoice.
using System.Xml.Linq;

namespace BelvoRo.Stubs;

static class Uyumsoft
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Tns = "http://tempuri.org/";
    const string ActionPrefix = "http://tempuri.org/IIntegration/";

    // The provider posts to the EInv.ServiceUrl setting as it is, so any of these paths may be configured.
    public static void Map(WebApplication app)
    {
        app.MapPost("/uyumsoft", Handle);
        app.MapPost("/Services/Integration", Handle);
    }

    static async Task<IResult> Handle(HttpRequest req, StubStore store)
    {
        XElement body;
        try
        {
            var env = await XElement.LoadAsync(req.Body, LoadOptions.None, req.HttpContext.RequestAborted);
            body = env.Name == Soap + "Envelope" ? env.Element(Soap + "Body")?.Elements().FirstOrDefault() ?? throw new FormatException()
                                                 : throw new FormatException();
        }
        catch (Exception e) when (e is System.Xml.XmlException or FormatException)
        {
            return Fault("İstek geçerli bir SOAP 1.1 zarfı değil.");
        }

        var action = req.Headers["SOAPAction"].ToString().Trim('"');
        if (!action.StartsWith(ActionPrefix) || body.Name != Tns + action[ActionPrefix.Length..])
            return Fault($"SOAPAction '{action}' bilinmiyor ya da gövdedeki {body.Name.LocalName} ile uyuşmuyor.");
        action = body.Name.LocalName;
        if (action is not ("WhoAmI" or "IsEInvoiceUser" or "GetUserAliasses" or "SendInvoice"))
            return Fault($"Bilinmeyen işlem: {action}");

        var user = body.Element(Tns + "userInfo");
        if (store.Login((string?)user?.Attribute("Username"), (string?)user?.Attribute("Password")) is not { } account)
            return Result(action, false, "Kullanıcı adı veya şifre hatalı.");

        var vkn = body.Element(Tns + "vknTckn")?.Value.Trim();
        if (action is "IsEInvoiceUser" or "GetUserAliasses" && string.IsNullOrEmpty(vkn))
            return Fault("vknTckn boş olamaz.");

        switch (action)
        {
            case "WhoAmI":
                return Result(action, true, "", new XElement(Tns + "Value", new XAttribute("Username", account.Username)));
            case "IsEInvoiceUser":
                return Result(action, true, "", new XElement(Tns + "Value",
                    new XAttribute("Value", store.FindTaxpayer(vkn) != null ? "true" : "false")));
            case "GetUserAliasses":
                return store.FindTaxpayer(vkn) is { } tp
                    ? Result(action, true, "", new XElement(Tns + "Value",
                        tp.Aliases.Select(a => new XElement(Tns + "Alias", new XAttribute("Alias", a)))))
                    : Result(action, false, $"{vkn} e-Fatura mükellefi değil.");
            default:
                return Send(store, body);
        }
    }

    static IResult Send(StubStore store, XElement body)
    {
        var infos = body.Element(Tns + "invoices")?.Elements(Tns + "InvoiceInfo").ToList() ?? [];
        if (infos.Count == 0) return Result("SendInvoice", false, "Gönderilecek fatura yok.");
        var values = new List<XElement>();
        foreach (var info in infos)
        {
            // Matched by local name: the provider moves the UBL content into an Invoice element of its own.
            var invoice = info.Elements().FirstOrDefault(e => e.Name.LocalName == "Invoice");
            if (invoice == null) return Result("SendInvoice", false, "InvoiceInfo içinde Invoice yok.");
            var archive = info.Element(Tns + "Scenario")?.Value == "eArchive";
            var receiver = (string?)info.Element(Tns + "TargetCustomer")?.Attribute("VknTckn");
            if (store.Accept(store.UyumsoftInvoices, invoice, archive, receiver) is { } error)
                return Result("SendInvoice", false, error);
            values.Add(new XElement(Tns + "Value",
                new XAttribute("Id", invoice.Element(StubStore.Cbc + "UUID")!.Value.Trim()),
                new XAttribute("Number", invoice.Element(StubStore.Cbc + "ID")!.Value.Trim()),
                new XAttribute("LocalId", (string?)info.Attribute("LocalDocumentId") ?? "")));
        }
        return Result("SendInvoice", true, "", values);
    }

    static IResult Result(string action, bool ok, string message, params object[] content) =>
        Envelope(200, new XElement(Tns + (action + "Response"),
            new XElement(Tns + (action + "Result"),
                new XAttribute("IsSucceded", ok ? "true" : "false"), new XAttribute("Message", message), content)));

    static IResult Fault(string text) =>
        Envelope(500, new XElement(Soap + "Fault",
            new XElement("faultcode", "s:Client"), new XElement("faultstring", text)));

    static IResult Envelope(int status, XElement content) => Results.Text(
        new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", content))
            .ToString(SaveOptions.DisableFormatting),
        "text/xml; charset=utf-8", System.Text.Encoding.UTF8, status);
}
