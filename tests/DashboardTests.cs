/*
 * Checks the totals that Repo.Dashboard builds for a date range from documents, expenses, cash
 * moves and product cards. It also checks the chart series, whose bucket size (daily, weekly or
 * monthly) follows the range length. Doc saves a one-line document through DocumentService.
 * AssertCoversRange checks that the buckets run from From to To without gaps and that they add up
 * to the totals.
 */
using BelvoRo.Data;
using BelvoRo.Services;
using Xunit;

namespace BelvoRo.Tests;

public class DashboardTests : TestDb
{
    static readonly DateTime Today = DateTime.Today;

    static long NewParty(string title, PartyKind kind)
    {
        var p = new Party { Title = title, Kind = kind };
        Repo.Save(p);
        return p.Id;
    }

    static void Doc(DocType type, long? party, long? product, decimal qty, decimal price, decimal vat, DateTime? date = null)
    {
        var d = DocumentService.New(type);
        d.PartyId = party;
        d.Date = date ?? Today;
        DocumentService.Save(d, [new() { ProductId = product, Description = "Kalem", Quantity = qty, UnitId = 1, UnitPrice = price, VatRate = vat }]);
    }

    static void AssertCoversRange(Repo.DashboardData d)
    {
        Assert.Equal(d.From, d.Series[0].From);
        Assert.Equal(d.To, d.Series[^1].To);
        for (int i = 1; i < d.Series.Count; i++)
            Assert.Equal(d.Series[i - 1].To.AddDays(1), d.Series[i].From);
        Assert.Equal(d.Sales, d.Series.Sum(s => s.Sales));
        Assert.Equal(d.Purchases, d.Series.Sum(s => s.Purchases));
    }

    [Fact]
    public void Dashboard_DayTotals()
    {
        var p = new Product { Name = "Su", UnitId = 1, VatRate = 10, CriticalLevel = 100 };
        Repo.Save(p, [], []);
        var customer = NewParty("Müşteri", PartyKind.Musteri);
        var supplier = NewParty("Tedarikçi Ltd.", PartyKind.Tedarikci);
        Doc(DocType.AcilisFisi, null, p.Id, 100, 4, 0);
        Doc(DocType.SatisFatura, customer, p.Id, 12, 10, 10);
        Doc(DocType.SatisIadeFatura, customer, p.Id, 1, 10, 10);
        Doc(DocType.PerakendeSatis, null, p.Id, 2, 50, 20);
        Doc(DocType.AlisFatura, supplier, p.Id, 5, 4, 10);
        Doc(DocType.AlisIadeFatura, supplier, p.Id, 1, 4, 10);
        Doc(DocType.SatisFatura, customer, p.Id, 1, 500, 0, Today.AddDays(-1));
        Repo.Save(new Expense { CategoryId = 2, AccountId = 1, Amount = 10 });
        Repo.Save(new Expense { CategoryId = 2, AccountId = 1, Amount = 70, Date = Today.AddDays(-1) });
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = 1, PartyId = customer, Amount = 100 });
        var bank = Repo.CashAccounts().Single(a => a.Type == CashAccountType.Banka);
        Repo.Save(new CashAccount { Type = CashAccountType.Banka, Name = "Kapalı Hesap", OpeningBalance = 500, IsActive = false });
        Repo.Save(new CashMove { Kind = CashMoveKind.Virman, AccountId = 1, TargetAccountId = bank.Id, Amount = 40 });

        var d = Repo.Dashboard(Today, Today);

        // Gross amounts for today: the sale is 12×10 +10% = 132 and the retail sale 2×50 +20% =
        // 120, and the return 1×10 +10% = 11 is subtracted. Yesterday's 500 sale is out of range.
        // Purchases work the same way: 5×4 +10% = 22, less the 4.40 return.
        Assert.Equal(132m + 120m - 11m, d.Sales);
        Assert.Equal(22m - 4.40m, d.Purchases);
        Assert.Equal(10m, d.Expenses);
        // Six documents are dated today, but only five are counted.
        Assert.Equal(5, d.DocCount);
        // Balances are not limited to the range. Account 1 takes in the 100 collected, pays both
        // expenses (10 + 70) and sends 40 to the bank, giving -20. The inactive account's 500
        // opening is left out of the bank total.
        Assert.Equal((100m - 80m - 40m, 40m), (d.CashTotal, d.BankTotal));
        // Receivables are yesterday's 500 plus today's 132, less the 11 return and the 100
        // collected, plus the 120 retail sale. Payables are the 17.60 net of the purchases.
        Assert.Equal((500m + 132m - 11m - 100m + 120m, 17.60m), (d.Receivables, d.Payables));
        // Stock is 100 - 12 + 1 - 2 + 5 - 1 - 1 = 90, which is below the critical level of 100.
        Assert.Equal((1L, 1L), (d.CriticalCount, d.ProductCount));
        Assert.Equal(Repo.ChartBucket.Gunluk, d.Bucket);
        var day = Assert.Single(d.Series);
        Assert.Equal((Today, Today, 241m, 17.60m), day);
    }

    [Fact]
    public void Dashboard_BucketsFollowRangeLength()
    {
        var customer = NewParty("Müşteri", PartyKind.Musteri);
        Doc(DocType.SatisFatura, customer, null, 1, 100, 20);
        Doc(DocType.SatisFatura, customer, null, 1, 50, 0, Today.AddDays(-40));

        var one = Repo.Dashboard(Today, Today);
        Assert.Single(one.Series);
        Assert.Equal(120m, one.Sales);

        var ten = Repo.Dashboard(Today.AddDays(-9), Today);
        Assert.Equal((Repo.ChartBucket.Gunluk, 10), (ten.Bucket, ten.Series.Count));
        Assert.All(ten.Series, s => Assert.Equal(s.From, s.To));
        AssertCoversRange(ten);

        var past = Repo.Dashboard(Today.AddDays(-10), Today.AddDays(-1));
        Assert.Equal((10, 0m, 0L), (past.Series.Count, past.Sales, past.DocCount));

        var month = Repo.Dashboard(Today.AddDays(-30), Today);
        // Daily buckets hold a range of up to 31 days; one more day switches to weekly.
        Assert.Equal((Repo.ChartBucket.Gunluk, 31), (month.Bucket, month.Series.Count));
        Assert.Equal(Repo.ChartBucket.Haftalik, Repo.Dashboard(Today.AddDays(-31), Today).Bucket);

        var quarter = Repo.Dashboard(Today.AddMonths(-3).AddDays(1), Today);
        Assert.Equal(Repo.ChartBucket.Haftalik, quarter.Bucket);
        // The first weekly bucket starts at the range start, and each later one starts on a
        // Monday, so the count depends on today's weekday. The 170 includes the sale from 40 days
        // ago.
        Assert.InRange(quarter.Series.Count, 13, 15);
        Assert.Equal(170m, quarter.Sales);
        AssertCoversRange(quarter);
        Assert.All(quarter.Series.Skip(1), s => Assert.Equal(DayOfWeek.Monday, s.From.DayOfWeek));

        // Weekly buckets hold up to 186 days, and 187 days switch to monthly. After the first,
        // each monthly bucket starts on day 1.
        Assert.Equal(Repo.ChartBucket.Haftalik, Repo.Dashboard(Today.AddDays(-185), Today).Bucket);
        Assert.Equal(Repo.ChartBucket.Aylik, Repo.Dashboard(Today.AddDays(-186), Today).Bucket);

        var year = Repo.Dashboard(Today.AddYears(-1).AddDays(1), Today);
        Assert.Equal(Repo.ChartBucket.Aylik, year.Bucket);
        Assert.Contains(year.Series.Count, new[] { 12, 13 });
        Assert.Equal(170m, year.Sales);
        AssertCoversRange(year);
        Assert.All(year.Series.Skip(1), s => Assert.Equal(1, s.From.Day));

        // A reversed range gives the same result as the same range in order.
        var reversed = Repo.Dashboard(Today, Today.AddDays(-9));
        Assert.Equal((ten.From, ten.To, ten.Sales, ten.Series.Count), (reversed.From, reversed.To, reversed.Sales, reversed.Series.Count));
    }
}
