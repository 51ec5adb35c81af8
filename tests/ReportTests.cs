/*
 * Checks ReportRepo figures against a small set of documents and cash records written through
 * DocumentService and Repo on the fresh TestDb database. Seed adds one category, one product, a
 * supplier and a customer, then today's purchase, purchase return, sale and sale return invoices
 * and a 120 expense at 20% VAT. Most tests start from Seed and add records to reach the numbers
 * they assert. TodayOnly limits each report to today's date.
 */
using BelvoRo.Data;
using BelvoRo.Services;
using Xunit;

namespace BelvoRo.Tests;

public class ReportTests : TestDb
{
    static readonly DateTime Today = DateTime.Today;
    /// <summary>
    /// The same start and end date covers today only.
    /// </summary>
    static readonly ReportRepo.Filter TodayOnly = new(Today, Today);

    /// <summary>
    /// Seed fills these ids for the test that calls it.
    /// </summary>
    long _product, _category, _supplier, _customer;

    /// <summary>
    /// Builds one document of the given type with a single line and saves it; a null product gives
    /// a "Hizmet" line with no stock card, and currency and rate price the document in another
    /// currency.
    /// </summary>
    static Document Doc(DocType type, long? party, DateTime date, decimal qty, decimal price, decimal vat, long? product, string currency = "TRY", decimal rate = 1)
    {
        var d = DocumentService.New(type);
        d.PartyId = party;
        d.Date = date;
        d.Currency = currency;
        d.ExchangeRate = rate;
        DocumentService.Save(d, [new() { ProductId = product, Description = product is null ? "Hizmet" : "Rapor Ürünü", Quantity = qty, UnitId = 1, UnitPrice = price, VatRate = vat }]);
        return d;
    }

    static long NewParty(string title, PartyKind kind)
    {
        var p = new Party { Title = title, Kind = kind };
        Repo.Save(p);
        return p.Id;
    }

    void Seed()
    {
        var cat = new Category { Name = "Rapor Test" };
        Repo.Save(cat);
        _category = cat.Id;
        // PurchasePrice 999 is the cost that AvgCosts returns when no purchase falls on or before
        // the date.
        var p = new Product { Name = "Rapor Ürünü", Code = "RPR1", CategoryId = cat.Id, UnitId = 1, VatRate = 20, PurchasePrice = 999, SalePrice = 100 };
        Repo.Save(p, [], []);
        _product = p.Id;
        _supplier = NewParty("Rapor Tedarikçi", PartyKind.Tedarikci);
        _customer = NewParty("Rapor Müşteri", PartyKind.Musteri);
        // Seeded lines: purchases 10 × 50 and 10 × 70, purchase return 5 × 60, sale 8 × 100, sale
        // return 2 × 100, all at 20% VAT.
        Doc(DocType.AlisFatura, _supplier, Today, 10, 50, 20, _product);
        Doc(DocType.AlisFatura, _supplier, Today, 10, 70, 20, _product);
        Doc(DocType.AlisIadeFatura, _supplier, Today, 5, 60, 20, _product);
        Doc(DocType.SatisFatura, _customer, Today, 8, 100, 20, _product);
        Doc(DocType.SatisIadeFatura, _customer, Today, 2, 100, 20, _product);
        Repo.Save(new Expense { CategoryId = 1, AccountId = 1, Amount = 120, VatRate = 20, Description = "Rapor masrafı" });
    }

    [Fact]
    public void Report_WeightedAverageCost()
    {
        Seed();
        var imported = new Product { Name = "İthal", UnitId = 1, PurchasePrice = 7 };
        Repo.Save(imported, [], []);
        Doc(DocType.AlisFatura, _supplier, Today, 1, 2, 0, imported.Id, "USD", 30);
        Doc(DocType.AlisFatura, _supplier, Today, 1, 40, 0, imported.Id);

        // 60 matches (10 × 50 + 10 × 70) / 20; the imported card's USD 2 at rate 30 counts as 60,
        // so (60 + 40) / 2 = 50.
        var costs = ReportRepo.AvgCosts(Today);
        Assert.Equal(60m, costs[_product]);
        Assert.Equal(50m, costs[imported.Id]);

        // The day before there are no purchases, so each card falls back to its PurchasePrice: 999
        // and 7.
        var before = ReportRepo.AvgCosts(Today.AddDays(-1));
        Assert.Equal((999m, 7m), (before[_product], before[imported.Id]));
    }

    [Fact]
    public void Report_SalesByProductNetOfReturnsWithCostAndMargin()
    {
        Seed();
        Doc(DocType.SatisFatura, _customer, Today, 1, 50, 20, null);

        // Sales net of returns: 8 − 2 = 6 units, 600 amount, 120 VAT, 720 total; cost 6 × 60 =
        // 360, profit 240, margin 240 / 600 = 40%; share 600 / 650 = 92.31% against the 50 service
        // line.
        var rows = ReportRepo.SalesByProduct(TodayOnly);
        Assert.Equal(2, rows.Count);
        var r = rows[0];
        Assert.Equal((_product, "RPR1", "Adet"), (r.ProductId, r.Code, r.UnitName));
        Assert.Equal((6m, 600m, 120m, 720m, 92.31m), (r.Qty, r.Amount, r.Vat, r.Total, r.Share));
        Assert.Equal((60m, 360m, 240m, 40m), (r.UnitCost, r.Cost, r.Profit, r.Margin));
        var free = rows[1];
        // A line without a product is listed by its description under "(stok kartsız)", with zero
        // cost, so its whole 50 is profit and 50 / 650 = 7.69%.
        Assert.Equal((null, "Hizmet", "(stok kartsız)"), (free.ProductId, free.Name, free.CategoryName));
        Assert.Equal((50m, 0m, 50m, 7.69m), (free.Amount, free.Cost, free.Profit, free.Share));

        // The category filter drops the service line, so share is worked out within the filtered
        // rows and becomes 100.
        var inCategory = Assert.Single(ReportRepo.SalesByProduct(TodayOnly with { CategoryId = _category }));
        Assert.Equal((600m, 100m), (inCategory.Amount, inCategory.Share));
    }

    [Fact]
    public void Report_VatSummary()
    {
        Seed();
        Doc(DocType.PerakendeSatis, null, Today, 1, 50, 20, _product);
        Repo.Save(new Expense { CategoryId = 1, AccountId = 1, Amount = 110, VatRate = 10 });
        Repo.Save(new Expense { CategoryId = 1, AccountId = 1, Amount = 55, VatRate = 0 });

        var rows = ReportRepo.VatSummary(TodayOnly);
        Assert.Equal([10m, 20m], rows.Select(r => r.Rate));
        var v20 = rows[1];
        // 20% output: 800 × 0.2 + the 50 retail sale's 10 = 170, less 40 on the 200 return = 130.
        Assert.Equal((170m, 40m, 130m), (v20.SalesVat, v20.SalesReturnVat, v20.Output));
        // 20% input: 240 on 1200 of purchases, less 60 on the 300 return, plus 20 inside the 120
        // expense, giving 200, so the expense amount includes its VAT; 130 − 200 = −70.
        Assert.Equal((240m, 60m, 20m, 200m), (v20.PurchaseVat, v20.PurchaseReturnVat, v20.ExpenseVat, v20.Input));
        Assert.Equal(-70m, v20.Difference);
        // The 110 expense at 10% holds 10 VAT, so its row differs by −10; the 55 expense at 0%
        // gives no row.
        Assert.Equal((0m, 10m, -10m), (rows[0].Output, rows[0].ExpenseVat, rows[0].Difference));
        Assert.Empty(ReportRepo.VatSummary(new(Today.AddDays(-1), Today.AddDays(-1))));
    }

    [Fact]
    public void Report_ReceivableAgingIsFifo()
    {
        var party = NewParty("Yaşlandırma Müşteri", PartyKind.Musteri);
        // Three invoices of 1000, 500 and 300, aged 100, 45 and 10 days, with a 1200 collection.
        Doc(DocType.SatisFatura, party, Today.AddDays(-100), 1, 1000, 0, null);
        Doc(DocType.SatisFatura, party, Today.AddDays(-45), 1, 500, 0, null);
        Doc(DocType.SatisFatura, party, Today.AddDays(-10), 1, 300, 0, null);
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = party, Amount = 1200 });
        var paidUp = NewParty("Ödemiş Müşteri", PartyKind.Musteri);
        Doc(DocType.SatisFatura, paidUp, Today.AddDays(-70), 1, 200, 0, null);
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = paidUp, Amount = 200 });

        // The collection pays the oldest first: 1000 cleared, 500 reduced to 300 in 31–60 days,
        // 300 in 0–30; the fully paid customer has no row.
        var row = Assert.Single(ReportRepo.ReceivableAging(Today));
        Assert.Equal(party, row.PartyId);
        Assert.Equal((300m, 300m, 0m, 0m), (row.D0_30, row.D31_60, row.D61_90, row.D90));
        Assert.Equal(Repo.Party(party)!.Balance, row.Total);
        // Oldest is the date of the oldest invoice still open.
        Assert.Equal(Today.AddDays(-45), row.Oldest);

        // Fifty days back only the 1000 invoice exists, 50 days old, and today's collection is not
        // counted.
        var past = ReportRepo.ReceivableAging(Today.AddDays(-50), party).Single();
        Assert.Equal((1000m, 1000m, Today.AddDays(-100)), (past.D31_60, past.Total, past.Oldest));
        // As of yesterday the 200 invoice is 69 days old and unpaid, so it falls in 61–90.
        Assert.Equal(200m, ReportRepo.ReceivableAging(Today.AddDays(-1), paidUp).Single().D61_90);
    }

    [Fact]
    public void Report_IncomeStatementGrossProfit()
    {
        Seed();
        Repo.Save(new CashMove { Kind = CashMoveKind.Gelir, AccountId = 1, Amount = 30 });
        Repo.Save(new CashMove { Kind = CashMoveKind.Gider, AccountId = 1, Amount = 20 });

        var lines = ReportRepo.IncomeStatement(TodayOnly);
        // Net sales 600, cost −360, gross profit 240, the expense −100 net of its 20 VAT, income
        // 30, other expense −20, net profit 150.
        Assert.Equal([600m, -360m, 240m, -100m, 30m, -20m, 150m], lines.Select(l => l.Amount));
        Assert.Equal(240m, lines.Single(l => l.Item == "Brüt kâr").Amount);
        Assert.Equal("Net kâr", lines[^1].Item);
        // Only the gross and net profit lines, at positions 2 and 6, are marked as totals.
        Assert.Equal([2, 6], lines.Select((l, i) => (l, i)).Where(x => x.l.IsTotal).Select(x => x.i));
    }
}
