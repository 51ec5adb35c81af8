/*
 * Builds the back-office screens for the point-of-sale side: cashiers, devices, retail sales and
 * shifts. Each screen is a GridPage configured by chained calls that add columns, a loader backed
 * by PosRepo, and row handlers. The cashier and device editors bind a FormBuilder to the entity
 * and hand Dialogs.EditAsync a validation closure, which returns an error string or null, and a
 * save closure. The sales and shift grids each own a date-range filter whose change event reloads
 * the page.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>Cihazlar / Kasiyerler / Perakende Satışlar / Vardiyalar ekranları.</summary>
public static class PosPages
{
    /// <summary>
    /// Value and label are the same text, so the stored role string is exactly what the combo
    /// shows.
    /// </summary>
    private static readonly Option[] Roles = [new("Kasiyer", "Kasiyer"), new("Yönetici", "Yönetici")];
    /// <summary>
    /// DeviceEditor shows the fiscal device fields only while FiscalMode equals "pavo"; "none"
    /// hides them.
    /// </summary>
    private static readonly Option[] FiscalModes = [new("none", "Yok (mali cihaz kullanılmaz)"), new("pavo", "Pavo ÖKC")];

    /// <summary>
    /// Editing does not hand the grid row to the editor: it passes the object PosRepo.Cashier
    /// returns for that row's Id.
    /// </summary>
    public static GridPage CashiersPage() => new GridPage("Kasiyerler", "LordeVio'ta PIN ile giriş yapan kullanıcılar ve yetkileri")
        .Col("Ad", "Name")
        .Badge("Rol", "Role", 110)
        .Col("Depo", "WarehouseText", 150)
        .Col("PIN", "PinText", 80)
        .Check("İndirim", "CanApplyDiscount", 70)
        .Col("Maks. %", "MaxDiscountPercent", 70, "N0", true)
        .Check("Cari değiştir", "CanSwitchPartner", 95)
        .Check("Veresiye", "CanSellOnCredit", 75)
        .Check("Aktif", "IsActive", 60)
        .Load(s => PosRepo.Cashiers(s))
        .OnNew(() => CashierEditor(new Cashier()), "+  Yeni")
        .OnEdit(o => CashierEditor(PosRepo.Cashier(((Cashier)o).Id)))
        .OnDelete(o => PosRepo.DeleteCashier(((Cashier)o).Id), o => ((Cashier)o).Name);

    /// <summary>
    /// The two PIN boxes are not bound to the form. They are read only inside the validation and
    /// save closures, so the typed PIN reaches the cashier only through NewPin. The "Maks. indirim
    /// %" field is visible only while CanApplyDiscount is on.
    /// </summary>
    public static Task<bool> CashierEditor(Cashier c)
    {
        // Id 0 stands for "all warehouses". This list feeds the "WarehouseSel" property rather
        // than a warehouse id field.
        var warehouseOpts = new List<Option> { new(0L, "Tüm depolar") };
        warehouseOpts.AddRange(Repo.Warehouses().Select(w => new Option(w.Id, w.Name)));

        // MaxLength stops input after eight characters. The lower bound and the digits-only rule
        // are enforced in validation through PosRepo.IsValidPin.
        var pin = new PasswordBox { MaxLength = 8 };
        var pin2 = new PasswordBox { MaxLength = 8 };
        // The hint changes with HasPin: an existing PIN is kept when both boxes are left empty.
        var hint = Dialogs.Text(c.HasPin
            ? "PIN tanımlı. Değiştirmek için yeni PIN girin; boş bırakılırsa mevcut PIN korunur."
            : "4–8 haneli rakam. LordeVio girişinde kullanılır.", 11.5, "TextFaintBrush");
        hint.TextWrapping = TextWrapping.Wrap;

        var f = new FormBuilder(c);
        f.Section("Genel")
            .Text("Ad Soyad", nameof(c.Name), 2, true, null, 0)
            .Combo("Rol", nameof(c.Role), Roles, null, "Value", 1, false)
            .Combo("Depo", "WarehouseSel", warehouseOpts, null, "Value", 1, false)
         .Section(c.HasPin ? "PIN (değiştir)" : "PIN")
            .Custom(c.HasPin ? "Yeni PIN" : "PIN", pin, 1)
            .Custom("PIN (tekrar)", pin2, 1)
            .Custom(null, hint, 2)
         .Section("Yetkiler")
            .Switch("İndirim yapabilir", nameof(c.CanApplyDiscount), 1)
            .Number("Maks. indirim %", nameof(c.MaxDiscountPercent), 1, "N0").When(() => c.CanApplyDiscount)
            .Switch("Cari değiştirebilir", nameof(c.CanSwitchPartner), 1)
            .Switch("Veresiye satabilir", nameof(c.CanSellOnCredit), 1)
            .Switch("Aktif", nameof(c.IsActive), 1);

        return Dialogs.EditAsync(c.Id == 0 ? "Yeni Kasiyer" : c.Name, f.Build(2),
            () =>
            {
                // The checks run in order and the first failure wins. For example, an existing
                // cashier with both boxes empty passes the match and format checks and skips the
                // new-cashier check. A new cashier with both boxes empty passes the first two and
                // fails the third.
                var error = f.Validate();
                if (error != null) return error;
                if (pin.Password != pin2.Password) return "PIN'ler aynı değil.";
                if (pin.Password.Length > 0 && !PosRepo.IsValidPin(pin.Password)) return "PIN 4–8 haneli rakamlardan oluşmalıdır.";
                if (c.Id == 0 && pin.Password.Length == 0) return "Yeni kasiyer için PIN girin.";
                // The discount range is checked even when the discount switch is off, because the
                // stored value is validated regardless.
                if (c.MaxDiscountPercent < 0m || c.MaxDiscountPercent > 100m) return "Maks. indirim 0–100 arasında olmalı.";
                return null;
            },
            () =>
            {
                // An empty box gives a null NewPin, which matches the hint's promise that the
                // current PIN is kept.
                c.NewPin = pin.Password.Length > 0 ? pin.Password : null;
                PosRepo.Save(c);
                Shell.Toast("Kasiyer kaydedildi", Shell.Kind.Success);
            },
            620, null, null);
    }

    public static GridPage DevicesPage()
    {
        // The page variable is declared first so the row actions can call page.Reload. Those
        // closures only run after the assignment below has completed.
        GridPage page = null!;
        page = new GridPage("Cihazlar", "LordeVio kasaları · cihaz anahtarı POS'un ilk açılışında (veya lordevio.ini [Device] DeviceKey) girilir")
            .Col("Cihaz", "Name")
            .Col("Önek", "ReceiptPrefix", 60)
            .Col("Depo", "WarehouseName", 130)
            .Col("Cihaz anahtarı", "DeviceKey", 140)
            .Col("Hızlı satış", "QuickLayoutName", 130)
            .Badge("Mali mod", "FiscalText", 90)
            .Col("Makine", "MachineName", 130)
            .Col("Sürüm", "AppVersion", 70)
            .Col("Son görülme", "LastSeen", 130, "dd.MM.yyyy HH:mm")
            .Check("Aktif", "IsActive", 60)
            .Load(s => PosRepo.Devices(s))
            .OnNew(() => DeviceEditor(new Device()), "+  Yeni")
            .OnEdit(o => DeviceEditor(PosRepo.Device(((Device)o).Id)))
            .Action("Anahtarı kopyala", o =>
            {
                var d = (Device)o;
                // A device has no key until it has been saved, so there is nothing to copy yet.
                if (string.IsNullOrEmpty(d.DeviceKey))
                {
                    Shell.Toast("Bu cihazın anahtarı yok; kaydedince üretilir", Shell.Kind.Warning);
                    return Task.CompletedTask;
                }
                try
                {
                    // Clipboard.SetText can throw, for example when the clipboard is held by
                    // another process. That error is reported instead of the success toast.
                    Clipboard.SetText(d.DeviceKey);
                    Shell.Toast("Anahtar kopyalandı: " + d.DeviceKey, Shell.Kind.Success);
                }
                catch (Exception ex) { Shell.Error(ex.Message); }
                return Task.CompletedTask;
            }, true)
            .Action("Anahtarı yenile", async o =>
            {
                var d = (Device)o;
                if (!await Shell.Confirm("Anahtarı yenile",
                        "“" + d.Name + "” için yeni bir cihaz anahtarı üretilsin mi?\n\nEski anahtarla bağlanan POS bir sonraki girişte yeni anahtarı isteyecektir.",
                        "Yenile", true))
                    return;
                // The new key is stored first. A clipboard failure is ignored so that the reload
                // and the alert still run, and the reload makes the grid show the new key.
                var key = PosRepo.RegenerateKey(d.Id);
                try { Clipboard.SetText(key); } catch { }
                page.Reload();
                await Shell.Alert("Yeni cihaz anahtarı", key + "\n\nAnahtar panoya kopyalandı.", Shell.Kind.Success);
            }, true)
            .OnDelete(o => PosRepo.DeleteDevice(((Device)o).Id), o => ((Device)o).Name);
        return page;
    }

    public static Task<bool> DeviceEditor(Device d)
    {
        var warehouses = Repo.Warehouses();
        // Inactive accounts stay in the list only if this device already uses them as its cash or
        // card account, so an existing selection still shows up. The same filtered list feeds both
        // combos.
        var accounts = Repo.CashAccounts(false).Where(a => a.IsActive || a.Id == d.CashAccountId || a.Id == d.CardAccountId).ToList();
        var accountOpts = new List<Option> { new(0L, "(Otomatik: ilk kasa)") };
        accountOpts.AddRange(accounts.Select(a => new Option(a.Id, a.Display)));
        var cardOpts = new List<Option> { new(0L, "(Otomatik: ilk POS / banka hesabı)") };
        cardOpts.AddRange(accounts.Select(a => new Option(a.Id, a.Display)));
        var layouts = QuickRepo.Layouts();
        // The default option's label names the first layout when any exist. With layouts A and B
        // it reads "(Varsayılan: A)"; with none it reads "(Varsayılan)".
        var layoutOpts = new List<Option> { new(0L, layouts.Count > 0 ? "(Varsayılan: " + layouts[0].Name + ")" : "(Varsayılan)") };
        layoutOpts.AddRange(layouts.Select(l => new Option(l.Id, l.Name)));

        var f = new FormBuilder(d);
        f.Section("Genel")
            .Text("Cihaz adı", nameof(d.Name), 1, true, "ör. Kasa 1", 0)
            .Text("Fiş öneki (3 harf)", nameof(d.ReceiptPrefix), 1, true, "ör. POS", 3)
            .Combo("Depo", nameof(d.WarehouseId), warehouses, "Name", "Id", 1, true)
            .PartyPick("Varsayılan cari", nameof(d.DefaultPartyId), () => PartyKind.Musteri, 1, false, "(Perakende Müşteri)")
            .Combo("Nakit kasası", "CashAccountSel", accountOpts, null, "Value", 1, false)
            .Combo("Kart hesabı", "CardAccountSel", cardOpts, null, "Value", 1, false)
            .Combo("Hızlı satış tasarımı", "QuickLayoutSel", layoutOpts, null, "Value", 2, false)
         .Section("Mali cihaz")
            .Combo("Mali mod", nameof(d.FiscalMode), FiscalModes, null, "Value", 2, false)
            .Text("Pavo seri no", nameof(d.PavoSerialNumber), 1, false, null, 0).When(() => d.FiscalMode == "pavo")
            .Text("Pavo IP adresi", nameof(d.PavoIpAddress), 1, false, "ör. 192.168.1.50", 0).When(() => d.FiscalMode == "pavo")
            .Number("Pavo port", nameof(d.PavoPort), 1, "0").When(() => d.FiscalMode == "pavo")
            .Switch("HTTP kullan (HTTPS yerine)", nameof(d.PavoUseHttp), 1).When(() => d.FiscalMode == "pavo")
         .Section("Diğer")
            .Multiline("Not", nameof(d.Note), 2, 64)
            .Switch("Aktif", nameof(d.IsActive), 1);

        // Cihaz anahtarı ve POS bilgisi göstergesi
        var extra = Dialogs.Text(
            $"Cihaz anahtarı: {(string.IsNullOrEmpty(d.DeviceKey) ? "kaydedince üretilir" : d.DeviceKey)}\n" +
            $"Makine: {d.MachineName ?? "-"}{(string.IsNullOrEmpty(d.MachineId) ? "" : " (" + d.MachineId + ")")}\n" +
            $"POS sürümü: {d.AppVersion ?? "-"}  ·  Son görülme: {d.LastSeen?.ToString("dd.MM.yyyy HH:mm") ?? "-"}",
            12, "TextSecondaryBrush");
        // This read-only info block is passed as the last argument of EditAsync, separately from
        // the form grid.
        extra.TextWrapping = TextWrapping.Wrap;
        extra.Margin = new Thickness(0, 4, 0, 8);
        extra.FontFamily = new FontFamily("Consolas");

        // Captured before saving, so the save closure still knows the device was new after
        // PosRepo.Save has run.
        var isNew = d.Id == 0;
        return Dialogs.EditAsync(isNew ? "Yeni Cihaz" : d.Name, f.Build(2),
            () =>
            {
                var error = f.Validate();
                if (error != null) return error;
                // A null prefix is treated as empty and surrounding spaces are ignored. So " POS "
                // passes, while "PO1" fails because a digit is not an ASCII letter, and "POSS"
                // fails on length.
                var prefix = (d.ReceiptPrefix ?? "").Trim();
                if (prefix.Length != 3 || !prefix.All(char.IsAsciiLetter)) return "Fiş öneki tam 3 harf olmalıdır (ör. POS).";
                return null;
            },
            () =>
            {
                // For a new device the key is read from d after Save, so the alert depends on Save
                // having filled DeviceKey. The alert is not awaited, so the save closure returns
                // immediately.
                PosRepo.Save(d);
                if (isNew)
                {
                    try { Clipboard.SetText(d.DeviceKey); } catch { }
                    Shell.Alert("Cihaz kaydedildi", "Cihaz anahtarı:\n" + d.DeviceKey + "\n\nAnahtar panoya kopyalandı. LordeVio'un ilk açılışında bu anahtarı girin.", Shell.Kind.Success);
                    return;
                }
                Shell.Toast("Cihaz kaydedildi", Shell.Kind.Success);
            },
            680, null, extra);
    }

    public static GridPage SalesPage()
    {
        GridPage page = null!;
        // The filter starts at the last month. Any range change reloads the grid, which re-reads
        // From and To in the loader.
        var range = new KolayTarih(KolayTarihPreset.Son1Ay);
        range.RangeChanged += (_, _) => page.Reload();

        page = new GridPage("Perakende Satışlar (POS)", "LordeVio'tan gelen satış fişleri · stok ve cari bakiyesini etkiler");
        page.Filter(range)
            .Col("Fiş No", nameof(PosRepo.PosSale.No), 150)
            .Col("Tarih", nameof(PosRepo.PosSale.Date), 130, "dd.MM.yyyy HH:mm")
            .Col("Cari", nameof(PosRepo.PosSale.PartyTitle))
            .Col("Cihaz", nameof(PosRepo.PosSale.DeviceName), 120)
            .Col("Kasiyer", nameof(PosRepo.PosSale.CashierName), 130)
            .Money("KDV", nameof(PosRepo.PosSale.VatTotal), 100, false)
            .Money("Toplam", nameof(PosRepo.PosSale.GrandTotal), 120, false)
            .Money("Tahsil edilen", nameof(PosRepo.PosSale.Paid), 120, false)
            .Money("Kalan (veresiye)", nameof(PosRepo.PosSale.Remaining), 130, true)
            .Load(s => PosRepo.Sales(range.From, range.To, s))
            .OnEdit(o => DocumentEditor.ShowAsync(DocType.PerakendeSatis, ((PosRepo.PosSale)o).Id))
            .OnDelete(o => DocumentService.Delete(((PosRepo.PosSale)o).Id),
                o => "POS fişi " + ((PosRepo.PosSale)o).No + " (fişe ait POS tahsilatları da silinir)")
            .Summary(items =>
            {
                // The totals are computed over the items handed to the summary, so they follow
                // whatever rows the grid supplies.
                var list = items.Cast<PosRepo.PosSale>().ToList();
                return $"{list.Count} fiş  ·  Toplam: {list.Sum(x => x.GrandTotal):N2} ₺  ·  Tahsil edilen: {list.Sum(x => x.Paid):N2} ₺  ·  Veresiye: {list.Sum(x => x.Remaining):N2} ₺";
            });
        return page;
    }

    public static GridPage ShiftsPage()
    {
        GridPage page = null!;
        var range = new KolayTarih(KolayTarihPreset.Son1Ay);
        // Same pattern as the sales page: the handler captures page before it is assigned, and it
        // only fires once the page exists.
        range.RangeChanged += (_, _) => page.Reload();

        page = new GridPage("POS Vardiyaları", "LordeVio'ta açılıp kapatılan vardiyalar (salt okunur)");
        page.Filter(range)
            .Badge("Durum", "StatusText", 80)
            .Col("Cihaz", nameof(PosShift.DeviceName), 130)
            .Col("Kasiyer", nameof(PosShift.CashierName), 140)
            .Col("Açılış", nameof(PosShift.OpenedAt), 130, "dd.MM.yyyy HH:mm")
            .Col("Kapanış", nameof(PosShift.ClosedAt), 130, "dd.MM.yyyy HH:mm")
            .Money("Açılış nakdi", nameof(PosShift.OpeningCash), 110, false)
            .Money("Beklenen", nameof(PosShift.ClosingCashExpected), 110, false)
            .Money("Sayılan", nameof(PosShift.ClosingCashCounted), 110, false)
            .Money("Fark", nameof(PosShift.Difference), 100, true)
            .Col("Vardiya kimliği", "Id2")
            .Load(s => PosRepo.Shifts(range.From, range.To, s))
            .Action("Raporu göster", async o =>
            {
                // An empty or whitespace report shows a fixed message. Otherwise the stored JSON
                // is re-indented for reading.
                var s = (PosShift)o;
                await Shell.Alert("Vardiya · " + s.CashierName, string.IsNullOrWhiteSpace(s.ReportJson) ? "Bu vardiya için rapor yok." : PrettyJson(s.ReportJson), Shell.Kind.Info);
            }, true)
            .Summary(items =>
            {
                var list = items.Cast<PosShift>().ToList();
                // Any status other than "CLOSED" counts as open. A null Difference adds 0, so
                // unclosed shifts do not affect the total.
                return $"{list.Count} vardiya  ·  Açık: {list.Count(x => x.Status != "CLOSED")}  ·  Toplam kasa farkı: {list.Sum(x => x.Difference ?? 0m):N2} ₺";
            });
        return page;
    }

    /// <summary>
    /// Parses the text and writes it back indented. If parsing fails, the original text is returned
    /// unchanged. The relaxed encoder keeps non-ASCII characters, such as Turkish letters, as they
    /// are instead of escaping them.
    /// </summary>
    private static string PrettyJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch { return json; }
    }
}
