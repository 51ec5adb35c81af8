/*
 * Drives the e-document service end to end. Invoices are saved through DocumentService, turned
 * into UBL XML or an HTML preview, and sent through one of two providers chosen by
 * AppSettings.Provider, both of which talk to a stub server shared by the class fixture. The
 * stub's store records what arrived, keyed by each document's Ettn parsed as a Guid. Tests can
 * therefore check both the result returned to the caller and the XML the provider received.
 * Settings are static, so each test sets the ones it needs before saving or sending, then reads
 * the EStatus and EMessage written back to the document.
 */
using System.Xml.Linq;
using Xunit;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.Stubs;

namespace BelvoRo.Tests;

public class EDocumentTests : TestDb, IClassFixture<StubFixture>
{
    /// <summary>
    /// UBL 2 aggregate and basic component namespaces, used to read elements of the generated
    /// invoice XML.
    /// </summary>
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    /// <summary>
    /// The alias the stub reports for the registered tax number; parties marked for e-invoicing are
    /// given the same value.
    /// </summary>
    const string Alias = "urn:mail:defaultpk@ornekgida.com.tr";

    readonly string _url;
    readonly StubStore _store;

    /// <summary>
    /// xUnit builds a new instance for each test, so the company title and tax number are reset
    /// here before every test, undoing any change an earlier test made.
    /// </summary>
    public EDocumentTests(StubFixture stub)
    {
        _url = stub.App.BaseAddress();
        _store = stub.App.Store();
        AppSettings.CompanyTitle = "Belvo Gıda Ltd. Şti.";
        AppSettings.CompanyTaxNo = "1111111111";
    }

    /// <summary>
    /// One provider name gets a sub path of the stub's base address and the other uses the base
    /// address as is. Only the password varies between tests, and a wrong one drives the refusal
    /// paths.
    /// </summary>
    void UseProvider(string provider, string password = "Belvo.1234")
    {
        AppSettings.Provider = provider;
        AppSettings.ServiceUrl = provider == "Uyumsoft" ? _url + "/uyumsoft" : _url;
        AppSettings.Username = "belvoro";
        AppSettings.Password = password;
        AppSettings.TenantId = "1001";
        AppSettings.TestMode = true;
    }

    /// <summary>
    /// With eInvoice the party is marked as registered and given the alias; otherwise it has no
    /// alias.
    /// </summary>
    static Party NewParty(string taxNo = "1234567890", bool eInvoice = false, PartyKind kind = PartyKind.Musteri)
    {
        var p = new Party { Title = "Örnek Müşteri A.Ş.", TaxNo = taxNo, Kind = kind, City = "İstanbul",
                            IsEInvoice = eInvoice, EInvoiceAlias = eInvoice ? Alias : null };
        Repo.Save(p);
        return p;
    }

    /// <summary>12 kg at 10 with 5 % discount and 10 % VAT: 114.00 + 11.40 = 125.40, saved as DocumentEditor saves it.</summary>
    static Document SaveInvoice(Party party, string? profile = null, DocType type = DocType.SatisFatura)
    {
        var product = new Product { Name = "Domates", UnitId = 2, VatRate = 10, SalePrice = 10, Origin = "de" };
        Repo.Save(product, [], []);
        var d = DocumentService.New(type);
        d.PartyId = party.Id;
        // A profile set after New needs a fresh number from that profile's series, because New
        // numbered the document for its default profile.
        if (profile != null) { d.Profile = profile; d.No = DocumentService.NextNo(type, profile); }
        // Asks for the default template with argument 1 for EARSIVFATURA and 0 for anything else;
        // the id stays null when no default is returned.
        d.XsltId = Repo.DefaultXslt(d.Profile == "EARSIVFATURA" ? 1 : 0)?.Id;
        DocumentService.Save(d, [new DocumentLine { ProductId = product.Id, Description = "Domates", Quantity = 12, UnitId = 2,
                                                    UnitPrice = 10, VatRate = 10, DiscountRate = 5 }]);
        return d;
    }

    static Document Reload(Document d) => DocumentService.Load(d.Id).Doc;

    [Fact]
    public void EDocument_UblOfSavedSalesInvoice()
    {
        var inv = SaveInvoice(NewParty());

        // BuildUbl reads the saved document by id and returns the XML as a string.
        var ubl = XElement.Parse(EInvoiceService.BuildUbl(inv.Id));

        Assert.Equal(inv.No, ubl.Element(Cbc + "ID")!.Value);
        Assert.StartsWith("MKA" + DateTime.Today.Year, inv.No);
        Assert.Equal("EARSIVFATURA", ubl.Element(Cbc + "ProfileID")!.Value);
        Assert.Equal(inv.Ettn, ubl.Element(Cbc + "UUID")!.Value);
        var total = ubl.Element(Cac + "LegalMonetaryTotal")!;
        // The five amounts are compared by position, so the order of the children under
        // LegalMonetaryTotal matters. 114.00 is net after discount, 6.00 the discount and 125.40
        // the payable total, all with a dot and two decimals.
        Assert.Equal(["114.00", "114.00", "125.40", "6.00", "125.40"], total.Elements().Select(e => e.Value));
        var tax = ubl.Element(Cac + "TaxTotal")!;
        Assert.Equal("11.40", tax.Element(Cbc + "TaxAmount")!.Value);
        // A single VAT rate gives exactly one subtotal: 10 % of 114.00.
        var sub = Assert.Single(tax.Elements(Cac + "TaxSubtotal"));
        Assert.Equal(("114.00", "11.40", "10"), (sub.Element(Cbc + "TaxableAmount")!.Value, sub.Element(Cbc + "TaxAmount")!.Value, sub.Element(Cbc + "Percent")!.Value));
        var line = Assert.Single(ubl.Elements(Cac + "InvoiceLine"));
        var qty = line.Element(Cbc + "InvoicedQuantity")!;
        // Unit 2 is written with unit code KGM, and the quantity has no decimals.
        Assert.Equal(("KGM", "12"), ((string)qty.Attribute("unitCode")!, qty.Value));
        // The 5 % line discount appears as a factor of 0.05.
        Assert.Equal("0.05", line.Element(Cac + "AllowanceCharge")!.Element(Cbc + "MultiplierFactorNumeric")!.Value);
        var origin = line.Element(Cac + "Item")!.Element(Cac + "OriginCountry")!;
        // The product's lower-case origin becomes the upper-case code together with a country
        // name.
        Assert.Equal(("DE", "Almanya"), (origin.Element(Cbc + "IdentificationCode")!.Value, origin.Element(Cbc + "Name")!.Value));
        // The first ID under each party is its tax number: the supplier's comes from AppSettings,
        // the customer's from the party.
        Assert.Equal("1111111111", ubl.Element(Cac + "AccountingSupplierParty")!.Descendants(Cbc + "ID").First().Value);
        Assert.Equal("1234567890", ubl.Element(Cac + "AccountingCustomerParty")!.Descendants(Cbc + "ID").First().Value);
    }

    [Fact]
    public void EDocument_PreviewShowsBuyerAndTurkishAmounts()
    {
        var inv = SaveInvoice(NewParty());

        // The preview must show the amounts with a comma as decimal separator, never in the dot
        // form used in the XML.
        var html = EInvoiceService.PreviewHtml(inv.Id);

        Assert.Contains("Örnek Müşteri A.Ş.", html);
        Assert.Contains("Belvo Gıda Ltd. Şti.", html);
        Assert.Contains(inv.No, html);
        Assert.Contains("125,40", html);
        Assert.Contains("11,40", html);
        Assert.DoesNotContain("125.40", html);
    }

    [Fact]
    public async Task EDocument_SendThroughUyumsoft()
    {
        UseProvider("Uyumsoft");
        // A TICARIFATURA invoice to a party marked for e-invoicing.
        var inv = SaveInvoice(NewParty(eInvoice: true), "TICARIFATURA");

        var res = await EInvoiceService.SendAsync(inv.Id);

        Assert.True(res.Success, res.Message);
        Assert.Equal("Fatura Uyumsoft'a iletildi.", res.Message);
        // The remote id reported back is the document's Ettn.
        Assert.Equal(inv.Ettn, res.RemoteId);
        var saved = Reload(inv);
        // On success the status becomes Gonderildi and the provider's message is stored on the
        // document.
        Assert.Equal((EStatus.Gonderildi, res.Message), (saved.EStatus, saved.EMessage));
        // The stub received this very invoice: same number, profile and payable total.
        var received = _store.UyumsoftInvoices[Guid.Parse(inv.Ettn!)];
        Assert.Equal((inv.No, "TICARIFATURA"), (received.Element(Cbc + "ID")!.Value, received.Element(Cbc + "ProfileID")!.Value));
        Assert.Equal("125.40", received.Element(Cac + "LegalMonetaryTotal")!.Element(Cbc + "PayableAmount")!.Value);
    }

    [Fact]
    public async Task EDocument_SendThroughMysoft()
    {
        UseProvider("Mysoft");
        // An 11-digit tax number and the default EARSIVFATURA profile.
        var inv = SaveInvoice(NewParty("12345678901"));

        var res = await EInvoiceService.SendAsync(inv.Id);

        Assert.True(res.Success, res.Message);
        Assert.Equal("Fatura kuyruğa alındı. ETTN: " + inv.Ettn, res.Message);
        var saved = Reload(inv);
        Assert.Equal((EStatus.Gonderildi, res.Message), (saved.EStatus, saved.EMessage));
        var received = _store.MysoftInvoices[Guid.Parse(inv.Ettn!)];
        Assert.Equal((inv.No, "EARSIVFATURA"), (received.Element(Cbc + "ID")!.Value, received.Element(Cbc + "ProfileID")!.Value));
    }

    [Fact]
    public async Task EDocument_RefusedSendEndsInError()
    {
        // With a wrong password SendAsync does not throw. It returns a failure, stores Hata with
        // the same message, and nothing reaches the stub.
        UseProvider("Uyumsoft", "yanlis");
        var inv = SaveInvoice(NewParty());

        var res = await EInvoiceService.SendAsync(inv.Id);

        Assert.False(res.Success);
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", res.Message);
        Assert.Equal((EStatus.Hata, res.Message), (Reload(inv).EStatus, Reload(inv).EMessage));
        Assert.False(_store.UyumsoftInvoices.ContainsKey(Guid.Parse(inv.Ettn!)));

        UseProvider("Mysoft", "yanlis");
        // The second provider behaves differently: its connection test throws on a refused login,
        // while SendAsync still turns that into a failed result whose message starts with the
        // login error and status code.
        await Assert.ThrowsAsync<InvalidOperationException>(() => EInvoiceService.Provider.TestAsync());
        var inv2 = SaveInvoice(NewParty());
        var res2 = await EInvoiceService.SendAsync(inv2.Id);

        Assert.False(res2.Success);
        Assert.StartsWith("Mysoft oturum açılamadı (400)", res2.Message);
        Assert.Equal((EStatus.Hata, res2.Message), (Reload(inv2).EStatus, Reload(inv2).EMessage));
        Assert.False(_store.MysoftInvoices.ContainsKey(Guid.Parse(inv2.Ettn!)));
    }

    [Fact]
    public async Task EDocument_ConnectionTestOfEachProvider()
    {
        UseProvider("Uyumsoft");
        // The first provider reports a refused login as an unsuccessful result. The second throws
        // InvalidOperationException carrying the server's error text, and it also throws when only
        // the tenant id is wrong.
        var ok = await EInvoiceService.Provider.TestAsync();
        Assert.Equal((true, "Bağlantı başarılı."), (ok.Success, ok.Message));
        UseProvider("Uyumsoft", "yanlis");
        var refused = await EInvoiceService.Provider.TestAsync();
        Assert.Equal((false, "Kullanıcı adı veya şifre hatalı."), (refused.Success, refused.Message));

        UseProvider("Mysoft");
        var mok = await EInvoiceService.Provider.TestAsync();
        Assert.Equal((true, "Mysoft oturumu açıldı."), (mok.Success, mok.Message));
        UseProvider("Mysoft", "yanlis");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => EInvoiceService.Provider.TestAsync());
        Assert.Contains("invalid_grant", ex.Message);
        UseProvider("Mysoft");
        AppSettings.TenantId = "2002";
        await Assert.ThrowsAsync<InvalidOperationException>(() => EInvoiceService.Provider.TestAsync());
    }

    [Fact]
    public async Task EDocument_UyumsoftTaxpayerQuery()
    {
        UseProvider("Uyumsoft");
        var provider = EInvoiceService.Provider;

        // QueryUserAsync returns whether the tax number is registered and, if it is, its alias; an
        // unknown number yields false and null.
        Assert.Equal((true, Alias), await provider.QueryUserAsync("1234567890"));
        Assert.Equal((false, (string?)null), await provider.QueryUserAsync("5555555555"));
    }

    [Fact]
    public async Task EDocument_ValidationRefusalsGuardTheSend()
    {
        UseProvider("Uyumsoft");
        // Each refusal is decided before anything is sent: the result carries the message, EStatus
        // stays Yok and the stub holds nothing under the Ettn.
        async Task Refused(Document d, string message)
        {
            var res = await EInvoiceService.SendAsync(d.Id);
            Assert.Equal((false, message), (res.Success, res.Message));
            Assert.Equal(EStatus.Yok, Reload(d).EStatus);
            Assert.False(_store.UyumsoftInvoices.ContainsKey(Guid.Parse(d.Ettn!)));
        }

        // The party is saved before the tax number is blanked, and the number is restored right
        // after, so only the first case fails on company details.
        var registered = NewParty(eInvoice: true);
        // A tax number made only of whitespace counts as missing.
        AppSettings.CompanyTaxNo = " ";
        await Refused(SaveInvoice(registered, "TICARIFATURA"), "Ayarlar > Firma Bilgileri bölümünde unvan ve VKN/TCKN girilmelidir.");
        AppSettings.CompanyTaxNo = "1111111111";

        // KAGIT documents, purchase invoices and a TEMELFATURA to a party not marked for
        // e-invoicing are each refused with their own message.
        await Refused(SaveInvoice(registered, "KAGIT"), "Kağıt fatura senaryosundaki belgeler entegratöre gönderilmez.");
        await Refused(SaveInvoice(NewParty(kind: PartyKind.Tedarikci), "TEMELFATURA", DocType.AlisFatura),
            "Gelen faturalar entegratöre gönderilmez.");
        await Refused(SaveInvoice(NewParty("9876543210"), "TEMELFATURA"),
            "Cari e-Fatura mükellefi olarak işaretli değil. e-Arşiv senaryosunu kullanın ya da cari kartında e-Fatura mükellefi seçeneğini açın.");
    }
}
