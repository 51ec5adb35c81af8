/*
 * Checks saving and deleting product cards through Repo: barcodes, generated codes, the origin
 * field and the rule that a card used on a document stays. Each test saves with a barcode list and
 * a second list, then reads the result back through Repo lookups.
 */
using BelvoRo.Data;
using BelvoRo.Services;
using Xunit;

namespace BelvoRo.Tests;

public class StockCardTests : TestDb
{
    /// <summary>A new card the way ProductEditor opens it: first unit, generated code.</summary>
    private static Product NewCard(string name)
    {
        var p = new Product { Name = name, UnitId = Repo.Units().First().Id };
        // NextProductCode can return null, and then the card stays without a code; AutoCode keeps
        // the generated value next to Code.
        if (Repo.NextProductCode() is { } nc) p.Code = p.AutoCode = nc;
        return p;
    }

    [Fact]
    public void StockCard_SavedWithSeveralBarcodes_IsFoundByEach()
    {
        var p = NewCard("Su 0,5 L");
        // Barcodes are trimmed, blanks dropped and repeats kept once, in the order first seen.
        Repo.Save(p, ["8690000000011", " 2000000000015 ", "", "8690000000011"], []);

        Assert.Equal(["8690000000011", "2000000000015"], Repo.Barcodes(p.Id));
        Assert.Equal(p.Id, Repo.ProductByBarcode("8690000000011")?.Id);
        Assert.Equal(p.Id, Repo.ProductByBarcode("2000000000015")?.Id);
        // ProductByBarcode also finds a card by its product code, and the product search matches
        // barcodes.
        Assert.Equal(p.Id, Repo.ProductByBarcode(p.Code!)?.Id);
        Assert.Equal(p.Id, Assert.Single(Repo.Products("2000000000015")).Id);
    }

    [Fact]
    public void StockCard_BarcodeOfAnotherCardIsRefused_AndNothingOfTheNewCardIsKept()
    {
        var first = NewCard("Birinci");
        Repo.Save(first, ["8690000000028"], []);
        var second = NewCard("İkinci");
        var barcodes = new List<string> { "2000000000022", "8690000000028" };

        // The clash throws with a message naming the card that owns the barcode; neither the card
        // nor its other barcode is stored.
        var ex = Assert.Throws<InvalidOperationException>(() => Repo.Save(second, barcodes, [[1, 2, 3]]));

        Assert.Contains("Birinci", ex.Message);
        Assert.Equal(first.Id, Assert.Single(Repo.Products()).Id);
        Assert.Null(Repo.ProductByBarcode("2000000000022"));
        Assert.Equal(first.Id, Repo.ProductByBarcode("8690000000028")?.Id);

        // The editor stays open after the error; saving again without the clashing barcode must add the card.
        barcodes.Remove("8690000000028");
        Repo.Save(second, barcodes, []);
        Assert.Equal(second.Id, Repo.ProductByBarcode("2000000000022")?.Id);
        Assert.Equal("İkinci", Repo.Product(second.Id)?.Name);
    }

    [Fact]
    public void StockCard_BlankCodeTakesTheNextCodeAfterCodeStart()
    {
        // ProductCodeStart gives the first code, which a card with no code takes.
        AppSettings.ProductCodeStart = "ABC0099";
        var a = new Product { Name = "A" };
        Repo.Save(a, [], []);
        Assert.Equal("ABC0099", a.Code);

        Repo.Save(new Product { Name = "Elle", Code = "ABC0150" }, [], []);
        Repo.Save(new Product { Name = "Kısa", Code = "ABC12" }, [], []);
        var b = new Product { Name = "B", Code = " " };
        Repo.Save(b, [], []);
        // A code of only spaces counts as blank and takes the next code after the highest,
        // ABC0150; ABC12 does not push it further.
        Assert.Equal("ABC0151", Repo.Product(b.Id)?.Code);

        var c = NewCard("C");
        Assert.Equal("ABC0152", c.Code);
        Repo.Save(new Product { Name = "Araya giren", Code = "ABC0152" }, [], []);
        // Its generated ABC0152 was taken in the meantime, so the save gives it ABC0153.
        Repo.Save(c, [], []);
        Assert.Equal("ABC0153", Repo.Product(c.Id)?.Code);
    }

    [Fact]
    public void StockCard_TurkishBarcodeGivesOriginTR()
    {
        // Leading spaces are ignored, and the digits are judged from the start of the string, not
        // anywhere in it.
        Assert.True(Product.IsTurkishBarcode(" 8691234567890"));
        Assert.False(Product.IsTurkishBarcode("1869000000000"));

        var domestic = new Product { Name = "Yerli", Origin = "" };
        Repo.Save(domestic, ["2000000000039", "8690000000035"], []);
        var chosen = new Product { Name = "Seçilmiş", Origin = "de" };
        Repo.Save(chosen, ["8690000000042"], []);

        // An empty origin becomes TR when one of the barcodes is Turkish; a chosen origin is kept
        // and stored in upper case.
        Assert.Equal("TR", Repo.Product(domestic.Id)?.Origin);
        Assert.Equal("DE", Repo.Product(chosen.Id)?.Origin);
    }

    [Fact]
    public void StockCard_UsedOnADocumentCannotBeDeleted()
    {
        var used = NewCard("Satılan");
        Repo.Save(used, ["8690000000059"], []);
        var unused = NewCard("Kullanılmayan");
        Repo.Save(unused, ["8690000000066"], []);
        var party = new Party { Title = "Müşteri", Kind = PartyKind.Musteri };
        Repo.Save(party);
        var inv = DocumentService.New(DocType.SatisFatura);
        inv.PartyId = party.Id;
        DocumentService.Save(inv, [new DocumentLine { ProductId = used.Id, Description = used.Name, Quantity = 1, UnitId = used.UnitId, UnitPrice = 10, VatRate = 20 }]);

        // A card used on a document cannot be deleted: it and its barcode stay, while the unused
        // card goes along with its barcode.
        Assert.Throws<InvalidOperationException>(() => Repo.DeleteProduct(used.Id));
        Assert.NotNull(Repo.Product(used.Id));
        Assert.Equal(used.Id, Repo.ProductByBarcode("8690000000059")?.Id);

        Repo.DeleteProduct(unused.Id);
        Assert.Null(Repo.Product(unused.Id));
        Assert.Null(Repo.ProductByBarcode("8690000000066"));
    }
}
