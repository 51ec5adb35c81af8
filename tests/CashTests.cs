/*
 * Checks cash bookkeeping in Repo on the TestDb database, where account 1 starts at a zero balance
 * and a move saved without a Date falls on today. A transfer (Virman) is kept as two linked halves
 * that are edited and deleted together, and it needs a different target. An expense owns its one
 * cash move. A single account's book opens with a carried-balance row.
 */
using BelvoRo.Data;
using Xunit;

namespace BelvoRo.Tests;

public class CashTests : TestDb
{
    static readonly DateTime Today = DateTime.Today;

    static CashAccount NewBank(decimal opening = 0)
    {
        var a = new CashAccount { Type = CashAccountType.Banka, Name = "Ziraat", OpeningBalance = opening };
        Repo.Save(a);
        return a;
    }

    static decimal Balance(long accountId) => Repo.CashAccounts().Single(a => a.Id == accountId).Balance;

    [Fact]
    public void Cash_TransferWritesTwoLinkedRowsAndMovesBothBalances()
    {
        var bank = NewBank();
        Repo.Save(new CashMove { Kind = CashMoveKind.Virman, AccountId = 1, TargetAccountId = bank.Id, Amount = 40, Description = "Yatırılan" });

        var rows = Repo.CashMoves(null, Today, Today);
        Assert.Equal(2, rows.Count);
        var source = rows.Single(r => r.AccountId == 1);
        var target = rows.Single(r => r.AccountId == bank.Id);
        // The source half leaves (-1) and the target half enters (+1), and each half's LinkedId
        // points at the other half.
        Assert.Equal((-1, 1), (source.Direction, target.Direction));
        Assert.Equal((target.Id, source.Id), (source.LinkedId, target.LinkedId));
        Assert.Equal((40m, "Yatırılan"), (target.Amount, target.Description));
        Assert.Equal((-40m, 40m), (Balance(1), Balance(bank.Id)));

        // Loading the target half by its id gives the transfer as seen from the source half, so an
        // edit always reads account 1 to the bank.
        var edit = Repo.CashMove(target.Id)!;
        Assert.Equal((source.Id, 1L, bank.Id), (edit.Id, edit.AccountId, edit.TargetAccountId));
        edit.Amount = 50;
        Repo.Save(edit);
        // Saving the edit rewrites both halves instead of adding rows, so there are still two rows
        // and 50 replaces 40 on both balances.
        Assert.Equal(2, Repo.CashMoves(null, Today, Today).Count);
        Assert.Equal((-50m, 50m), (Balance(1), Balance(bank.Id)));

        // Deleting either half removes the whole transfer and puts both balances back to zero.
        Repo.DeleteCashMove(Repo.CashMoves(bank.Id, Today, Today).Last().Id);
        Assert.Empty(Repo.CashMoves(null, Today, Today));
        Assert.Equal((0m, 0m), (Balance(1), Balance(bank.Id)));
    }

    [Fact]
    public void Cash_TransferNeedsAnotherTargetAccount()
    {
        // A missing target and a target equal to the source account are both refused before
        // anything is written.
        foreach (var target in new long?[] { null, 1 })
            Assert.Throws<InvalidOperationException>(() =>
                Repo.Save(new CashMove { Kind = CashMoveKind.Virman, AccountId = 1, TargetAccountId = target, Amount = 40 }));

        Assert.Empty(Repo.CashMoves(null, Today, Today));
    }

    [Fact]
    public void Cash_EditedTransferKeepsNoStaleRowOrLink()
    {
        var bank = NewBank();
        Repo.Save(new CashMove { Kind = CashMoveKind.Virman, AccountId = 1, TargetAccountId = bank.Id, Amount = 40 });
        var edit = Repo.CashMove(Repo.CashMoves(1, Today, Today).Last().Id)!;

        // A refused edit, then the corrected one, still leaves exactly the two halves.
        edit.TargetAccountId = 1;
        Assert.Throws<InvalidOperationException>(() => Repo.Save(edit));
        edit.TargetAccountId = bank.Id;
        edit.Amount = 50;
        Repo.Save(edit);
        Assert.Equal(2, Repo.CashMoves(null, Today, Today).Count);

        // Turned into an income, it drops the old link, so deleting it spares a later move.
        edit.Kind = CashMoveKind.Gelir;
        edit.TargetAccountId = null;
        Repo.Save(edit);
        var other = new CashMove { Kind = CashMoveKind.Gelir, AccountId = bank.Id, Amount = 7 };
        Repo.Save(other);
        Repo.DeleteCashMove(edit.Id);
        Assert.NotNull(Repo.CashMove(other.Id));
    }

    [Fact]
    public void Cash_ExpenseOwnsItsCashMove()
    {
        var e = new Expense { CategoryId = 2, AccountId = 1, Amount = 10, Description = "Kira payı", DocNo = "M-1" };
        Repo.Save(e);

        var move = Assert.Single(Repo.CashMoves(null, Today, Today));
        // The move is an outgoing Masraf tied back to the expense by ExpenseId. Its text is the
        // category name (Kira for category 2 here), then ": " and the expense description.
        Assert.Equal((CashMoveKind.Masraf, -1, 10m, e.Id), (move.Kind, move.Direction, move.Amount, move.ExpenseId));
        Assert.Equal(("Kira: Kira payı", "M-1"), (move.Description, move.DocNo));
        Assert.Equal(-10, Balance(1));

        Assert.Throws<InvalidOperationException>(() => Repo.DeleteCashMove(move.Id));
        Assert.Single(Repo.CashMoves(null, Today, Today));

        var bank = NewBank();
        e.Amount = 15;
        e.AccountId = bank.Id;
        e.Description = null;
        Repo.Save(e);
        // Changing the expense updates its one move: the move goes to the bank and takes 15, and
        // with no description only the category name is left. Account 1 goes back to 0.
        move = Assert.Single(Repo.CashMoves(null, Today, Today));
        Assert.Equal((bank.Id, 15m, "Kira"), (move.AccountId, move.Amount, move.Description));
        Assert.Equal((0m, -15m), (Balance(1), Balance(bank.Id)));

        Repo.DeleteExpense(e.Id);
        Assert.Empty(Repo.CashMoves(null, Today, Today));
        Assert.Empty(Repo.Expenses(Today, Today));
    }

    [Fact]
    public void Cash_BookShowsCarriedAndRunningBalance()
    {
        // Worked book for the bank from two days ago to today. The 100 opening plus the 50 from
        // five days ago carry 150; +30 gives 180 and -20 gives 160. The 999 on account 1 and the 7
        // dated tomorrow fall outside.
        var bank = NewBank(opening: 100);
        Repo.Save(new CashMove { Kind = CashMoveKind.Gelir, AccountId = bank.Id, Amount = 50, Date = Today.AddDays(-5) });
        Repo.Save(new CashMove { Kind = CashMoveKind.Gelir, AccountId = bank.Id, Amount = 30, Date = Today.AddDays(-2) });
        Repo.Save(new CashMove { Kind = CashMoveKind.Gider, AccountId = bank.Id, Amount = 20, Date = Today });
        Repo.Save(new CashMove { Kind = CashMoveKind.Gelir, AccountId = 1, Amount = 999, Date = Today });
        Repo.Save(new CashMove { Kind = CashMoveKind.Gider, AccountId = bank.Id, Amount = 7, Date = Today.AddDays(1) });

        var book = Repo.CashMoves(bank.Id, Today.AddDays(-2), Today);
        Assert.Equal(["Devreden bakiye", null, null], book.Select(r => r.Description));
        Assert.Equal([150m, 180m, 160m], book.Select(r => r.RunningBalance));
        Assert.Equal([0m, 30m, 0m], book.Select(r => r.In));
        Assert.Equal([0m, 0m, 20m], book.Select(r => r.Out));
        // The carried row is built by Repo with Id 0 and no In or Out, and it appears only when
        // one account is asked for, not in the all-accounts list.
        Assert.Equal(0, book[0].Id);

        Assert.DoesNotContain(Repo.CashMoves(null, Today.AddDays(-2), Today), r => r.Id == 0);
    }
}
