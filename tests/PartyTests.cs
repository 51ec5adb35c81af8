/*
 * Checks that a party's balance as listed by Repo.Parties agrees with the running balance on the
 * last row of Repo.Statement, for a customer and for a supplier. Documents are saved through
 * DocumentService with service lines that have no product, and cash moves go through Repo.Save, so
 * both invoice totals and cash movements feed the balance.
 */
using BelvoRo.Data;
using BelvoRo.Services;
using Xunit;

namespace BelvoRo.Tests;

public class PartyTests : TestDb
{
    /// <summary>
    /// Saves a single line with no product; currency and rate let a foreign-currency document be
    /// converted by ExchangeRate.
    /// </summary>
    private static Document SaveDoc(DocType type, long partyId, decimal qty, decimal price, decimal vat, decimal discount = 0, decimal rate = 1, string currency = "TRY")
    {
        var d = DocumentService.New(type);
        d.PartyId = partyId;
        d.Currency = currency;
        d.ExchangeRate = rate;
        DocumentService.Save(d, [new DocumentLine { Description = "Hizmet", Quantity = qty, UnitId = 1, UnitPrice = price, VatRate = vat, DiscountRate = discount }]);
        return d;
    }

    /// <summary>
    /// Looks up a cash account by code; Single throws if the code is missing or repeated.
    /// </summary>
    private static long CashAccount(string code) => Repo.CashAccounts().Single(a => a.Code == code).Id;

    [Fact]
    public void Party_CustomerBalanceInListEqualsLastStatementBalance()
    {
        var customer = new Party { Title = "Örnek Müşteri A.Ş.", Kind = PartyKind.Musteri };
        Repo.Save(customer);
        var inv = SaveDoc(DocType.SatisFatura, customer.Id, 12, 10, 10, discount: 5);
        // USD invoice: 1 × 10 plus 20 % VAT = 12, which at rate 30 counts as 360.
        SaveDoc(DocType.SatisFatura, customer.Id, 1, 10, 20, rate: 30, currency: "USD");
        // The return, 1 × 50 plus 20 % = 60, lowers the balance; the zero-priced despatch adds
        // nothing.
        SaveDoc(DocType.SatisIadeFatura, customer.Id, 1, 50, 20);
        SaveDoc(DocType.GidenIrsaliye, customer.Id, 3, 0, 0);
        Repo.Save(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = CashAccount("K001"), PartyId = customer.Id, Amount = 100 });

        Assert.Equal(125.40m, inv.GrandTotal);
        var listed = Repo.Parties(PartyKind.Musteri).Single(p => p.Id == customer.Id);
        // 125.40 + 360 − 60 − 100 = 325.40.
        Assert.Equal(125.40m + 360m - 60m - 100m, listed.Balance);

        var statement = Repo.Statement(customer.Id);
        // Four rows: two invoices, the return and the collection; the despatch does not appear.
        Assert.Equal(4, statement.Count);
        Assert.Equal(listed.Balance, statement.Last().Balance);
        var collection = statement.Single(r => r.Type == "Tahsilat");
        // A collection is a credit on the customer's statement.
        Assert.Equal((0m, 100m), (collection.Debit, collection.Credit));
    }

    [Fact]
    public void Party_SupplierInvoiceAndPaymentGiveDebtOnBothViews()
    {
        var supplier = new Party { Title = "Tedarikçi Ltd.", Kind = PartyKind.Tedarikci };
        Repo.Save(supplier);
        SaveDoc(DocType.AlisFatura, supplier.Id, 2, 100, 0);
        SaveDoc(DocType.AlisIadeFatura, supplier.Id, 1, 50, 0);
        Repo.Save(new CashMove { Kind = CashMoveKind.Odeme, AccountId = CashAccount("B001"), PartyId = supplier.Id, Amount = 100 });

        var listed = Repo.Parties(PartyKind.Tedarikci).Single(p => p.Id == supplier.Id);
        // The purchase of 200 minus the return of 50 is 150 owed, and the payment of 100 leaves
        // 50, shown as −50 both in the list and on the statement.
        Assert.Equal(-50m, listed.Balance);
        Assert.Equal(listed.Balance, Repo.Statement(supplier.Id).Last().Balance);
    }
}
