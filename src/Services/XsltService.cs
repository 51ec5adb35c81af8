/*
 * Turns UBL invoice XML into HTML with an XSLT stylesheet, seeds the template store from one
 * embedded stylesheet, checks whether a stylesheet compiles, and builds a sample invoice to
 * render. Transform compiles the stylesheet anew on every call, and SampleUbl feeds its document
 * and lines through DocumentService.Recalculate before UblBuilder.Build.
 */
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using BelvoRo.Data;

namespace BelvoRo.Services;

/// <summary>
/// UBL XML + seçilen XSLT şablonu → HTML transform. İlk çalıştırmada varsayılan şablon (fatura +
/// e-arşiv) DB'ye tohumlanır.
/// </summary>
public static class XsltService
{
    public static string DefaultContent()
    {
        using var s = typeof(XsltService).Assembly.GetManifestResourceStream("BelvoRo.Assets.default.xslt")!;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    public static void EnsureDefaults()
    {
        // Seeding happens only when the store holds no templates at all, so deleting just one
        // default does not bring it back.
        if (Repo.Xslts().Count > 0) return;
        var c = DefaultContent();
        // Both defaults share the same embedded content and differ only in name and Kind.
        Repo.Save(new XsltTemplate { Name = "BelvoRo Standart (e-Fatura)", Kind = 0, Content = c, IsDefault = true });
        Repo.Save(new XsltTemplate { Name = "BelvoRo Standart (e-Arşiv)", Kind = 1, Content = c, IsDefault = true });
    }

    /// <summary>UBL-TR XML + XSLT → HTML dizgisi.</summary>
    public static string Transform(string ublXml, string xslt)
    {
        var t = new XslCompiledTransform();
        // DTDs in the stylesheet are ignored, XsltSettings.Default leaves document() and embedded
        // script off, and the resolver lets xsl:import and xsl:include load their targets.
        using (var rs = XmlReader.Create(new StringReader(xslt),
                          new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
            t.Load(rs, XsltSettings.Default, new XmlUrlResolver());
        using var xr = XmlReader.Create(new StringReader(ublXml));
        using var sw = new StringWriter();
        // A null argument list means any stylesheet parameters keep their default values.
        t.Transform(xr, null, sw);
        return sw.ToString();
    }

    /// <summary>Şablon stilsheet olarak derlenebiliyor mu? Derlenemiyorsa hata mesajını döndürür.</summary>
    public static string? Validate(string xslt)
    {
        // Returns null when the stylesheet compiles; default reader settings prohibit DTDs, so a
        // stylesheet with a DOCTYPE yields an error message here.
        try { var t = new XslCompiledTransform(); using var r = XmlReader.Create(new StringReader(xslt)); t.Load(r); return null; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>Küçük, yalnızca demo amaçlı bir UBL örneği.</summary>
    public static string SampleUbl()
    {
        // A fresh GUID for Ettn makes each sample differ from the last.
        var d = new Document
        {
            DocType = DocType.SatisFatura, No = "MKF2026000000001", Profile = "TICARIFATURA", InvoiceTypeCode = "SATIS",
            Ettn = Guid.NewGuid().ToString().ToUpperInvariant(), Note = "Örnek fatura notu",
            DespatchNo = "GI2026000000012",
        };
        var lines = new List<DocumentLine>
        {
            new() { Description = "Örnek Ürün A", Quantity = 2m, UnitPrice = 150m, VatRate = 20m, UnitCode = "C62" },
            new() { Description = "Örnek Hizmet B", Quantity = 1m, UnitPrice = 1000m, DiscountRate = 10m, VatRate = 20m, UnitCode = "HUR" },
            new() { Description = "Örnek Ürün C (kg)", Quantity = 3.5m, UnitPrice = 80m, VatRate = 10m, UnitCode = "KGM" },
        };
        DocumentService.Recalculate(d, lines);
        var p = new Party { Title = "Örnek Müşteri A.Ş.", TaxNo = "1234567890", TaxOffice = "Kadıköy",
                            Address = "Örnek Mah. Deneme Sok. No:1", District = "Kadıköy",
                            City = "İstanbul", Phone = "0216 000 00 00", Email = "info@ornek.example" };
        return UblBuilder.Build(d, lines, p, null);
    }
}
