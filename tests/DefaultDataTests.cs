/*
 * Tests DefaultDataService against the catalogue served by the stub fixture. Products of the
 * chosen categories are imported first, then quick screens that point to them by product code. A
 * second run adds nothing, an existing card keeps its own data, and a layout named like the empty
 * default does not take in the next layout.
 */
using Xunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.Stubs;

namespace BelvoRo.Tests;

public class DefaultDataTests : TestDb, IClassFixture<StubFixture>
{
    /// <summary>
    /// Each test starts with AppSettings.ServerUrl set to the fixture's address; a test that needs
    /// other data sets its own.
    /// </summary>
    public DefaultDataTests(StubFixture stub) => AppSettings.ServerUrl = stub.App.BaseAddress();

    /// <summary>
    /// ToDictionary throws on a repeated code, so this also checks that no card was duplicated.
    /// </summary>
    static Dictionary<string, Product> ByCode() => Repo.Products().ToDictionary(p => p.Code!);

    [Fact]
    public async Task DefaultData_ImportsChosenCategoriesThenQuickScreens()
    {
        var emptyDefault = Assert.Single(QuickRepo.Layouts());
        Assert.Equal("Varsayılan", emptyDefault.Name);

        var cat = await DefaultDataService.DownloadProductsAsync();
        var counts = DefaultDataService.CategoryCounts(cat);
        Assert.Equal([("SÜT ÜRÜNLERİ", 3), ("TEMEL GIDA", 2), ("MEYVE SEBZE", 1)], counts);
        var chosen = counts.Select(c => c.Name).Where(n => n != "TEMEL GIDA").ToList();

        // TEMEL GIDA is left out, so 4 of the 6 catalogue products are imported.
        var pr = await DefaultDataService.ImportProductsAsync(cat, chosen);
        Assert.Equal(new DefaultDataService.ProductResult(4, 0, 3, 2, 1), pr);

        var products = ByCode();
        Assert.Equal(["MSB001", "SUT001", "SUT002", "SUT003"], products.Keys.Order());
        var milk = products["SUT001"];
        Assert.Equal(("Süt Tam Yağlı 1 lt", "SÜT ÜRÜNLERİ", "C62", "8690001000011"), (milk.Name, milk.CategoryName, milk.UnitCode, milk.Barcodes));
        Assert.Equal((34.50m, 1m, true, "TR"), (milk.SalePrice, milk.VatRate, milk.PriceIncludesVat, milk.Origin));
        Assert.Equal(("Beyaz Peynir 500 gr", "Yoğurt 1000 gr"), (products["SUT003"].Name, products["SUT002"].Name));
        var tomato = products["MSB001"];
        Assert.Equal(("Domates", "MEYVE SEBZE", "KGM", "Kilogram", null), (tomato.Name, tomato.CategoryName, tomato.UnitCode, tomato.UnitName, tomato.Barcodes));
        Assert.Equal(milk.Id, Repo.ProductByBarcode("8690001000011")!.Id);
        Assert.DoesNotContain(Repo.Categories(), c => c.Name == "TEMEL GIDA");

        var qr = await DefaultDataService.ImportQuickScreensAsync();
        Assert.Equal(new DefaultDataService.QuickResult(1, 2, 4, 2), qr);

        var layout = Assert.Single(QuickRepo.Layouts());
        // The imported layout takes over the empty default's row and renames it Market, instead of
        // adding a second layout.
        Assert.Equal((emptyDefault.Id, "Market"), (layout.Id, layout.Name));
        var groups = QuickRepo.Groups(layout.Id);
        Assert.Equal(["Süt Ürünleri", "Manav"], groups.Select(g => g.Name));
        var dairy = QuickRepo.Items(groups[0].Id);
        Assert.Equal(["SUT001", "SUT002", "SUT003"], dairy.Select(i => i.ProductCode));
        Assert.Equal(["Süt", "Yoğurt", "Peynir"], dairy.Select(i => i.Caption));
        // The first item, shown as imageText, carries image bytes; the second, shown as text, has
        // none.
        Assert.Equal(("imageText", true), (dairy[0].Display, dairy[0].Image is { Length: > 0 }));
        Assert.Equal(("text", null), (dairy[1].Display, dairy[1].Image));
        Assert.All(ByCode().Values, p => Assert.True(p.PosQuick, p.Code));

        // Running both imports again adds nothing: there is no new product and no new layout, and
        // the groups still hold 3 and 1 items rather than twice as many.
        Assert.Equal(new DefaultDataService.ProductResult(0, 4, 0, 0, 0), await DefaultDataService.ImportProductsAsync(cat, chosen));
        await DefaultDataService.ImportQuickScreensAsync();
        Assert.Equal(4, Repo.Products().Count);
        Assert.Equal(layout.Id, Assert.Single(QuickRepo.Layouts()).Id);
        Assert.Equal([3L, 1L], QuickRepo.Groups(layout.Id).Select(g => g.ItemCount));
    }

    [Fact]
    public async Task DefaultData_QuickScreenNamedLikeTheEmptyDefaultKeepsItsGroupsBesideTheNextOne()
    {
        Repo.Save(new Product { Code = "SUT001", Name = "Süt", UnitId = 1, VatRate = 1 }, [], []);
        // A local server on a free port (port 0) serves only the quick-screens path. Its first
        // layout is named Varsayılan, like the empty default.
        var server = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0"]).Build();
        server.MapGet("/api/catalog/defaults/quick-screens", () => Results.Content("""
            {"layouts":[{"name":"Varsayılan","groups":[{"name":"Süt","items":[{"productCode":"SUT001"}]}]},
                        {"name":"Kasa 2","groups":[{"name":"İçecek","items":[{"productCode":"SUT001"}]}]}]}
            """, "application/json"));
        await server.StartAsync();
        try
        {
            // This replaces the fixture address for this test only. The finally block stops and
            // disposes the server even if the assertion fails.
            AppSettings.ServerUrl = server.BaseAddress();
            Assert.Equal(new DefaultDataService.QuickResult(2, 2, 2, 0), await DefaultDataService.ImportQuickScreensAsync());
        }
        finally { await server.StopAsync(); await server.DisposeAsync(); }

        // Both layouts remain, each with its own single group, so Kasa 2 is not merged into the
        // reused default.
        var layouts = QuickRepo.Layouts();
        Assert.Equal(["Kasa 2", "Varsayılan"], layouts.Select(l => l.Name).Order());
        Assert.All(layouts, l => Assert.Single(QuickRepo.Groups(l.Id)));
    }

    [Fact]
    public async Task DefaultData_ExistingCodeKeepsUserCardGainsMissingBarcodes()
    {
        var mine = new Product { Code = "SUT001", Name = "Günlük Süt", SalePrice = 30, UnitId = 1, VatRate = 1 };
        Repo.Save(mine, ["2000000000015"], []);

        var cat = await DefaultDataService.DownloadProductsAsync();
        var pr = await DefaultDataService.ImportProductsAsync(cat, ["SÜT ÜRÜNLERİ"]);

        Assert.Equal(new DefaultDataService.ProductResult(2, 1, 3, 1, 0), pr);
        var card = Repo.Product(mine.Id)!;
        // The import does not overwrite the card's name, price or category. It only adds the
        // missing catalogue barcode, and no second SUT001 card appears.
        Assert.Equal(("Günlük Süt", 30m, 1L), (card.Name, card.SalePrice, card.CategoryId));
        Assert.Equal(["2000000000015", "8690001000011"], Repo.Barcodes(mine.Id));
        Assert.Single(Repo.Products(), p => p.Code == "SUT001");
    }
}
