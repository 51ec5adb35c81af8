/*
 * Builds a UBL-TR 2.1 invoice as an XML string from a document, its lines and a customer party.
 * Build adds everything to one root element: header fields, references, signature, supplier and
 * customer parties, payment, tax and monetary totals, and finally one InvoiceLine per line. The
 * document's Profile decides which customer blocks are written. Helpers TaxSubtotal, CompanyParty,
 * PartyElement and Address build reusable sub-trees, reading company data from AppSettings and
 * product data from Repo. AmountInWords and NumberToWords turn the grand total into Turkish words
 * for a note.
 */
using System.IO;
using System.Text;
using System.Xml.Linq;
using BelvoRo.Data;

namespace BelvoRo.Services;

/// <summary>Faturayı/e-Arşivi UBL-TR 2.1 XML'e çevirir (GİB uyumlu).</summary>
public static class UblBuilder
{
    /// <summary>
    /// Every element name is one of these namespaces plus a local name. The xmlns attributes on the
    /// root bind them to the cac, cbc and ext prefixes in the output.
    /// </summary>
    static readonly XNamespace Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    static readonly XNamespace Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    /// <summary>
    /// All numbers are formatted with this culture so decimals always use '.'. Under a Turkish
    /// culture, 12.5 would otherwise be written as "12,5".
    /// </summary>
    static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    // İhracat faturalarında alıcı olarak yazılan gümrük idaresi bilgileri
    private const string CustomsVkn = "1460415308";
    private const string CustomsTitle = "Gümrük ve Ticaret Bakanlığı Gümrükler Genel Müdürlüğü- Bilgi İşlem Dairesi Başkanlığı";


    /// <summary>
    /// Each entry in lines becomes one InvoiceLine, numbered from 1 in list order. party fills the
    /// customer blocks. A non-blank xsltContent is embedded as a base64 attachment.
    /// </summary>
    public static string Build(Document doc, List<DocumentLine> lines, Party party, string? xsltContent)
    {
        var cur = doc.Currency;
        // At most one of these flags is true, because each compares Profile with a different
        // literal. Any other profile takes the plain customer branch.
        var isExport = doc.Profile == "IHRACAT";
        var isPassenger = doc.Profile == "YOLCUBERABERFATURA";
        var isEArchive = doc.Profile == "EARSIVFATURA";

        // Local helper that captures cur, so every amount carries the document currency and two
        // decimals. For example, 1234.5 in USD becomes currencyID="USD" with the text 1234.50.
        XElement Amt(string name, decimal v) => new(Cbc + name, new XAttribute("currencyID", cur), v.ToString("0.00", Invariant));

        // Children are added in a fixed order that follows the UBL element sequence, so moving an
        // Add changes the output order. IssueDate comes from doc.Date, but IssueTime is taken from
        // the clock at build time.
        var root = new XElement(Inv + "Invoice",
            new XAttribute(XNamespace.Xmlns + "cac", Cac),
            new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XAttribute(XNamespace.Xmlns + "ext", Ext),
            // UBL-TR zorunlu: bos UBLExtensions (imzanin icerigi paketlenirken eklenir)
            new XElement(Ext + "UBLExtensions",
                new XElement(Ext + "UBLExtension",
                    new XElement(Ext + "ExtensionContent"))),
            Basic("UBLVersionID", "2.1"),
            Basic("CustomizationID", "TR1.2"),
            Basic("ProfileID", doc.Profile),
            Basic("ID", doc.No),
            Basic("CopyIndicator", "false"),
            Basic("UUID", doc.Ettn),
            Basic("IssueDate", doc.Date.ToString("yyyy-MM-dd")),
            Basic("IssueTime", DateTime.Now.ToString("HH:mm:ss")),
            Basic("InvoiceTypeCode", doc.InvoiceTypeCode));
        if (!string.IsNullOrWhiteSpace(doc.Note))
            root.Add(Basic("Note", doc.Note!));
        // This note is always written, even when the total is zero ("Sıfır"). A user note, if
        // present, comes before it.
        root.Add(Basic("Note", "Yalnız: " + AmountInWords(doc.GrandTotal, cur)));
        // The export-registration note needs both the matching type code and a non-blank
        // registration number.
        if (doc.InvoiceTypeCode == "IHRACKAYITLI" && !string.IsNullOrWhiteSpace(doc.ExportRegNo))
            root.Add(Basic("Note", "İhraç kayıtlı satış — Belge No: " + doc.ExportRegNo));
        root.Add(Basic("DocumentCurrencyCode", cur));
        // PricingCurrencyCode here and PricingExchangeRate below are added only for non-TRY
        // documents.
        if (cur != "TRY") root.Add(Basic("PricingCurrencyCode", cur));
        // The count covers every line passed in, which matches the number of InvoiceLine elements
        // written at the end.
        root.Add(Basic("LineCountNumeric", lines.Count));

        if (!string.IsNullOrWhiteSpace(doc.OrderNo))
            root.Add(new XElement(Cac + "OrderReference", Basic("ID", doc.OrderNo), Basic("IssueDate", doc.Date.ToString("yyyy-MM-dd"))));
        if (!string.IsNullOrWhiteSpace(doc.DespatchNo))
            root.Add(new XElement(Cac + "DespatchDocumentReference", Basic("ID", doc.DespatchNo), Basic("IssueDate", (doc.DespatchDate ?? doc.Date).ToString("yyyy-MM-dd"))));

        // XSLT (e‑fatura / e‑arşiv standart stil şablonu)
        if (!string.IsNullOrWhiteSpace(xsltContent))
        {
            // The attachment reuses the ETTN as its ID and is named after the document number. The
            // XSLT text is UTF-8 encoded before base64.
            root.Add(new XElement(Cac + "AdditionalDocumentReference",
                Basic("ID", doc.Ettn),
                Basic("IssueDate", doc.Date.ToString("yyyy-MM-dd")),
                Basic("DocumentType", "XSLT"),
                new XElement(Cac + "Attachment",
                    new XElement(Cbc + "EmbeddedDocumentBinaryObject",
                        new XAttribute("characterSetCode", "UTF-8"), new XAttribute("encodingCode", "Base64"),
                        new XAttribute("filename", doc.No + ".xslt"), new XAttribute("mimeCode", "application/xml"),
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(xsltContent))))));
        }

        if (isEArchive) // e‑Arşiv: Elektronik Gönderimli Tip
            root.Add(new XElement(Cac + "AdditionalDocumentReference", Basic("ID", "ELEKTRONIK"),
                Basic("IssueDate", doc.Date.ToString("yyyy-MM-dd")), Basic("DocumentTypeCode", "SendingType")));

        // The trimmed company tax number is both the signature ID and the signatory's
        // identification. Its length picks TCKN or VKN through Scheme.
        var taxNo = AppSettings.CompanyTaxNo.Trim();
        root.Add(new XElement(Cac + "Signature",
            new XElement(Cbc + "ID", new XAttribute("schemeID", "VKN_TCKN"), taxNo),
            new XElement(Cac + "SignatoryParty",
                new XElement(Cac + "PartyIdentification",
                    new XElement(Cbc + "ID", new XAttribute("schemeID", Scheme(taxNo)), taxNo))),
            new XElement(Cac + "DigitalSignatureAttachment",
                new XElement(Cac + "ExternalReference",
                    new XElement(Cbc + "URI", "#Signature")))));

        root.Add(new XElement(Cac + "AccountingSupplierParty", CompanyParty()));
        // For export, the accounting customer is the fixed customs authority and the real buyer
        // goes into BuyerCustomerParty. A missing buyer tax number becomes an empty CompanyID.
        if (isExport)
        {
            // İhracat faturası: Alıcı gümrük idaresi (Ulus Ankara)
            root.Add(new XElement(Cac + "AccountingCustomerParty",
                new XElement(Cac + "Party",
                    new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", "VKN"), CustomsVkn)),
                    new XElement(Cac + "PartyName", new XElement(Cbc + "Name", CustomsTitle)),
                    new XElement(Cac + "PostalAddress",
                        new XElement(Cbc + "CitySubdivisionName", "Ulus"), new XElement(Cbc + "CityName", "Ankara"),
                        new XElement(Cac + "Country", new XElement(Cbc + "Name", "Türkiye"))))));

            root.Add(new XElement(Cac + "BuyerCustomerParty",
                new XElement(Cac + "Party",
                    new XElement(Cac + "PartyName", new XElement(Cbc + "Name", party.Title)),
                    Address(party),
                    new XElement(Cac + "PartyLegalEntity",
                        new XElement(Cbc + "RegistrationName", party.Title), new XElement(Cbc + "CompanyID", party.TaxNo ?? "")))));
        }
        else if (isPassenger) // Yolcu Beraberi: Alıcı Gerçek Kişi Yolcu
        {
            // Passenger invoices write the party twice: once as the accounting customer and once
            // as a Person buyer. The Person block carries nationality and passport data from the
            // document. A missing first name falls back to the party Title.
            root.Add(new XElement(Cac + "AccountingCustomerParty", PartyElement(party)));
            root.Add(new XElement(Cac + "BuyerCustomerParty",
                new XElement(Cac + "Party",
                    Address(party),
                    new XElement(Cac + "Person",
                        new XElement(Cbc + "FirstName", party.FirstName ?? party.Title), new XElement(Cbc + "FamilyName", party.LastName ?? ""),
                        new XElement(Cbc + "NationalityID", doc.BuyerNationality ?? ""),
                        new XElement(Cac + "IdentityDocumentReference", new XElement(Cbc + "ID", doc.BuyerPassportNo ?? ""), Basic("IssueDate", doc.Date.ToString("yyyy-MM-dd")))))));
        }
        else
        {
            root.Add(new XElement(Cac + "AccountingCustomerParty", PartyElement(party)));
        }

        // Payment means are written only when a company IBAN is configured. Spaces are stripped
        // from the IBAN. A null due date produces null content, which XElement ignores, so no
        // PaymentDueDate element appears.
        if (!string.IsNullOrWhiteSpace(AppSettings.CompanyIban))
            root.Add(new XElement(Cac + "PaymentMeans", Basic("PaymentMeansCode", "42"), doc.DueDate is null ? null : Basic("PaymentDueDate", doc.DueDate!.Value.ToString("yyyy-MM-dd")),
                new XElement(Cac + "PayeeFinancialAccount", new XElement(Cbc + "ID", AppSettings.CompanyIban.Replace(" ", "")), new XElement(Cbc + "CurrencyCode", cur))));

        if (cur != "TRY")
            root.Add(new XElement(Cac + "PricingExchangeRate",
                new XElement(Cbc + "SourceCurrencyCode", cur), new XElement(Cbc + "TargetCurrencyCode", "TRY"),
                new XElement(Cbc + "CalculationRate", doc.ExchangeRate.ToString("0.0000", Invariant))));

        // The header tax amount comes from the document's VAT total. The subtotals below are
        // recomputed from the lines.
        var taxTotal = new XElement(Cac + "TaxTotal", Amt("TaxAmount", doc.VatTotal));
        // Lines are grouped by VAT rate in ascending order. For example, lines at 20, 10 and 20
        // give two subtotals, 10 and then 20, each summing net and VAT amounts.
        foreach (var g in lines.GroupBy(l => l.VatRate).OrderBy(g => g.Key))
            taxTotal.Add(TaxSubtotal(g.Sum(l => l.NetAmount), g.Sum(l => l.VatAmount), g.Key, doc, Amt));
        root.Add(taxTotal);

        // The line-extension and tax-exclusive amounts are both the subtotal minus discounts. For
        // example, a subtotal of 1000 with a discount of 100 gives 900 for both.
        root.Add(new XElement(Cac + "LegalMonetaryTotal",
            Amt("LineExtensionAmount", doc.SubTotal - doc.DiscountTotal),
            Amt("TaxExclusiveAmount", doc.SubTotal - doc.DiscountTotal),
            Amt("TaxInclusiveAmount", doc.GrandTotal),
            Amt("AllowanceTotalAmount", doc.DiscountTotal),
            Amt("PayableAmount", doc.GrandTotal)));

        int i = 1;
        foreach (var l in lines)
        {
            // The product is looked up only when the line has a ProductId. Without one, p is null
            // and every product-based field below either falls back to "" or is left out.
            var p = l.ProductId is long pid ? Repo.Product(pid) : null;
            var xl = new XElement(Cac + "InvoiceLine",
                Basic("ID", i++),
                new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", l.UnitCode ?? "C62"), l.Quantity.ToString("0.####", Invariant)),
                Amt("LineExtensionAmount", l.NetAmount));
            // Export lines get delivery data. The customs item ID comes from the product's Gtip,
            // or "" when there is no product or no Gtip.
            if (isExport)
                xl.Add(new XElement(Cac + "Delivery",
                    new XElement(Cac + "DeliveryTerms", new XElement(Cbc + "ID", new XAttribute("schemeID", "INCOTERMS"), "EXW")),
                    new XElement(Cac + "Shipment", Basic("ID", ""), new XElement(Cac + "GoodsItem", Basic("RequiredCustomsID", p?.Gtip ?? "")), new XElement(Cac + "ShipmentStage", Basic("TransportModeCode", "3")))));
            // A line discount is written only for a positive rate, given as a fraction. For
            // example, a rate of 15 becomes MultiplierFactorNumeric 0.15, with the line amount as
            // the base.
            if (l.DiscountRate > 0)
                xl.Add(new XElement(Cac + "AllowanceCharge",
                    Basic("ChargeIndicator", "false"), Basic("MultiplierFactorNumeric", (l.DiscountRate / 100).ToString("0.####", Invariant)),
                    Amt("Amount", l.DiscountAmount), Amt("BaseAmount", l.LineAmount)));

            // Each line repeats the tax structure for its own rate through the same TaxSubtotal
            // used for the header.
            xl.Add(new XElement(Cac + "TaxTotal", Amt("TaxAmount", l.VatAmount),
                TaxSubtotal(l.NetAmount, l.VatAmount, l.VatRate, doc, Amt)));

            // The item name prefers the line description, then the product name, then "".
            var item = new XElement(Cac + "Item", Basic("Name", l.Description ?? p?.Name ?? ""));
            if (!string.IsNullOrWhiteSpace(p?.Brand)) item.Add(Basic("BrandName", p!.Brand!));
            if (!string.IsNullOrWhiteSpace(p?.Code)) item.Add(new XElement(Cac + "SellersItemIdentification", Basic("ID", p!.Code)));
            if (!string.IsNullOrWhiteSpace(p?.Origin))
            {
                // The origin is trimmed and upper-cased before it is used as the code and passed
                // to the country-name lookup.
                var oc = p!.Origin!.Trim().ToUpperInvariant();
                item.Add(new XElement(Cac + "OriginCountry", Basic("IdentificationCode", oc), Basic("Name", Lookups.CountryName(oc))));
            }
            xl.Add(item);
            xl.Add(new XElement(Cac + "Price", Amt("PriceAmount", l.UnitPrice)));
            root.Add(xl);
        }

        // Passing null as the standalone value leaves the standalone attribute out of the
        // declaration.
        var xmlDoc = new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
        using var w = new Utf8StringWriter();
        xmlDoc.Save(w);
        return w.ToString();
    }

    /// <summary>
    /// StringWriter reports UTF-16 by default, and XDocument.Save writes the writer's encoding into
    /// the declaration. Overriding it makes the declaration say UTF-8.
    /// </summary>
    sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }

    /// <summary>
    /// amt is passed in so amounts use the caller's currency. Only a zero rate adds exemption
    /// elements, ahead of the tax scheme inside TaxCategory.
    /// </summary>
    static XElement TaxSubtotal(decimal taxable, decimal tax, decimal rate, Document doc, Func<string, decimal, XElement> amt)
    {
        var cat = new XElement(Cac + "TaxCategory");
        if (rate == 0)
        {
            // When the document gives no exemption code, "351" is used. When it gives no reason,
            // the text after the last '·' of the matching lookup entry is used, or "" if no entry
            // matches.
            var code = string.IsNullOrWhiteSpace(doc.ExemptionCode) ? "351" : doc.ExemptionCode!;
            var reason = !string.IsNullOrWhiteSpace(doc.ExemptionReason)
                ? doc.ExemptionReason!
                : (Lookups.ExemptionCodes.FirstOrDefault(o => (string)o.Value == code)?.Text.Split('·').Last().Trim() ?? "");
            cat.Add(new XElement(Cbc + "TaxExemptionReasonCode", code), new XElement(Cbc + "TaxExemptionReason", reason));
        }
        cat.Add(new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", "KDV"), new XElement(Cbc + "TaxTypeCode", "0015")));
        return new XElement(Cac + "TaxSubtotal",
            amt("TaxableAmount", taxable), amt("TaxAmount", tax),
            new XElement(Cbc + "Percent", rate.ToString("0.##", Invariant)), cat);
    }

    /// <summary>
    /// Only the trimmed length is checked: 11 characters gives TCKN, and any other length,
    /// including empty, gives VKN.
    /// </summary>
    static string Scheme(string no) => no.Trim().Length == 11 ? "TCKN" : "VKN";

    /// <summary>
    /// Optional identifiers (website, MERSIS, trade register) are added only when configured. The
    /// tax ID, name, address, tax office and contact are always written, even when empty.
    /// </summary>
    static XElement CompanyParty()
    {
        var taxNo = AppSettings.CompanyTaxNo.Trim();
        var party = new XElement(Cac + "Party");
        if (!string.IsNullOrWhiteSpace(AppSettings.CompanyWeb))
            party.Add(new XElement(Cbc + "WebsiteURI", AppSettings.CompanyWeb));
        party.Add(new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", Scheme(taxNo)), taxNo)));
        if (!string.IsNullOrWhiteSpace(AppSettings.CompanyMersis))
            party.Add(new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", "MERSISNO"), AppSettings.CompanyMersis)));
        if (!string.IsNullOrWhiteSpace(AppSettings.CompanyTradeRegNo))
            party.Add(new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", "TICARETSICILNO"), AppSettings.CompanyTradeRegNo)));
        party.Add(new XElement(Cac + "PartyName", new XElement(Cbc + "Name", AppSettings.CompanyTitle)));
        party.Add(new XElement(Cac + "PostalAddress",
            new XElement(Cbc + "StreetName", AppSettings.CompanyAddress), new XElement(Cbc + "CitySubdivisionName", AppSettings.CompanyDistrict),
            new XElement(Cbc + "CityName", AppSettings.CompanyCity), new XElement(Cac + "Country", new XElement(Cbc + "Name", "Türkiye"))));
        party.Add(new XElement(Cac + "PartyTaxScheme", new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", AppSettings.CompanyTaxOffice))));
        party.Add(new XElement(Cac + "Contact", new XElement(Cbc + "Telephone", AppSettings.CompanyPhone),
            new XElement(Cbc + "ElectronicMail", AppSettings.CompanyEmail)));

        // An 11-character tax number also adds a Person. The last word of the title becomes the
        // family name and the remaining words the first name, so a three-word title gives two
        // first-name words.
        if (taxNo.Length == 11)
        {
            var parts = AppSettings.CompanyTitle.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            party.Add(new XElement(Cac + "Person",
                new XElement(Cbc + "FirstName", string.Join(' ', parts.SkipLast(1))),
                new XElement(Cbc + "FamilyName", parts.LastOrDefault() ?? "")));
        }
        return party;
    }

    /// <summary>
    /// Missing address fields become empty elements rather than being left out. The country
    /// defaults to Türkiye.
    /// </summary>
    static XElement Address(Party party) => new(Cac + "PostalAddress",
        new XElement(Cbc + "StreetName", party.Address ?? ""), new XElement(Cbc + "CitySubdivisionName", party.District ?? ""),
        new XElement(Cbc + "CityName", party.City ?? ""), new XElement(Cbc + "PostalZone", party.PostalCode ?? ""),
        new XElement(Cac + "Country", new XElement(Cbc + "Name", party.Country ?? "Türkiye")));

    static XElement PartyElement(Party party)
    {
        var taxNo = (party.TaxNo ?? "").Trim();
        // An empty or whitespace tax number is replaced by a fixed 11-character value. This makes
        // Scheme return TCKN, drops the PartyName and adds the Person block.
        if (taxNo.Length == 0) taxNo = "11111111111";
        var p = new XElement(Cac + "Party");
        if (!string.IsNullOrWhiteSpace(party.Web))
            p.Add(new XElement(Cbc + "WebsiteURI", party.Web));
        p.Add(new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", Scheme(taxNo)), taxNo)));
        // PartyName is written only for non-11-character identifiers. Those with 11 characters get
        // a Person block instead.
        if (taxNo.Length != 11) p.Add(new XElement(Cac + "PartyName", new XElement(Cbc + "Name", party.Title)));
        p.Add(Address(party));
        p.Add(new XElement(Cac + "PartyTaxScheme", new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", party.TaxOffice ?? ""))));
        p.Add(new XElement(Cac + "Contact", new XElement(Cbc + "Telephone", party.Phone ?? ""), new XElement(Cbc + "ElectronicMail", party.Email ?? "")));
        if (taxNo.Length == 11)
        {
            var fn = party.FirstName; var ln = party.LastName;
            // The title is split into names only when FirstName is blank. In that case the split
            // also overwrites any LastName that was given.
            if (string.IsNullOrWhiteSpace(fn))
            {
                var parts = party.Title.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                fn = string.Join(' ', parts.SkipLast(1)); ln = parts.LastOrDefault();
            }
            p.Add(new XElement(Cac + "Person", new XElement(Cbc + "FirstName", fn ?? ""), new XElement(Cbc + "FamilyName", ln ?? "")));
        }
        return p;
    }

    /// <summary>Tutarı para birimine göre yazıya çevirir ("Yalnız ..." notu için).</summary>
    public static string AmountInWords(decimal amount, string currency)
    {
        // The integer part is floored and the fraction scaled to hundredths. For example, 1250.75
        // gives tl 1250 and krs 75, so the result is "BinİkiYüzElli TL YetmişBeş Kr".
        long tl = (long)Math.Floor(amount);
        int krs = (int)Math.Round((amount - tl) * 100);
        // Any currency other than USD, EUR or GBP, including TRY, uses TL and Kr.
        var (unit, sub) = currency switch { "USD" => ("ABD Doları", "Sent"), "EUR" => ("Avro", "Sent"), "GBP" => ("Sterlin", "Peni"), _ => ("TL", "Kr") };
        var s = NumberToWords(tl) + " " + unit;
        // A zero fraction adds nothing, so 100.00 TRY is "Yüz TL".
        if (krs > 0) s += " " + NumberToWords(krs) + " " + sub;
        return s;
    }

    static readonly string[] Birler = { "", "Bir", "İki", "Üç", "Dört", "Beş", "Altı", "Yedi", "Sekiz", "Dokuz" };
    static readonly string[] Onlar = { "", "On", "Yirmi", "Otuz", "Kırk", "Elli", "Altmış", "Yetmiş", "Seksen", "Doksan" };
    static readonly string[] Gruplar = { "", "Bin", "Milyon", "Milyar", "Trilyon" };
    /// <summary>
    /// Splits n into groups of three digits from the right and builds each group's words without
    /// spaces, attaching the group's scale word. For example, 2001 gives "İkiBinBir".
    /// </summary>
    static string NumberToWords(long n)
    {
        // Zero is handled up front because the loop never runs for it.
        if (n == 0) return "Sıfır";
        var parts = new List<string>();
        int grp = 0;
        while (n > 0)
        {
            int g = (int)(n % 1000);
            if (g > 0)
            {
                // A hundreds digit of 1 gives plain "Yüz", not "BirYüz". For example, 150 is
                // "YüzElli" and 250 is "İkiYüzElli".
                int yuz = g / 100, onlar = (g / 10) % 10, birler = g % 10;
                string word = (yuz > 1 ? Birler[yuz] : "") + (yuz > 0 ? "Yüz" : "") + Onlar[onlar] + Birler[birler];
                if (grp == 1 && g == 1) word = ""; // "BirBin" yerine "Bin"
                // Groups are inserted at the front because they are read from lowest to highest. A
                // zero group adds nothing, so 1000000 gives only "BirMilyon".
                parts.Insert(0, word + Gruplar[grp]);
            }
            n /= 1000; grp++;
        }
        return string.Concat(parts);
    }

    /// <summary>
    /// Shared helper for cbc elements. It takes object so ints such as the line ID and count can be
    /// passed directly.
    /// </summary>
    internal static XElement Basic(string name, object v) => new(Cbc + name, v);
}
