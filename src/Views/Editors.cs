/*
 * Builds and opens the edit dialogs for parties, cash accounts, cash movements and expenses, plus
 * a generic one for any class. Each method fills a FormBuilder bound to the passed object. It then
 * hands that form to Dialogs.EditAsync, with a title chosen by whether the record's Id is zero,
 * and saves through Repo inside the dialog's save callback. Party and CashMove pass a validator
 * that returns an error string, where null means pass, ahead of the save. The other methods check
 * inside the save callback and throw InvalidOperationException.
 */
using System.Linq;
using System.Threading.Tasks;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;

namespace BelvoRo.Views;

public static class Editors
{
    /// <summary>
    /// The caller's build callback adds the fields. The save callback receives the same item
    /// instance the form was bound to, and it runs only from the dialog's save path.
    /// </summary>
    public static Task<bool> Simple<T>(string title, T item, Action<T> save, Action<FormBuilder> build) where T : class
    {
        var f = new FormBuilder(item);
        build(f);
        return Dialogs.EditAsync(title, f, () => save(item), 460);
    }

    public static Task<bool> Party(Party p)
    {
        var f = new FormBuilder(p);
        // Each When call sits right after the field it governs, and its lambda is read at run
        // time. As IsPerson is toggled, Unvan shows for companies and Ad/Soyad show for persons.
        f.Section("Genel")
            .Combo("Cari türü", nameof(Data.Party.Kind), Lookups.PartyKinds)
            .Text("Cari kodu", nameof(Data.Party.Code), hint: "İsteğe bağlı")
            .Switch("Şahıs (gerçek kişi)", nameof(Data.Party.IsPerson))
            .Switch("Aktif", nameof(Data.Party.IsActive))
            .Text("Unvan", nameof(Data.Party.Title), 2)
            .When(() => !p.IsPerson)
            .Text("Ad", nameof(Data.Party.FirstName))
            .When(() => p.IsPerson)
            .Text("Soyad", nameof(Data.Party.LastName))
            .When(() => p.IsPerson)
            .Text("VKN / TCKN", nameof(Data.Party.TaxNo), hint: "10 hane VKN · 11 hane TCKN", maxLength: 11)
            .Text("Vergi dairesi", nameof(Data.Party.TaxOffice));

        // e-Fatura mükellefiyet sorgusu
        var query = new System.Windows.Controls.Button
        {
            Content = "GİB'den sorgula",
            Margin = new System.Windows.Thickness(0, 22, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ToolTip = "Seçili entegratör üzerinden e-Fatura mükellefiyetini sorgular",
        };
        // The query button goes in as a custom control between the switch and the alias field. Its
        // click handler is wired further down because it needs only p and the button itself.
        f.Section("e-Fatura")
            .Switch("e-Fatura mükellefi", nameof(Data.Party.IsEInvoice))
            .Custom(null, query)
            .Text("Posta kutusu etiketi (alias)", nameof(Data.Party.EInvoiceAlias), 2, hint: "urn:mail:defaultpk@firma.com.tr")
            .When(() => p.IsEInvoice);
        f.Section("İletişim & Adres")
            .Text("Telefon", nameof(Data.Party.Phone))
            .Text("E-posta", nameof(Data.Party.Email))
            .Text("Adres", nameof(Data.Party.Address), 2)
            .Text("İlçe", nameof(Data.Party.District))
            .Text("İl", nameof(Data.Party.City))
            .Text("Ülke", nameof(Data.Party.Country))
            .Text("Posta kodu", nameof(Data.Party.PostalCode))
            .Text("Web sitesi", nameof(Data.Party.Web))
            .Text("IBAN", nameof(Data.Party.Iban))
            .Multiline("Not", nameof(Data.Party.Note));

        query.Click += async (_, _) =>
        {
            // If no integrator is configured, or the tax number is blank, a warning toast appears
            // and no request is sent.
            var provider = EInvoiceService.Provider;
            if (provider == null) { Shell.Toast("Önce Ayarlar'dan entegratör seçin", Shell.Kind.Warning); return; }
            if (string.IsNullOrWhiteSpace(p.TaxNo)) { Shell.Toast("VKN/TCKN girin", Shell.Kind.Warning); return; }
            // The button is disabled while the request runs so repeated clicks cannot start
            // overlapping queries. The finally block turns it back on even after an exception.
            query.IsEnabled = false;
            try
            {
                var r = await provider.QueryUserAsync(p.TaxNo.Trim());
                // A null result means the chosen integrator has no lookup. A value carries the
                // e-invoice flag and an optional alias.
                if (r == null)
                    await Shell.Alert("Sorgu", provider.Name + " entegrasyonunda mükellef sorgusu desteklenmiyor.", Shell.Kind.Info);
                else
                {
                    p.IsEInvoice = r.Value.EInvoice;
                    // The alias is replaced only when the service returns one, so an existing
                    // alias survives a result without one. The message asks the user to save and
                    // reopen the card to see the new values.
                    if (r.Value.Alias != null) p.EInvoiceAlias = r.Value.Alias;
                    await Shell.Alert("Sorgu sonucu",
                        r.Value.EInvoice
                            ? "e-Fatura mükellefi.\nEtiket: " + (r.Value.Alias ?? "—")
                              + "\n\nDeğişiklikleri görmek için kartı kaydedip yeniden açın."
                            : "e-Fatura mükellefi değil — e-Arşiv kesilmelidir.",
                        r.Value.EInvoice ? Shell.Kind.Success : Shell.Kind.Info);
                }
            }
            catch (Exception ex) { await Shell.Alert("Sorgu başarısız", ex.Message, Shell.Kind.Error); }
            finally { query.IsEnabled = true; }
        };

        // Runs before the dialog opens, so a person card never keeps a stale company title even
        // though the Unvan field is hidden for it; the heading keeps the stored title.
        var heading = p.Title;
        if (p.IsPerson) p.Title = ""; // şahıslarda unvan yerine Ad/Soyad kullanılır
        // New cards are titled Yeni Tedarikçi for the supplier kind and Yeni Müşteri otherwise.
        // Existing cards use the title captured before it was cleared.
        return Dialogs.EditAsync(p.Id == 0 ? (p.Kind == PartyKind.Tedarikci ? "Yeni Tedarikçi" : "Yeni Müşteri") : heading, f.Build(2),
        () =>
        {
            var err = f.Validate();
            if (err != null) return err;
            if (!p.IsPerson && string.IsNullOrWhiteSpace(p.Title)) return "Unvan zorunludur.";
            // A person passes with an empty first name only if Title is non-empty, which can no
            // longer hold once it has been cleared above.
            if (p.IsPerson && string.IsNullOrWhiteSpace(p.FirstName) && string.IsNullOrWhiteSpace(p.Title)) return "Ad zorunludur.";
            // The tax number is optional, but when given it must be 10 or 11 characters after
            // trimming, all digits. Example: 123456789 (9 digits) is rejected and 12345678901
            // passes.
            var d = (p.TaxNo ?? "").Trim();
            if (d.Length > 0 && ((d.Length != 10 && d.Length != 11) || !d.All(char.IsDigit))) return "VKN 10, TCKN 11 haneli olmalıdır.";
            return null;
        }, () => Repo.Save(p), 720);
    }

    public static Task<bool> CashAccount(CashAccount a)
    {
        var f = new FormBuilder(a);
        // Bank name, branch, account no and IBAN appear only for Banka, KrediKarti and
        // KendiCekimiz accounts. Currency options use the code as both value and label.
        f.Combo("Hesap türü", nameof(Data.CashAccount.Type), Lookups.CashTypes)
            .Text("Kod", nameof(Data.CashAccount.Code))
            .Text("Hesap adı", nameof(Data.CashAccount.Name), 2, required: true)
            .Combo("Para birimi", nameof(Data.CashAccount.Currency), Lookups.Currencies.Select(c => new Option(c, c)).ToList())
            .Number("Açılış bakiyesi", nameof(Data.CashAccount.OpeningBalance))
            .Text("Banka adı", nameof(Data.CashAccount.BankName)).When(() => a.Type is CashAccountType.Banka or CashAccountType.KrediKarti or CashAccountType.KendiCekimiz)
            .Text("Şube", nameof(Data.CashAccount.Branch)).When(() => a.Type is CashAccountType.Banka or CashAccountType.KrediKarti or CashAccountType.KendiCekimiz)
            .Text("Hesap no", nameof(Data.CashAccount.AccountNo)).When(() => a.Type is CashAccountType.Banka or CashAccountType.KrediKarti or CashAccountType.KendiCekimiz)
            .Text("IBAN", nameof(Data.CashAccount.Iban), hint: "TR00 0000 0000 0000 0000 0000 00", maxLength: 34).When(() => a.Type is CashAccountType.Banka or CashAccountType.KrediKarti or CashAccountType.KendiCekimiz)
            .Multiline("Not", nameof(Data.CashAccount.Note))
            .Switch("Aktif", nameof(Data.CashAccount.IsActive));
        return Dialogs.EditAsync(a.Id == 0 ? "Yeni Kasa / Banka Hesabı" : a.Name, f, () =>
        {
            if (!string.IsNullOrWhiteSpace(a.Iban))
            {
                // Spaces are stripped and letters uppercased before the check, and the normalized
                // form is what gets stored. IbanValid converts letters by their offset from 'A',
                // which assumes uppercase, so this step must come first.
                a.Iban = a.Iban.Replace(" ", "").ToUpperInvariant();
                if (!IbanValid(a.Iban)) throw new InvalidOperationException("IBAN geçersiz görünüyor (kontrol hanesi tutmuyor).");
            }
            Repo.Save(a);
        }, 640);
    }

    /// <summary>IBAN kontrol hanesi — ISO 7064 mod 97 algoritması.</summary>
    public static bool IbanValid(string iban)
    {
        // Lengths outside 15..34 fail at once.
        if (iban.Length < 15 || iban.Length > 34) return false;
        // Moves the first four characters to the end, then turns each letter into two digits (A=10
        // … Z=35). For example, T gives 29 and R gives 27. Any character that is neither letter
        // nor digit rejects the IBAN.
        var r = iban.Substring(4) + iban.Substring(0, 4);
        var n = new System.Text.StringBuilder();
        foreach (char ch in r)
            if (char.IsLetter(ch)) n.Append(ch - 'A' + 10); else if (char.IsDigit(ch)) n.Append(ch); else return false;
        // The digit string is too long for any integer type, so the remainder is folded in one
        // digit at a time. Because mod stays below 97, mod * 10 + 9 never exceeds 969. A valid
        // IBAN leaves remainder 1.
        long mod = 0;
        foreach (char digit in n.ToString())
            mod = (mod * 10 + (digit - '0')) % 97;
        return mod == 1;
    }

    public static Task<bool> CashMove(CashMove m)
    {
        var accounts = Repo.CashAccounts(true);
        // A new movement with no account gets the first listed account, falling back to 1 when the
        // list is empty.
        if (m.AccountId == 0) m.AccountId = accounts.FirstOrDefault()?.Id ?? 1;
        // Only these five kinds are offered, each labelled through Lookups.CashMoveKindName.
        var kinds = new[] { CashMoveKind.Tahsilat, CashMoveKind.Odeme, CashMoveKind.Gelir, CashMoveKind.Gider, CashMoveKind.Virman }
            .Select(k => new Option(k, Lookups.CashMoveKindName(k))).ToList();
        var f = new FormBuilder(m);
        // Target account shows only for Virman, and the party picker only for Tahsilat and Odeme.
        // The picker searches suppliers for Odeme and customers otherwise. Due date and serial no
        // show only when the selected account's type counts as a portfolio, looked up in the
        // accounts loaded above.
        f.Combo("İşlem", nameof(Data.CashMove.Kind), kinds)
            .Date("Tarih", nameof(Data.CashMove.Date))
            .Combo("Hesap", nameof(Data.CashMove.AccountId), accounts, "Display", "Id", 2, true)
            .Combo("Hedef hesap", nameof(Data.CashMove.TargetAccountId), accounts, "Display", "Id", 2).When(() => m.Kind == CashMoveKind.Virman)
            .PartyPick("Cari", nameof(Data.CashMove.PartyId), () => m.Kind == CashMoveKind.Odeme ? PartyKind.Tedarikci : PartyKind.Musteri, 2).When(() => m.Kind is CashMoveKind.Tahsilat or CashMoveKind.Odeme)
            .Number("Tutar", nameof(Data.CashMove.Amount))
            .Text("Belge / makbuz no", nameof(Data.CashMove.DocNo))
            .Date("Vade tarihi", nameof(Data.CashMove.DueDate))
                .When(() => { var acc = accounts.FirstOrDefault(a => a.Id == m.AccountId); return acc != null && Lookups.IsPortfolio(acc.Type); })
            .Text("Çek / senet seri no", nameof(Data.CashMove.SerialNo))
                .When(() => { var acc = accounts.FirstOrDefault(a => a.Id == m.AccountId); return acc != null && Lookups.IsPortfolio(acc.Type); })
            .Text("Açıklama", nameof(Data.CashMove.Description), 2);
        return Dialogs.EditAsync(m.Id == 0 ? "Kasa / Banka İşlemi" : "İşlemi Düzenle", f.Build(2), () =>
        {
            if (m.Amount <= 0) return "Tutar sıfırdan büyük olmalı.";
            if ((m.Kind is CashMoveKind.Tahsilat or CashMoveKind.Odeme) && m.PartyId == null)
                return "Tahsilat/ödeme için cari seçin.";
            // Clears a party left over after the kind is switched away from Tahsilat/Odeme, so
            // only those kinds keep a PartyId. This runs before f.Validate, so the clearing sticks
            // even when form validation then fails.
            if (m.Kind is not (CashMoveKind.Tahsilat or CashMoveKind.Odeme)) m.PartyId = null;
            return f.Validate();
        },
        () =>
        {
            Repo.Save(m);
            Shell.Toast(Lookups.CashMoveKindName(m.Kind) + " kaydedildi", Shell.Kind.Success);
        }, 640);
    }

    public static Task<bool> Expense(Expense e)
    {
        var f = new FormBuilder(e);
        // VAT rates are labelled without decimals, so 20 shows as %20.
        f.Date("Tarih", nameof(Data.Expense.Date))
            .Combo("Masraf türü", nameof(Data.Expense.CategoryId), Repo.ExpenseCategories(), "Name", "Id", 1, true)
            .Combo("Ödendiği hesap", nameof(Data.Expense.AccountId), Repo.CashAccounts(true), "Display", "Id", 2, true)
            .Number("Tutar (KDV dahil)", nameof(Data.Expense.Amount))
            .Combo("KDV %", nameof(Data.Expense.VatRate), Lookups.VatRates.Select(v => new Option(v, $"%{v:N0}")).ToList())
            .Text("Belge no", nameof(Data.Expense.DocNo))
            .Text("Açıklama", nameof(Data.Expense.Description), 2);
        return Dialogs.EditAsync(e.Id == 0 ? "Yeni Masraf" : "Masraf", f, () =>
        {
            // A non-positive amount throws before Repo.Save, so nothing is stored.
            if (e.Amount <= 0) throw new InvalidOperationException("Tutar sıfırdan büyük olmalı.");
            Repo.Save(e);
        }, 600);
    }
}
