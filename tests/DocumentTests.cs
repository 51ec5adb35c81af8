/*
 * Exercises the document service against the database that the TestDb base supplies. Each test
 * builds products and parties through Repo, saves documents through DocumentService.New and Save,
 * then checks numbering, totals, stock levels, stock movements and what Load and List return. The
 * helpers share one fixed set of line prices, so a sale of 12 units always comes to 120 gross, 6
 * discount, 114 net, 11.40 VAT and 125.40 in total. A number is asserted as a prefix, the current
 * year and a nine-digit counter. The tests that expect counter 1 depend on the store holding no
 * earlier document of that series.
 */
using Xunit;
using BelvoRo.Data;
using BelvoRo.Services;

namespace BelvoRo.Tests;

public class DocumentTests : TestDb
{
    /// <summary>
    /// Computed once when the class is first used; every expected document number embeds it between
    /// the series prefix and the counter.
    /// </summary>
    static readonly string Year = DateTime.Today.Year.ToString();

    /// <summary>
    /// Creates a product sold at 10 and bought at 4, with 10 % VAT in unit 1, and passes two empty
    /// collections alongside it; the id is read back after Save has assigned it.
    /// </summary>
    static long NewProduct()
    {
        var p = new Product { Name = "Su 0,5 L", UnitId = 1, VatRate = 10, PurchasePrice = 4, SalePrice = 10 };
        Repo.Save(p, [], []);
        return p.Id;
    }

    static long NewParty(PartyKind kind = PartyKind.Musteri)
    {
        var p = new Party { Title = "Örnek Müşteri A.Ş.", Kind = kind };
        Repo.Save(p);
        return p.Id;
    }

    /// <summary>
    /// New supplies the type's defaults, including a number from its series. Save then persists
    /// header and lines together, so the returned document already carries its Id, number and
    /// computed totals, and the tests read these straight off it.
    /// </summary>
    static Document Save(DocType type, long? party, params DocumentLine[] lines)
    {
        var d = DocumentService.New(type);
        d.PartyId = party;
        DocumentService.Save(d, lines.ToList());
        return d;
    }

    /// <summary>
    /// An AcilisFisi with no party and no warehouse set explicitly; the tests show it lands in
    /// warehouse 1, and it is how each test puts stock on hand before selling.
    /// </summary>
    static Document Opening(long product, decimal qty) =>
        Save(DocType.AcilisFisi, null, new DocumentLine { ProductId = product, Quantity = qty, UnitId = 1, UnitPrice = 4 });

    /// <summary>
    /// Worked line: 12 units give 12 × 10 = 120, the 5 % discount is 6, net is 114, VAT at 10 % of
    /// net is 11.40 and the total is 125.40.
    /// </summary>
    static DocumentLine SaleLine(long product, decimal qty) =>
        new() { ProductId = product, Description = "Su 0,5 L", Quantity = qty, UnitId = 1, UnitPrice = 10, VatRate = 10, DiscountRate = 5 };

    [Fact]
    public void Document_OpeningSlipBringsStockIn()
    {
        var p = NewProduct();
        var slip = Opening(p, 100);

        Assert.Equal($"ACX{Year}000000001", slip.No);
        // StockOf without a warehouse sums over all warehouses; with 1 it reads only the default
        // warehouse.
        Assert.Equal(100, Repo.StockOf(p));
        Assert.Equal(100, Repo.StockOf(p, 1));
        // The single product line produces exactly one movement row, which carries the warehouse
        // name rather than its id.
        var move = Assert.Single(Repo.StockMovesOf(p));
        Assert.Equal(("Merkez Depo", 100m), (move.WarehouseName, move.Qty));
    }

    [Fact]
    public void Document_SalesInvoiceWithLineDiscount()
    {
        var p = NewProduct();
        Opening(p, 100);
        var inv = Save(DocType.SatisFatura, NewParty(), SaleLine(p, 12));

        // Save fills in the totals on the in-memory document itself. The discount is taken off
        // before VAT, which is why VAT is 11.40 and not 12.
        Assert.Equal((120m, 6m, 11.40m, 125.40m), (inv.SubTotal, inv.DiscountTotal, inv.VatTotal, inv.GrandTotal));
        // Reloading proves the same totals were persisted, not only set on the object.
        var (doc, lines) = DocumentService.Load(inv.Id);
        Assert.Equal((120m, 6m, 11.40m, 125.40m), (doc.SubTotal, doc.DiscountTotal, doc.VatTotal, doc.GrandTotal));
        // Net (114) and VAT (11.40) are stored per line too, and they match the header because
        // there is a single line.
        Assert.Equal((114m, 11.40m), (lines.Single().NetAmount, lines.Single().VatAmount));
        // 100 from the opening slip minus the 12 sold.
        Assert.Equal(88, Repo.StockOf(p));
        // The test set no profile, so this value comes from New's defaults for a sales invoice,
        // and the MKA prefix goes with it.
        Assert.Equal("EARSIVFATURA", doc.Profile);
        Assert.Equal($"MKA{Year}000000001", doc.No);
    }

    [Fact]
    public void Document_NumbersFollowTheirSeries()
    {
        var p = NewProduct();
        var party = NewParty();
        Save(DocType.SatisFatura, party, SaleLine(p, 1));
        // One invoice has been saved, so the next number New hands out in this series is counter
        // 2.
        Assert.Equal($"MKA{Year}000000002", DocumentService.New(DocType.SatisFatura).No);
        // NextNo with a different profile draws from a separate series with its own prefix and
        // counter.
        Assert.Equal($"MKF{Year}000000001", DocumentService.NextNo(DocType.SatisFatura, "TICARIFATURA"));
        Assert.Equal($"AFX{Year}000000001", DocumentService.New(DocType.AlisFatura).No);

        // A change to the e-archive prefix setting takes effect on the next New. The lower-case
        // value is upper-cased and, as a new prefix, starts again from 1.
        AppSettings.EArchivePrefix = "ab";
        Assert.Equal($"ABX{Year}000000001", DocumentService.New(DocType.SatisFatura).No);
    }

    [Fact]
    public void Document_ResaveRebuildsLinesAndStock()
    {
        var p = NewProduct();
        Opening(p, 100);
        var inv = DocumentService.New(DocType.SatisFatura);
        inv.PartyId = NewParty();
        var lines = new List<DocumentLine> { SaleLine(p, 12) };
        DocumentService.Save(inv, lines);
        lines[0].Quantity = 20;
        // The second Save reuses the same document and list after the quantity is raised from 12
        // to 20.
        DocumentService.Save(inv, lines);

        // 80 = 100 − 20: the earlier movement of 12 was replaced rather than added to, which would
        // have given 68.
        Assert.Equal(80, Repo.StockOf(p));
        // Lines are rebuilt on resave rather than appended, and List does not show the document
        // twice.
        Assert.Single(DocumentService.Load(inv.Id).Lines);
        Assert.Single(DocumentService.List([DocType.SatisFatura], DateTime.Today, DateTime.Today, null));
    }

    [Fact]
    public void Document_TransferMovesStockBetweenWarehouses()
    {
        var p = NewProduct();
        Opening(p, 100);
        var shop = new Warehouse { Name = "Şube" };
        Repo.Save(shop);

        // The transfer takes its source from the document's default warehouse (warehouse 1 here)
        // and its destination from TargetWarehouseId.
        var tr = DocumentService.New(DocType.TransferFisi);
        tr.TargetWarehouseId = shop.Id;
        DocumentService.Save(tr, [new() { ProductId = p, Quantity = 8, UnitId = 1 }]);

        // 8 units leave warehouse 1 and arrive at the new one, so the total across warehouses
        // stays at 100.
        Assert.Equal(92, Repo.StockOf(p, 1));
        Assert.Equal(8, Repo.StockOf(p, shop.Id));
        Assert.Equal(100, Repo.StockOf(p));

        // A missing target and a target equal to the source (1) are both refused.
        foreach (var target in new long?[] { null, 1 })
        {
            var bad = DocumentService.New(DocType.TransferFisi);
            bad.TargetWarehouseId = target;
            Assert.Throws<InvalidOperationException>(() => DocumentService.Save(bad, [new() { ProductId = p, Quantity = 1, UnitId = 1 }]));
        }
        // The refused saves moved no stock.
        Assert.Equal(92, Repo.StockOf(p, 1));
    }

    [Fact]
    public void Document_CountSlipSetsStockToCountedQuantity()
    {
        var p = NewProduct();
        Opening(p, 80);
        var shop = new Warehouse { Name = "Şube" };
        Repo.Save(shop);

        var count = DocumentService.New(DocType.SayimFisi);
        // A count line records the counted quantity alongside SystemQty, the stock the caller read
        // just before. Saving sets stock to the counted figure instead of adding it.
        DocumentService.Save(count, [new() { ProductId = p, Quantity = 75, SystemQty = Repo.StockOf(p, 1), UnitId = 1, UnitPrice = 4, VatRate = 20 }]);

        Assert.Equal(75, Repo.StockOf(p, 1));
        // Prices and VAT on a count line produce no totals.
        Assert.Equal(0, count.GrandTotal);

        var other = DocumentService.New(DocType.SayimFisi);
        // Setting WarehouseId limits the count to that warehouse, so warehouse 1 keeps its 75.
        other.WarehouseId = shop.Id;
        DocumentService.Save(other, [new() { ProductId = p, Quantity = 5, SystemQty = Repo.StockOf(p, shop.Id), UnitId = 1 }]);
        Assert.Equal(5, Repo.StockOf(p, shop.Id));
        Assert.Equal(75, Repo.StockOf(p, 1));
    }

    [Fact]
    public void Document_DespatchConvertedToInvoiceDoesNotMoveStockAgain()
    {
        var p = NewProduct();
        Opening(p, 100);
        var party = NewParty();
        var despatch = Save(DocType.GidenIrsaliye, party, SaleLine(p, 10));
        // The despatch moves stock itself: 100 − 10 = 90.
        Assert.Equal(90, Repo.StockOf(p));

        // Conversion returns an unsaved invoice and its lines. It copies the despatch's party,
        // number and date, sets AffectsStock to false and takes its number from the sales invoice
        // series.
        var (inv, lines) = DocumentService.ConvertDespatchToInvoice(despatch.Id);
        Assert.Equal((DocType.SatisFatura, false, party), (inv.DocType, inv.AffectsStock, inv.PartyId));
        Assert.Equal((despatch.No, despatch.Date), (inv.DespatchNo, inv.DespatchDate));
        Assert.StartsWith("MKA" + Year, inv.No);
        DocumentService.Save(inv, lines);

        var (saved, savedLines) = DocumentService.Load(inv.Id);
        var line = Assert.Single(savedLines);
        // Product, quantity, price, discount and VAT rate are carried over from the despatch line.
        Assert.Equal((p, 10m, 10m, 5m, 10m), (line.ProductId, line.Quantity, line.UnitPrice, line.DiscountRate, line.VatRate));
        // 10 × 10 = 100, less 5 % = 95, plus 10 % VAT = 104.50.
        Assert.Equal(104.50m, saved.GrandTotal);
        // Stock stays at 90 and there are still two movements (opening and despatch): with
        // AffectsStock false the invoice writes none.
        Assert.Equal(90, Repo.StockOf(p));
        Assert.Equal(2, Repo.StockMovesOf(p).Count);
        // The despatch keeps its own line after conversion.
        Assert.Single(DocumentService.Load(despatch.Id).Lines);

        var incoming = Save(DocType.GelenIrsaliye, NewParty(PartyKind.Tedarikci), new DocumentLine { ProductId = p, Quantity = 5, UnitId = 1, UnitPrice = 4 });
        // A GelenIrsaliye converts to AlisFatura instead of SatisFatura.
        Assert.Equal(DocType.AlisFatura, DocumentService.ConvertDespatchToInvoice(incoming.Id).Item1.DocType);
    }

    [Fact]
    public void Document_DeleteRemovesItsStockMoves()
    {
        var p = NewProduct();
        Opening(p, 100);
        var inv = Save(DocType.SatisFatura, NewParty(), SaleLine(p, 12));

        // Delete removes the document together with its movements. Stock returns to 100, only the
        // opening movement remains, and Load of the removed id throws rather than returning null.
        DocumentService.Delete(inv.Id);

        Assert.Equal(100, Repo.StockOf(p));
        Assert.Single(Repo.StockMovesOf(p));
        Assert.Empty(DocumentService.List([DocType.SatisFatura], DateTime.Today, DateTime.Today, null));
        Assert.Throws<InvalidOperationException>(() => DocumentService.Load(inv.Id));
    }

    [Fact]
    public void Document_SentEDocumentCannotBeDeleted()
    {
        var p = NewProduct();
        Opening(p, 100);
        var inv = Save(DocType.SatisFatura, NewParty(), SaleLine(p, 12));

        // Both Gonderildi and Basarili block deletion, leaving the status and the stock of 88
        // untouched.
        foreach (var status in new[] { EStatus.Gonderildi, EStatus.Basarili })
        {
            DocumentService.SetEStatus(inv.Id, status, null);
            Assert.Throws<InvalidOperationException>(() => DocumentService.Delete(inv.Id));
            Assert.Equal(status, DocumentService.Load(inv.Id).Doc.EStatus);
            Assert.Equal(88, Repo.StockOf(p));
        }

        // Hata, here set with a message, lifts the block, and the delete restores stock to 100.
        DocumentService.SetEStatus(inv.Id, EStatus.Hata, "Red");
        DocumentService.Delete(inv.Id);
        Assert.Equal(100, Repo.StockOf(p));
    }

    [Fact]
    public void Document_SaveRejectsIncompleteOrDuplicateDocuments()
    {
        var p = NewProduct();
        var party = NewParty();

        var blank = DocumentService.New(DocType.SatisFatura);
        blank.PartyId = party;
        // A line with a quantity and a price but no ProductId is refused.
        Assert.Throws<InvalidOperationException>(() => DocumentService.Save(blank, [new() { Quantity = 3, UnitPrice = 10 }]));
        // A sales invoice with no party is refused.
        Assert.Throws<InvalidOperationException>(() => DocumentService.Save(DocumentService.New(DocType.SatisFatura), [SaleLine(p, 1)]));
        var noWarehouse = DocumentService.New(DocType.AcilisFisi);
        // An AcilisFisi whose WarehouseId has been cleared is refused.
        noWarehouse.WarehouseId = null;
        Assert.Throws<InvalidOperationException>(() => DocumentService.Save(noWarehouse, [SaleLine(p, 1)]));

        var first = Save(DocType.SatisFatura, party, SaleLine(p, 1));
        var copy = DocumentService.New(DocType.SatisFatura);
        copy.PartyId = party;
        // Reusing a number already saved for this type is refused.
        copy.No = first.No;
        Assert.Throws<InvalidOperationException>(() => DocumentService.Save(copy, [SaleLine(p, 1)]));

        Assert.Single(DocumentService.List([DocType.SatisFatura], DateTime.Today, DateTime.Today, null));
        // Only the first invoice was stored. −1 shows that stock may go negative (there is no
        // opening slip here) and that no refused save moved stock.
        Assert.Equal(-1, Repo.StockOf(p));
    }
}
