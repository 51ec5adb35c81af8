/*
 * Builds a grid page of cash and bank account movements with a running balance, filtered by an
 * account combo and a date range. Open stores a pending account in a static field, which the next
 * constructed view reads once to preselect the combo and then clears. Changing either filter
 * reloads the grid through the Load callback. The tool buttons open the editor for a new movement
 * of a given kind and reload only when it reports success.
 */
using System.Windows.Controls;
using BelvoRo.Data;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>Kasa/banka hesapları defteri — hesap hareketleri ve yürüyen bakiye.</summary>
public sealed class CashBookView : ContentControl
{
    /// <summary>
    /// Shared by all instances: written by Open, read and reset to null in the constructor.
    /// </summary>
    private static long? _pendingAccount;

    /// <summary>Bir hesaba derinlemesine iner.</summary>
    public static void Open(long accountId)
    {
        _pendingAccount = accountId;
        Shell.Window.Select("cashBook");
    }

    public CashBookView()
    {
        // Declared before assignment because the RangeChanged handler below captures it; the
        // handlers only run after page is assigned.
        GridPage page = null!;
        // The value 0 stands for all accounts; SelectedAccount turns it into null.
        var accounts = new List<Option> { new(0L, "Tüm hesaplar") };
        accounts.AddRange(Repo.CashAccounts(false).Select(a => new Option(a.Id, a.Display)));
        // Falls back to the first entry when nothing is pending or the pending id is not in the
        // list.
        var combo = new ComboBox
        {
            ItemsSource = accounts, DisplayMemberPath = "Text", Width = 260,
            SelectedItem = accounts.FirstOrDefault(a => (long)a.Value == _pendingAccount) ?? accounts[0]
        };
        // Cleared so views built later start on all accounts.
        _pendingAccount = null;
        var range = new KolayTarih(KolayTarihPreset.BuAy);
        range.RangeChanged += (_, _) => page.Reload();

        page = new GridPage("Kasa Defteri", "Hesap hareketleri ve yürüyen bakiye");
        combo.SelectionChanged += (_, _) => page.Reload();
        // Selecting account 5 yields 5, while the all-accounts entry yields null for
        // Repo.CashMoves.
        long? SelectedAccount() => combo.SelectedItem is Option o && o.Value is long v && v != 0 ? v : null;
        page.Filter(combo).Filter(range)
            .ToolButton("+ Tahsilat", () => New(CashMoveKind.Tahsilat))
            .ToolButton("+ Ödeme", () => New(CashMoveKind.Odeme))
            .ToolButton("+ Gelir", () => New(CashMoveKind.Gelir))
            .ToolButton("+ Gider", () => New(CashMoveKind.Gider))
            .ToolButton("Virman", () => New(CashMoveKind.Virman))
            .Date("Tarih", nameof(CashMove.Date), 100).Badge("İşlem", nameof(CashMove.KindText), 110)
            .Col("Hesap", nameof(CashMove.AccountName), 150).Col("Cari", nameof(CashMove.PartyTitle), 180)
            .Col("Açıklama", nameof(CashMove.Description)).Col("Belge No", nameof(CashMove.DocNo), 110)
            .Col("Vade", nameof(CashMove.DueDate), 100, "dd.MM.yyyy")
            .Money("Giriş", nameof(CashMove.In), 120).Money("Çıkış", nameof(CashMove.Out), 120)
            .Money("Bakiye", nameof(CashMove.RunningBalance), 130, colored: true)
            .Load(_ => Repo.CashMoves(SelectedAccount(), range.From, range.To))
            .OnEdit(async o =>
            {
                var m = (CashMove)o;
                // Rows with Id 0 cannot be edited, and the summary leaves them out of its count
                // and totals.
                if (m.Id == 0) return false;
                if (m.ExpenseId is not null)
                {
                    await Shell.Alert("Masraf kaydı", "Bu hareket bir masraf kaydından oluştu. Masraflar ekranından düzenleyin.",
                        Shell.Kind.Info);
                    return false;
                }
                return await Editors.CashMove(Repo.CashMove(m.Id));
            })
            .OnDelete(o => Repo.DeleteCashMove(((CashMove)o).Id), o => $"{((CashMove)o).KindText} {((CashMove)o).Amount:N2}")
            .Summary(items =>
            {
                var rows = items.Cast<CashMove>().Where(m => m.Id != 0).ToList();
                // Unlike rows, this takes the last item even when its Id is 0.
                var last = items.Cast<CashMove>().LastOrDefault();
                return $"{rows.Count} hareket  ·  Giriş: {rows.Sum(m => m.In):N2}  ·  Çıkış: {rows.Sum(m => m.Out):N2}"
                    + (SelectedAccount() is not null && last is not null ? $"  ·  Dönem sonu bakiye: {last.RunningBalance:N2}" : "");
            });

        async Task New(CashMoveKind kind)
        {
            // When all accounts are shown, the new movement starts with AccountId 0.
            if (await Editors.CashMove(new CashMove { Kind = kind, AccountId = SelectedAccount() ?? 0 })) page.Reload();
        }
        Content = page;
    }
}
