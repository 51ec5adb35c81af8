/*
 * Tests the point-of-sale side. It covers PosRepo's cashier and device records, retail sales saved
 * as PerakendeSatis documents through DocumentService, the Sales listing that sets collections
 * against a sale, and how deleting sales, cashiers and devices interacts. Products are priced at
 * 50 with 20 % VAT, so each unit totals 60, and they are sold without opening stock. Collections
 * are tied to a sale through DocNo and PartyId on the cash move.
 */
using Xunit;
using System.Text.RegularExpressions;
using BelvoRo.Data;
using BelvoRo.Services;
using Dapper;

namespace BelvoRo.Tests;

public class PosTests : TestDb
{
    private static Product NewProduct()
    {
        var p = new Product { Name = "POS Ürünü", UnitId = 1, VatRate = 20, SalePrice = 50 };
        Repo.Save(p, [], []);
        return p;
    }

    /// <summary>
    /// A null partyId leaves the party for Save to fill in.
    /// </summary>
    private static Document Sell(long productId, decimal qty, long? partyId = null)
    {
        var doc = DocumentService.New(DocType.PerakendeSatis);
        doc.PartyId = partyId;
        DocumentService.Save(doc, [new() { ProductId = productId, Quantity = qty, UnitId = 1, UnitPrice = 50, VatRate = 20 }]);
        return doc;
    }

    /// <summary>
    /// The default description is the one a POS collection carries; the delete test relies on it.
    /// </summary>
    private static void Collect(Document sale, decimal amount, string description = "POS satış (Nakit) - Kasa 1")
        => Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = sale.PartyId, Amount = amount, DocNo = sale.No, Description = description });

    [Fact]
    public void Cashier_PinIsStoredHashedAndVerifies()
    {
        // Save trims the name, stores only a hash of the PIN and clears NewPin on the object
        // passed in.
        var c = new Cashier { Name = "  Ayşe  ", NewPin = "4321" };
        PosRepo.Save(c);

        var saved = PosRepo.Cashier(c.Id)!;
        Assert.Equal("Ayşe", saved.Name);
        Assert.Null(c.NewPin);
        Assert.True(saved.HasPin);
        Assert.DoesNotContain("4321", saved.PinHash);
        // The stored hash is 64 characters long and does not contain the PIN.
        Assert.Equal(64, saved.PinHash!.Length);
        Assert.True(PosRepo.VerifyPin(saved, "4321"));
        Assert.False(PosRepo.VerifyPin(saved, "1234"));

        var other = new Cashier { Name = "Mehmet", NewPin = "4321" };
        PosRepo.Save(other);
        // Same PIN, different hash, so the hash depends on more than the PIN.
        Assert.NotEqual(saved.PinHash, PosRepo.Cashier(other.Id)!.PinHash);
    }

    [Fact]
    public void Cashier_NewWithoutPinRefused_EditKeepsOrChangesPin()
    {
        var before = PosRepo.Cashiers().Count;
        // A new cashier needs a PIN, and a PIN must be 4 to 8 digits (12a4 contains a letter);
        // neither refused save adds a cashier.
        var ex = Assert.Throws<InvalidOperationException>(() => PosRepo.Save(new Cashier { Name = "PIN'siz" }));
        Assert.Equal("Yeni kasiyer için PIN girin.", ex.Message);
        ex = Assert.Throws<InvalidOperationException>(() => PosRepo.Save(new Cashier { Name = "Kısa", NewPin = "12a4" }));
        Assert.Equal("PIN 4–8 haneli rakamlardan oluşmalıdır.", ex.Message);
        Assert.Equal(before, PosRepo.Cashiers().Count);

        var c = new Cashier { Name = "Ayşe", NewPin = "4321" };
        PosRepo.Save(c);
        var edit = PosRepo.Cashier(c.Id)!;
        var hash = edit.PinHash;
        edit.Name = "Ayşe Y.";
        // Saving without NewPin keeps the stored hash.
        PosRepo.Save(edit);
        Assert.Equal(hash, PosRepo.Cashier(c.Id)!.PinHash);

        // Setting NewPin on an existing cashier replaces the PIN: the new one verifies and the old
        // one does not.
        edit.NewPin = "98765";
        PosRepo.Save(edit);
        var changed = PosRepo.Cashier(c.Id)!;
        Assert.True(PosRepo.VerifyPin(changed, "98765"));
        Assert.False(PosRepo.VerifyPin(changed, "4321"));
    }

    [Fact]
    public void Device_GetsKeyOnSaveAndNewOneOnRegenerate()
    {
        // The prefix is trimmed and upper-cased. Save assigns DeviceKey as the id, a dot and 8
        // upper-case hex characters.
        var d = new Device { Name = "Kasa 1", ReceiptPrefix = " ksa", WarehouseId = 1 };
        PosRepo.Save(d);
        Assert.Matches($@"^{d.Id}\.[0-9A-F]{{8}}$", d.DeviceKey);
        var saved = PosRepo.Device(d.Id)!;
        Assert.Equal(d.DeviceKey, saved.DeviceKey);
        Assert.Equal("KSA", saved.ReceiptPrefix);

        saved.Name = "Kasa 1 (ön)";
        // Resaving keeps the key; only RegenerateKey replaces it, returning and persisting a new
        // value in the same format.
        PosRepo.Save(saved);
        Assert.Equal(d.DeviceKey, PosRepo.Device(d.Id)!.DeviceKey);

        var key = PosRepo.RegenerateKey(d.Id);
        Assert.Matches($@"^{d.Id}\.[0-9A-F]{{8}}$", key);
        Assert.NotEqual(d.DeviceKey, key);
        Assert.Equal(key, PosRepo.Device(d.Id)!.DeviceKey);
    }

    [Fact]
    public void PosSale_GoesToWalkInParty_IsNumbered_LowersStock()
    {
        var p = NewProduct();
        // No party is given, so Save assigns the walk-in party, whose code is PERAKENDE.
        var first = Sell(p.Id, 2);
        var second = Sell(p.Id, 3);

        var (doc, lines) = DocumentService.Load(first.Id);
        var walkIn = DocumentService.WalkInPartyId();
        Assert.NotNull(walkIn);
        Assert.Equal(walkIn, doc.PartyId);
        Assert.Equal("PERAKENDE", Repo.Party(walkIn!.Value)!.Code);
        Assert.Equal(DocType.PerakendeSatis, doc.DocType);
        // 2 × 50 = 100, plus 20 % VAT = 120.
        Assert.Equal(120m, doc.GrandTotal);
        Assert.Single(lines);
        var year = DateTime.Today.Year;
        // Retail sales are numbered one after another in their own PSX series.
        Assert.Equal($"PSX{year}000000001", first.No);
        Assert.Equal($"PSX{year}000000002", second.No);
        // There is no opening stock, so selling 2 + 3 leaves −5 in warehouse 1.
        Assert.Equal(-5m, Repo.StockOf(p.Id, 1));
    }

    [Fact]
    public void PosRepo_Sales_ShowsPaidAndRemaining()
    {
        var p = NewProduct();
        var customer = new Party { Title = "Veresiye Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(customer);
        var sale = Sell(p.Id, 5, customer.Id);
        Collect(sale, 100);
        var other = new Party { Title = "Başka Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(other);
        // A collection carrying the sale's DocNo but another party, and an Odeme from the customer
        // on the same DocNo, are both left out of Paid.
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = other.Id, Amount = 40, DocNo = sale.No });
        Repo.Save(new CashMove { Kind = CashMoveKind.Odeme, AccountId = 1, PartyId = customer.Id, Amount = 30, DocNo = sale.No });
        var invoice = DocumentService.New(DocType.SatisFatura);
        invoice.PartyId = customer.Id;
        // A SatisFatura for the same customer is not listed among the POS sales.
        DocumentService.Save(invoice, [new() { ProductId = p.Id, Quantity = 1, UnitId = 1, UnitPrice = 50, VatRate = 20 }]);

        var row = Assert.Single(PosRepo.Sales(DateTime.Today, DateTime.Today));
        Assert.Equal(sale.Id, row.Id);
        Assert.Equal("Veresiye Müşteri", row.PartyTitle);
        // 5 × 50 plus 20 % = 300; only the 100 collected from this customer counts, leaving 200.
        Assert.Equal(300m, row.GrandTotal);
        Assert.Equal(100m, row.Paid);
        Assert.Equal(200m, row.Remaining);
    }

    [Fact]
    public void PosSale_DeleteTakesItsCollectionWithIt()
    {
        var p = NewProduct();
        var customer = new Party { Title = "Veresiye Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(customer);
        var sale = Sell(p.Id, 5, customer.Id);
        Collect(sale, 100);
        Collect(sale, 50, "Elden tahsilat");

        // Deleting the sale removes the collection saved with the POS description but keeps the
        // one described differently, although both carry its DocNo.
        DocumentService.Delete(sale.Id);

        // Rows whose Id is 0 are dropped so that only stored moves are counted.
        var left = Repo.CashMoves(1, DateTime.Today, DateTime.Today).Where(m => m.Id != 0).ToList();
        Assert.Equal("Elden tahsilat", Assert.Single(left).Description);
        Assert.Empty(PosRepo.Sales(DateTime.Today, DateTime.Today));
        Assert.Equal(0m, Repo.StockOf(p.Id));
        // With the 300 sale gone, the remaining collection of 50 leaves the customer at −50.
        Assert.Equal(-50m, Repo.Party(customer.Id)!.Balance);
    }

    [Fact]
    public void CashierAndDevice_WithSales_CannotBeDeleted()
    {
        var c = new Cashier { Name = "Ayşe", NewPin = "4321" };
        PosRepo.Save(c);
        var d = new Device { Name = "Kasa 1", ReceiptPrefix = "KSA" };
        PosRepo.Save(d);
        var sale = Sell(NewProduct().Id, 1);
        // Direct SQL links the sale to the cashier and device and opens a shift for them.
        using (var cn = Db.Open())
        {
            cn.Execute("UPDATE Documents SET PosCashierId=@c, PosDeviceId=@d WHERE Id=@id", new { c = c.Id, d = d.Id, id = sale.Id });
            cn.Execute("INSERT INTO PosShifts(Id2, DeviceId, CashierId, OpenedAt) VALUES ('V-1', @d, @c, datetime('now','localtime'))", new { c = c.Id, d = d.Id });
        }

        // While a sale references them, both deletes throw with a message suggesting the record be
        // made passive, and nothing is removed.
        var ex = Assert.Throws<InvalidOperationException>(() => PosRepo.DeleteCashier(c.Id));
        Assert.Equal("Bu kasiyerin POS satışları var, silinemez. Pasif yapabilirsiniz.", ex.Message);
        ex = Assert.Throws<InvalidOperationException>(() => PosRepo.DeleteDevice(d.Id));
        Assert.Equal("Bu cihazın POS satışları var, silinemez. Pasif yapabilirsiniz.", ex.Message);
        Assert.NotNull(PosRepo.Cashier(c.Id));
        Assert.NotNull(PosRepo.Device(d.Id));

        // Once the sale is deleted both records can be removed; the shift stays, but its DeviceId
        // is cleared to null.
        DocumentService.Delete(sale.Id);
        PosRepo.DeleteCashier(c.Id);
        PosRepo.DeleteDevice(d.Id);
        Assert.Null(PosRepo.Cashier(c.Id));
        Assert.Null(PosRepo.Device(d.Id));
        var shift = Assert.Single(PosRepo.Shifts(DateTime.Today, DateTime.Today));
        Assert.Equal("V-1", shift.Id2);
        Assert.Null(shift.DeviceId);
    }
}
