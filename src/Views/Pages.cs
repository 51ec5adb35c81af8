/*
 * Turns a navigation key into the WPF element shown for it. Most screens are GridPage instances
 * built through chained calls: columns (header, bound property, width), a Load delegate whose
 * argument is passed on to the repository or document service, new/edit/delete handlers, row
 * actions, tool buttons and a summary line computed from the loaded items. Filter controls
 * (warehouse combo box, check box, KolayTarih date range) hook their change events to page.Reload,
 * so each reload runs Load again and reads their current values. Definition grids are grouped into
 * one TabbedPage, and invoice, despatch and slip pages share a single builder driven by DocType
 * lookups.
 */
using System.Windows;
using System.Windows.Controls;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;
namespace BelvoRo.Views;
/// <summary>Sayfa anahtarından içerik üretir.</summary>
public static class Pages
{
    /// <summary>
    /// The "reports:" arm must stay ahead of the discard arm. It passes the text after the prefix
    /// to ReportsView, so "reports:x" opens ReportsView("x"). Any other unknown key yields a
    /// TextBlock that shows the key itself.
    /// </summary>
    public static FrameworkElement Create(string key) => key switch
    {
        "dashboard" => new DashboardView(),
        "customers" => PartyPage(PartyKind.Musteri),
        "suppliers" => PartyPage(PartyKind.Tedarikci),
        "products" => ProductsPage(),
        "stock" => StockPage(),
        "slips" => DocumentsPage("Stok Fişleri", "Açılış, sayım, sayım fazlası/eksiği ve depo transfer fişleri",
            DocType.AcilisFisi, DocType.SayimFisi, DocType.SayimFazlasi, DocType.SayimEksigi, DocType.TransferFisi),
        "definitions" => DefinitionsPage(),
        "salesInvoices" => DocumentsPage("Giden Faturalar", "Satış ve alıştan iade faturaları · e-Fatura / e-Arşiv gönderimi",
            DocType.SatisFatura, DocType.AlisIadeFatura),
        "purchaseInvoices" => DocumentsPage("Gelen Faturalar", "Alış ve satıştan iade faturaları",
            DocType.AlisFatura, DocType.SatisIadeFatura),
        "outDespatch" => DocumentsPage("Giden İrsaliyeler", "Müşteriye sevk edilen mallar", DocType.GidenIrsaliye),
        "inDespatch" => DocumentsPage("Gelen İrsaliyeler", "Tedarikçiden teslim alınan mallar", DocType.GelenIrsaliye),
        "posSalesDocs" => PosPages.SalesPage(),
        "posShifts" => PosPages.ShiftsPage(),
        "posQuick" => new QuickScreenDesigner(),
        "cashBook" => new CashBookView(),
        "expenses" => ExpensesPage(),
        "settings" => new SettingsView(),
        _ when key.StartsWith("reports:") => new ReportsView(key["reports:".Length..]),
        _ => new TextBlock { Text = key }
    };

    /// <summary>
    /// Each tab pairs a key and a caption with a factory lambda that builds the matching grid page
    /// and calls Embedded() on it, so the same builders used by other screens also fill the tabs.
    /// </summary>
    static TabbedPage DefinitionsPage() => new("Tanımlar", "Stok, finans ve POS için kullanılan temel kayıtlar", "definitions",
        new TabbedPage.Tab("categories", "Kategoriler", () => CategoriesPage().Embedded()),
        new TabbedPage.Tab("units", "Birimler", () => UnitsPage().Embedded()),
        new TabbedPage.Tab("warehouses", "Depolar", () => WarehousesPage().Embedded()),
        new TabbedPage.Tab("cashAccounts", "Kasa & Banka", () => CashAccountsPage().Embedded()),
        new TabbedPage.Tab("expenseCategories", "Masraf Türleri", () => ExpenseCategoriesPage().Embedded()),
        new TabbedPage.Tab("cashiers", "Kasiyerler", () => PosPages.CashiersPage().Embedded()),
        new TabbedPage.Tab("devices", "Cihazlar", () => PosPages.DevicesPage().Embedded()));

    // ---- Cariler ------------------------------------------------------------------
    static GridPage PartyPage(PartyKind kind)
    {
        bool isCustomer = kind == PartyKind.Musteri;
        // The page is declared first and assigned afterwards so the action lambdas below can
        // capture it and call Reload. Those lambdas only run after the assignment has finished.
        GridPage? page = null;
        page = new GridPage(isCustomer ? "Müşteriler" : "Tedarikçiler",
                isCustomer ? "Pozitif bakiye: müşterinin size borcu" : "Negatif bakiye: tedarikçiye borcunuz")
            .Col("Kod", "Code", w: 90).Col("Unvan / Ad Soyad", "Title").Col("VKN / TCKN", "TaxNo", w: 120)
            .Col("Telefon", "Phone", w: 130).Col("Şehir", "City", w: 110).Check("e-Fatura", "IsEInvoice", w: 70).Money("Bakiye", "Balance", 140, true)
            .Load(s => Repo.Parties(kind, s))
            .OnNew(() => Editors.Party(new Party { Kind = kind }), "+  Yeni")
            .OnEdit(o => Editors.Party(Repo.Party(((Party)o).Id)!))
            .Action(isCustomer ? "Tahsilat Al" : "Ödeme Yap", async o =>
            {
                // The movement is preset to Tahsilat for customers and Odeme for suppliers, with
                // the row's party id filled in. The grid reloads only when the editor reports
                // success, so cancelling leaves the balances as they are.
                if (await Editors.CashMove(new CashMove { Kind = isCustomer ? CashMoveKind.Tahsilat : CashMoveKind.Odeme, PartyId = ((Party)o).Id })) page.Reload();
            })
            .Action("Ekstre", o => StatementView.Show((Party)o))
            .OnDelete(o => Repo.DeleteParty(((Party)o).Id), o => ((Party)o).Title)
            .Summary(items =>
            {
                var l = items.Cast<Party>().ToList();
                // Positive balances add up to Alacak, and negative balances are summed and negated
                // into Borç. For balances 100, -40 and 0 the line reads "3 cari · Alacak: 100,00 ·
                // Borç: 40,00" under a culture with comma decimals. Zero balances are counted in
                // the total but fall into neither sum.
                return $"{l.Count} cari  ·  Alacak: {l.Where(p => p.Balance > 0).Sum(p => p.Balance):N2}  ·  Borç: {-l.Where(p => p.Balance < 0).Sum(p => p.Balance):N2}";
            });
        return page;
    }

    // ---- Stok kartları -------------------------------------------------------------
    static GridPage ProductsPage()
    {
        GridPage? page = null;
        // Edit opens the product by id, while Kopyala opens the editor with copy: true and reloads
        // only when that editor returns true.
        page = new GridPage("Stok Kartları", "Birden fazla barkod, resim ve UBL birim kodu destekler")
            .Col("Kod", "Code", w: 100).Col("Ürün Adı", "Name").Col("Barkodlar", "Barcodes", w: 170).Col("Kategori", "CategoryName", w: 120).Col("Menşei", "Origin", w: 70)
            .Col("Birim", "UnitName", w: 80).Col("KDV %", "VatRate", 60, "N0", true).Money("Alış", "PurchasePrice").Money("Satış", "SalePrice")
            .Col("Stok", "Stock", 90, "N2", true)
            .Load(s => Repo.Products(s))
            .OnNew(() => ProductEditor.ShowAsync(), "+  Yeni")
            .OnEdit(o => ProductEditor.ShowAsync(((Product)o).Id))
            .Action("Stok Hareketleri", o => StockMovesView.Show((Product)o))
            .Action("Kopyala", async o => { if (await ProductEditor.ShowAsync(((Product)o).Id, copy: true)) page.Reload(); }, false)
            .OnDelete(o => Repo.DeleteProduct(((Product)o).Id), o => ((Product)o).Name)
            .Summary(items => $"{items.Count()} stok kartı  ·  Kritik seviyede: {items.Cast<Product>().Count(p => p.IsCritical)}");
        return page;
    }

    static GridPage StockPage()
    {
        GridPage? page = null;
        // The id 0 entry is the "all warehouses" choice, and the Load delegate turns it into a
        // null warehouse filter.
        var whOptions = new List<Option> { new(0L, "Tüm depolar") };
        whOptions.AddRange(Repo.Warehouses().Select(w => new Option(w.Id, w.Name)));
        var wh = new ComboBox { ItemsSource = whOptions, SelectedIndex = 0, Width = 200, DisplayMemberPath = nameof(Option.Text) };
        var onlyCritical = new CheckBox { Content = "Sadece kritik seviyedekiler", VerticalAlignment = VerticalAlignment.Center };
        // The handlers are attached after SelectedIndex = 0 is set in the initializer, so no
        // selection event fires while page is still null. Both filters simply reload the grid.
        wh.SelectionChanged += (_, _) => page!.Reload();
        onlyCritical.Click += (_, _) => page!.Reload();
        page = new GridPage("Stok Durumu", "Depo bazında güncel miktarlar ve stok değeri")
            .Filter(wh).Filter(onlyCritical)
            .Col("Kod", "Code", w: 100).Col("Ürün Adı", "Name").Col("Kategori", "CategoryName", w: 130).Col("Birim", "UnitName", w: 80)
            .Col("Kritik", "CriticalLevel", 80, "N2", true).Col("Miktar", "Stock", 100, "N2", true).Money("Alış Fiyatı", "PurchasePrice", w: 110)
            .Load(s =>
            {
                // The selected Option's Value is unboxed as long, which matches the 0L and
                // warehouse ids used to build the list.
                long whId = (long)((Option)wh.SelectedItem).Value;
                // Only active products are listed, whatever filter is chosen.
                var list = Repo.Products(s, whId == 0 ? null : whId).Where(p => p.IsActive);
                // The critical-level filter runs in memory on the list the repository returned.
                return onlyCritical.IsChecked == true ? list.Where(p => p.IsCritical).ToList() : list.ToList();
            })
            .Action("Stok Hareketleri", o => StockMovesView.Show((Product)o))
            .Summary(items =>
            {
                var l = items.Cast<Product>().ToList();
                // Stock value counts only positive quantities at purchase price. Stock 5 at 10
                // adds 50, while stock -2 adds nothing.
                return $"{l.Count} ürün  ·  Toplam stok değeri (alış): {l.Where(p => p.Stock > 0).Sum(p => p.Stock * p.PurchasePrice):N2} ₺";
            });
        return page;
    }

    // ---- Tanımlar ------------------------------------------------------------------
    static GridPage CategoriesPage() => new GridPage("Kategoriler", "“Genel” sistem kategorisidir, silinemez; yeni stok kartları varsayılan olarak buraya düşer.")
        .Col("Kategori", "Name").Col("Ürün Sayısı", "ProductCount", w: 120, "N0", true).Check("Sistem", "IsSystem", w: 80)
        .Load(_ => Repo.Categories())
        .OnNew(() => Editors.Simple("Yeni Kategori", new Category(),
                c => Repo.Save(c), f => f.Text("Kategori adı", "Name", span: 2, required: true)), "+  Yeni")
        .OnEdit(o => Editors.Simple("Kategori", (Category)o,
                c => Repo.Save(c), f => f.Text("Kategori adı", "Name", span: 2, required: true)))
        .OnDelete(o => Repo.DeleteCategory(((Category)o).Id), o => ((Category)o).Name);

    /// <summary>
    /// New and edit both pass the shared UnitForm, so the two dialogs always show the same fields.
    /// </summary>
    static GridPage UnitsPage() => new GridPage("Birimler", "UN/ECE Rec.20 birim kodları — e-Fatura'da InvoicedQuantity/@unitCode olarak kullanılır")
        .Col("Birim", "Name").Col("UBL Kodu", "UblCode", w: 140).Check("Sistem", "IsSystem", w: 80)
        .Load(_ => Repo.Units())
        .OnNew(() => Editors.Simple("Yeni Birim", new Data.Unit(),
                u => Repo.Save(u), UnitForm), "+  Yeni")
        .OnEdit(o => Editors.Simple("Birim", (Data.Unit)o,
                u => Repo.Save(u), UnitForm))
        .OnDelete(o => Repo.DeleteUnit(((Data.Unit)o).Id), o => ((Data.Unit)o).Name);
    /// <summary>
    /// This builds the form with two text fields: the unit name and its UBL code. Both are marked
    /// required.
    /// </summary>
    static void UnitForm(FormBuilder f) => f.Text("Birim adı", "Name", required: true).Text("UBL kodu", "UblCode", 1, true, "ör. C62, KGM, LTR", 3);

    /// <summary>
    /// The new and edit dialogs share a single required name field. The second OnDelete lambda
    /// gives the row's name as its label.
    /// </summary>
    static GridPage WarehousesPage() => new GridPage("Depolar", "Stok transfer fişleri depolar arasında miktar aktarır")
        .Col("Depo", "Name").Check("Varsayılan", "IsDefault", w: 100)
        .Load(_ => Repo.Warehouses())
        .OnNew(() => Editors.Simple("Yeni Depo", new Warehouse(),
                w => Repo.Save(w), f => f.Text("Depo adı", "Name", span: 2, required: true)), "+  Yeni")
        .OnEdit(o => Editors.Simple("Depo", (Warehouse)o,
                w => Repo.Save(w), f => f.Text("Depo adı", "Name", span: 2, required: true)))
        .OnDelete(o => Repo.DeleteWarehouse(((Warehouse)o).Id), o => ((Warehouse)o).Name);

    // ---- Belge sayfaları (fatura / irsaliye / fiş) -------------------------------
    static GridPage DocumentsPage(string title, string subtitle, params DocType[] types)
    {
        GridPage? page = null;
        // The list opens on the last month, and any change to the range reloads it with the new
        // From/To bounds.
        var range = new KolayTarih(KolayTarihPreset.Son1Ay);
        range.RangeChanged += (_, _) => page!.Reload();
        page = new GridPage(title, subtitle).Filter(range);
        // The type badge column is added only when one page mixes several document types.
        if (types.Length > 1) page.Badge("Tür", "TypeText", 150);
        page.Col("Belge No", "No", w: 150).Date("Tarih", "Date");
        // Columns and actions follow the first type's info, so all the types grouped on one page
        // are treated as having the same party, price, invoice and despatch flags.
        var info = Lookups.Info(types[0]);
        if (info.ShowsParty) page.Col("Cari", "PartyTitle");
        else page.Col("Depo", "WarehouseName").Col("Hedef Depo", "TargetWarehouseName", w: 150);
        if (info.IsInvoice)
            page.Col("Senaryo", "Profile", w: 150).Col("e-Belge", "EStatusText", w: 100);
        // Invoices always get the VAT, total and currency columns. Documents that are neither
        // priced nor invoices show the note instead.
        if (info.HasPrices || info.IsInvoice)
            page.Money("KDV", "VatTotal", 110, false).Money("Genel Toplam", "GrandTotal", 130, false).Col("", "Currency", 50);
        else page.Col("Açıklama", "Note");
        page.Load(s => DocumentService.List(types, range.From, range.To, s));
        // With one type there is a single "+ Yeni" button named after that type. With several
        // types there is a menu holding one editor launcher per type.
        if (types.Length == 1) page.OnNew(() => DocumentEditor.ShowAsync(types[0]), "+  Yeni " + Lookups.DocTypeName(types[0]));
        else page.OnNewMenu(types.Select(t => (Lookups.DocTypeName(t), (Func<Task<bool>>)(() => DocumentEditor.ShowAsync(t)))).ToArray());
        page.OnEdit(o => DocumentEditor.ShowAsync(((Document)o).DocType, ((Document)o).Id));
        // Preview, send and UBL export are offered only on invoice pages whose types include
        // SatisFatura.
        if (info.IsInvoice && types.Contains(DocType.SatisFatura))
        {
            page.Action("Önizle", o => DocumentEditor.PreviewAsync(((Document)o).Id));
            // The grid reloads after sending so the e-document status column shows the new state.
            page.Action("e-Belge Gönder", async o => { await DocumentEditor.SendAsync(((Document)o).Id); page.Reload(); });
            page.Action("UBL XML Kaydet", o => DocumentEditor.ExportUblAsync(((Document)o).Id), false);
        }
        if (info.IsDespatch)
            page.Action("Faturaya Dönüştür", async o =>
            {
                // The conversion returns an invoice and its lines, which are then opened in the
                // editor. A toast appears only when the editor returns true.
                var (invoice, lines) = DocumentService.ConvertDespatchToInvoice(((Document)o).Id);
                if (await DocumentEditor.ShowAsync(invoice, lines)) Shell.Toast("Fatura oluşturuldu", Shell.Kind.Success);
            });
        page.OnDelete(o => DocumentService.Delete(((Document)o).Id), o => $"{((Document)o).TypeText} {((Document)o).No}");
        page.Summary(items =>
        {
            var l = items.Cast<Document>().ToList();
            // When the first type has prices, the total converts each document by its exchange
            // rate. GrandTotal 100 at rate 35 adds 3500 ₺. Otherwise only the count is shown.
            return info.HasPrices ? $"{l.Count} belge  ·  Toplam: {l.Sum(d => d.GrandTotal * d.ExchangeRate):N2} ₺" : $"{l.Count} belge";
        });
        return page;
    }

    // ---- Kasa & banka --------------------------------------------------------------
    static GridPage CashAccountsPage()
    {
        GridPage? page = null;
        // Each tool button presets the movement's account to the selected row's id, or to 1 when
        // no CashAccount is selected, and reloads only after a successful save. "Hesap
        // Hareketleri" opens the cash book synchronously and returns a completed task.
        page = new GridPage("Kasa & Banka", "Kasa, banka, POS ve çek/senet portföy hesapları tek yerde")
            .Badge("Tür", "TypeText", 140).Col("Kod", "Code", w: 80).Col("Hesap Adı", "Name").Col("Banka", "BankName", w: 140).Col("IBAN", "Iban", w: 250)
            .Col("Döviz", "Currency", 60).Money("Bakiye", "Balance", 140, true)
            .Load(_ => Repo.CashAccounts())
            .OnNew(() => Editors.CashAccount(new CashAccount()), "+  Yeni")
            .OnEdit(o => Editors.CashAccount((CashAccount)o))
            .ToolButton("Tahsilat", async () => { if (await Editors.CashMove(new CashMove { Kind = CashMoveKind.Tahsilat, AccountId = page.Selected is CashAccount a ? a.Id : 1 })) page.Reload(); })
            .ToolButton("Ödeme", async () => { if (await Editors.CashMove(new CashMove { Kind = CashMoveKind.Odeme, AccountId = page.Selected is CashAccount a ? a.Id : 1 })) page.Reload(); })
            .ToolButton("Virman", async () => { if (await Editors.CashMove(new CashMove { Kind = CashMoveKind.Virman, AccountId = page.Selected is CashAccount a ? a.Id : 1 })) page.Reload(); })
            .Action("Hesap Hareketleri", o => { CashBookView.Open(((CashAccount)o).Id); return Task.CompletedTask; })
            .OnDelete(o => Repo.DeleteCashAccount(((CashAccount)o).Id), o => ((CashAccount)o).Name)
            .Summary(items => { var l = items.Cast<CashAccount>().Where(a => a.Currency == "TRY").ToList(); return $"Kasa: {l.Where(a => a.Type == CashAccountType.Kasa).Sum(a => a.Balance):N2} ₺  ·  Banka/POS: {l.Where(a => a.Type is CashAccountType.Banka or CashAccountType.KrediKarti).Sum(a => a.Balance):N2} ₺  ·  Portföy (çek/senet): {l.Where(a => Lookups.IsPortfolio(a.Type)).Sum(a => a.Balance):N2} ₺"; });
        return page;
    }

    // ---- Masraflar -------------------------------------------------------------------
    static GridPage ExpensesPage()
    {
        GridPage? page = null;
        // Expenses open on the current month, and changes to the range reload the list. The delete
        // label falls back from the description to the category name and then to "Masraf".
        var range = new KolayTarih(KolayTarihPreset.BuAy);
        range.RangeChanged += (_, _) => page!.Reload();
        page = new GridPage("Masraflar", "Günlük giderler seçilen kasa/banka hesabından düşülür")
            .Filter(range).Date("Tarih", "Date").Badge("Masraf Türü", "CategoryName", 170).Col("Açıklama", "Description")
            .Col("Belge No", "DocNo", w: 120).Col("Hesap", "AccountName", w: 160).Col("KDV %", "VatRate", 60, "N0", true).Money("Tutar", "Amount", 130)
            .Load(_ => Repo.Expenses(range.From, range.To))
            .OnNew(() => Editors.Expense(new Expense()), "+  Yeni")
            .OnEdit(o => Editors.Expense((Expense)o))
            .OnDelete(o => Repo.DeleteExpense(((Expense)o).Id), o => ((Expense)o).Description ?? ((Expense)o).CategoryName ?? "Masraf")
            .Summary(items =>
            {
                var l = items.Cast<Expense>().ToList();
                // Expenses are grouped by category, ordered by group total from highest down, and
                // only the top four are kept. With totals 500, 300, 200, 100 and 50, the last
                // category is left out of this part.
                var groups = string.Join("  ·  ", l.GroupBy(e => e.CategoryName).OrderByDescending(g => g.Sum(e => e.Amount)).Take(4).Select(g => $"{g.Key}: {g.Sum(e => e.Amount):N2}"));
                // The "|" group section is added only when at least one group exists, so an empty
                // range shows "0 kayıt · Toplam: 0,00 ₺".
                return $"{l.Count} kayıt  ·  Toplam: {l.Sum(e => e.Amount):N2} ₺   {(groups.Length > 0 ? "|  " + groups : "")}";
            });
        return page;
    }

    /// <summary>
    /// New and edit share a single required name field.
    /// </summary>
    static GridPage ExpenseCategoriesPage() => new GridPage("Masraf Türleri")
        .Col("Masraf Türü", "Name")
        .Load(_ => Repo.ExpenseCategories())
        .OnNew(() => Editors.Simple("Yeni Masraf Türü", new ExpenseCategory(),
                c => Repo.Save(c), f => f.Text("Ad", "Name", span: 2, required: true)), "+  Yeni")
        .OnEdit(o => Editors.Simple("Masraf Türü", (ExpenseCategory)o,
                c => Repo.Save(c), f => f.Text("Ad", "Name", span: 2, required: true)))
        .OnDelete(o => Repo.DeleteExpenseCategory(((ExpenseCategory)o).Id), o => ((ExpenseCategory)o).Name);

    /// <summary>XSLT şablonu yönetimi.</summary>
    public static GridPage XsltPage()
    {
        // The page is assigned inside the return expression so the Kopyala lambda can reload it. A
        // copy takes the source's kind and content, appends " (kopya)" to the name and sets no id
        // or default flag. It reloads only when the editor returns true.
        GridPage? page = null;
        return page = new GridPage("XSLT Şablonları", "Faturaya gömülen görünüm şablonları — alıcı faturayı bu tasarımla görür")
        .Badge("Tür", "KindText", 110).Col("Şablon Adı", "Name").Check("Varsayılan", "IsDefault", w: 100)
        .Load(_ => Repo.Xslts())
        .OnNew(() => XsltEditor.ShowAsync(new XsltTemplate { Name = "Yeni Şablon", Content = XsltService.DefaultContent() }), "+  Yeni")
        .OnEdit(o => XsltEditor.ShowAsync((XsltTemplate)o))
        .Action("Kopyala", async o => { var x = (XsltTemplate)o; if (await XsltEditor.ShowAsync(new XsltTemplate { Name = x.Name + " (kopya)", Kind = x.Kind, Content = x.Content })) page!.Reload(); }, false)
        .OnDelete(o => Repo.DeleteXslt(((XsltTemplate)o).Id), o => ((XsltTemplate)o).Name);
    }
}
