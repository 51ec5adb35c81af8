/*
 * Edits one stored or new document in a dialog hosted by Shell, and returns whether it was saved
 * at least once. The constructor hooks every line so that any collection or property change calls
 * DocumentService.Recalculate and refreshes the totals panel. ConfigureLayout picks the fields
 * that fit the document type, and UpdateConditional updates the fields that depend on profile,
 * invoice type, currency and VAT. Lines come from the barcode box, the product picker or free
 * entry, and all of them go through AddProduct or a plain add. SendAsync, PreviewAsync and
 * ExportUblAsync load the document by id from the store, so the editor saves before calling them.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Linq;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;
using Microsoft.Win32;

namespace BelvoRo.Views;

public partial class DocumentEditor : UserControl
{
    /// <summary>
    /// Loaded once per editor and used three ways: as the unit column's items, as the lookup for
    /// UnitCode at save time, and to find the default unit of a free line.
    /// </summary>
    readonly List<Unit> _units = Repo.Units();
    readonly Document _doc;
    readonly DocTypeInfo _info;
    readonly ObservableCollection<DocumentLine> _lines;
    Party? _party;
    /// <summary>
    /// Set only after a successful Save. ShowAsync returns it and Cancel passes it to Shell.Close,
    /// so a save followed by cancel still reports true.
    /// </summary>
    bool _saved;
    /// <summary>
    /// Captured once from Id == 0 at construction. Save does not reset it here, so profile changes
    /// keep renumbering for the whole session.
    /// </summary>
    readonly bool _isNew;

    DocumentEditor(Document doc, List<DocumentLine> lines)
    {
        InitializeComponent();
        _doc = doc;
        _info = Lookups.Info(doc.DocType);
        _isNew = doc.Id == 0;
        _lines = new(lines);
        // Existing lines are hooked here. Lines added later are hooked in the CollectionChanged
        // handler below.
        foreach (var l in _lines) l.PropertyChanged += Line_Changed;
        _lines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null) foreach (DocumentLine l in e.NewItems) l.PropertyChanged += Line_Changed;
            // Runs on removals as well as additions, so deleting a row with the button or Ctrl+Del
            // refreshes the totals.
            UpdateTotals();
        };

        if (doc.PartyId is { } pid) _party = Repo.Party(pid);
        // XAML bindings write straight into _doc, so the change handlers below read the newly
        // selected values from _doc.
        DataContext = _doc;
        var whs = Repo.Warehouses();
        WarehouseCombo.ItemsSource = whs; TargetWarehouseCombo.ItemsSource = whs;
        CurrencyCombo.ItemsSource = Lookups.Currencies;
        ProfileCombo.ItemsSource = Lookups.Profiles;
        TypeCombo.ItemsSource = Lookups.InvoiceTypes;
        ExemptionCombo.ItemsSource = Lookups.ExemptionCodes;
        // Only XSLTs with Kind 0 or 1 are offered, which matches the two kinds DefaultXsltId can
        // request.
        XsltCombo.ItemsSource = Repo.Xslts().Where(x => x.Kind < 2).ToList();
        // Applied only when none is stored, so a saved choice survives reopening.
        if (_info.IsInvoice && _doc.XsltId == null) _doc.XsltId = DefaultXsltId();
        ConfigureLayout();
        BuildColumns();
        LinesGrid.ItemsSource = _lines;
        UpdateParty(); UpdateTotals(); UpdateEStatus();
        PreviewKeyDown += OnKeys;
        // Focus is deferred to Loaded because the box cannot take focus before it is in the visual
        // tree.
        Loaded += (_, _) => BarcodeBox.Focus();
    }

    /// <summary>
    /// When an id is given, the stored document and lines are loaded and the type argument is
    /// ignored. Otherwise a new document of that type starts with no lines.
    /// </summary>
    public static Task<bool> ShowAsync(DocType type, long? id = null)
    {
        Document doc; List<DocumentLine> lines;
        if (id is { } i) (doc, lines) = DocumentService.Load(i);
        else { doc = DocumentService.New(type); lines = []; }
        return ShowAsync(doc, lines);
    }

    public static async Task<bool> ShowAsync(Document doc, List<DocumentLine> lines)
    {
        var ed = new DocumentEditor(doc, lines);
        var info = Lookups.Info(doc.DocType);
        // A new sales invoice gets "Yeni " plus the type name; an existing one gets the type name,
        // " · " and its number.
        var title = doc.Id == 0 ? "Yeni " + info.Name : info.Name + " · " + doc.No;
        // The dialog is 1400 wide and 40 less than the main window's current height. The await
        // lasts until the dialog closes.
        await Shell.ShowAsync(ed, title, 1400, Shell.Window.ActualHeight - 40,
            info.HasParty ? "Barkod okutun ya da F2 ile ürün arayın · Satır silmek için Ctrl+Del"
                          : "F2 ürün ekler · Ctrl+Del satırı siler");
        return ed._saved;
    }

    void ConfigureLayout()
    {
        var t = _doc.DocType;
        ShowIf(PartyField, _info.ShowsParty);
        PartyLabel.Text = _info.PartyKind == PartyKind.Tedarikci ? "Tedarikçi" : "Müşteri";
        ShowIf(DueField, _info.IsInvoice);
        ShowIf(TargetWarehouseField, t == DocType.TransferFisi);
        WarehouseLabel.Text = t == DocType.TransferFisi ? "Çıkış Deposu" : "Depo";
        ShowIf(CurrencyField, _info.IsInvoice);
        ShowIf(ProfileField, _info.IsInvoice);
        ShowIf(TypeField, _info.IsInvoice);
        ShowIf(OrderField, _info.IsInvoice || _info.IsDespatch);
        ShowIf(DespatchField, _info.IsInvoice);
        ShowIf(AffectsStockField, _info.IsInvoice);
        ShowIf(TotalsPanel, _info.HasPrices);
        // Only SatisFatura and AlisIadeFatura count as e-documents. Sending also needs a
        // configured provider, but preview does not.
        bool eDoc = t is DocType.SatisFatura or DocType.AlisIadeFatura;
        ShowIf(SendButton, eDoc && EInvoiceService.Provider != null);
        ShowIf(PreviewButton, eDoc);
        UpdateConditional();
    }

    /// <summary>
    /// Runs again whenever the profile, currency or a line's VAT rate changes. For example, one
    /// line with VatRate 0 on a TEMELFATURA invoice is enough to reveal the exemption field.
    /// </summary>
    void UpdateConditional()
    {
        var inv = _info.IsInvoice;
        var eDoc = _doc.DocType is DocType.SatisFatura or DocType.AlisIadeFatura;
        ShowWhen(ExemptionField, inv && (_doc.InvoiceTypeCode is "ISTISNA" or "IHRACKAYITLI" || _doc.Profile is "IHRACAT" or "YOLCUBERABERFATURA" || _lines.Any(l => l.VatRate == 0)));
        ShowWhen(ExportRegField, inv && _doc.InvoiceTypeCode == "IHRACKAYITLI");
        ShowWhen(PassportField, inv && _doc.Profile == "YOLCUBERABERFATURA");
        ShowWhen(NationalityField, inv && _doc.Profile == "YOLCUBERABERFATURA");
        ShowWhen(XsltField, eDoc && _doc.Profile != "KAGIT");
        ShowWhen(RateBox, _doc.Currency != "TRY"); ShowWhen(RateButton, _doc.Currency != "TRY");
        // For a foreign currency the field widens from 110 to 250 to make room for the rate box
        // and button.
        CurrencyField.Width = _doc.Currency == "TRY" ? 110 : 250;
    }

    /// <summary>
    /// Columns are built in code because the set depends on the document type and on whether the
    /// type carries prices.
    /// </summary>
    void BuildColumns()
    {
        DataGridTextColumn Col(string header, string path, double width, string? fmt = null, bool readOnly = false, bool right = false)
        {
            // The PropertyChanged trigger writes each keystroke into the line, which fires
            // Line_Changed and keeps totals live. A width of 0 means a star column that fills the
            // remaining space.
            var c = new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path) { StringFormat = fmt, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay },
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = readOnly
            };
            if (right) c.ElementStyle = Shell.Res<Style>("CellRight");
            // Based on the application's TextBox style so the cell editor keeps the theme.
            var editSt = new Style(typeof(TextBox), Shell.Res<Style>(typeof(TextBox)));
            editSt.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
            editSt.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
            // Hücre düzenleyicisi ızgara satırı yüksekliğine uzamasın
            if (right) editSt.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
            c.EditingElementStyle = editSt;
            LinesGrid.Columns.Add(c);
            return c;
        }
        Col("Kod", "ProductCode", 110, readOnly: true);
        Col("Ürün / Açıklama", "Description", 0);
        // On a count sheet the counted amount binds to Quantity. SystemQty and Difference are
        // read-only.
        if (_doc.DocType == DocType.SayimFisi)
        {
            Col("Sistemdeki", "SystemQty", 110, "N2", true, true);
            Col("Sayılan", "Quantity", 110, "N2", right: true);
            Col("Fark", "Difference", 110, "N2", true, true);
        }
        else
        {
            Col("Miktar", "Quantity", 100, "N2", right: true);
        }
        // The combo stores only the unit Id into UnitId. Save later derives UnitCode from it.
        var unitCol = new DataGridComboBoxColumn
        {
            Header = "Birim", Width = new DataGridLength(110),
            ItemsSource = _units, DisplayMemberPath = "Name", SelectedValuePath = "Id",
            SelectedValueBinding = new Binding("UnitId") { Mode = BindingMode.TwoWay }
        };
        LinesGrid.Columns.Add(unitCol);
        // VAT and net amount are read-only because Recalculate derives them from price, discount
        // and rate.
        if (_info.HasPrices)
        {
            Col("Birim Fiyat", "UnitPrice", 120, "N2", right: true);
            Col("İsk. %", "DiscountRate", 70, "N2", right: true);
            Col("KDV %", "VatRate", 70, "N0", right: true);
            Col("KDV", "VatAmount", 100, "N2", true, true);
            Col("Tutar", "NetAmount", 120, "N2", true, true);
        }
        var delCol = new DataGridTemplateColumn { Width = new DataGridLength(44) };
        var factory = new FrameworkElementFactory(typeof(Button));
        factory.SetValue(StyleProperty, Shell.Res<Style>("GhostButton"));
        factory.SetValue(ContentProperty, "✕");
        factory.SetValue(ToolTipProperty, "Satırı sil");
        factory.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, _) =>
        {
            // Only a row whose DataContext is a DocumentLine is removed; anything else is ignored.
            // The totals update through CollectionChanged.
            if (((FrameworkElement)s).DataContext is DocumentLine l) _lines.Remove(l);
        }));
        delCol.CellTemplate = new DataTemplate { VisualTree = factory };
        LinesGrid.Columns.Add(delCol);
    }

    // ── Cari ──
    async void PickParty_Click(object sender, RoutedEventArgs e) => await PickParty();
    async void PartyBox_Click(object sender, MouseButtonEventArgs e) => await PickParty();

    async Task PickParty()
    {
        // The picker is filtered by the document's party kind. Only its Id is used, and the full
        // record is re-read for balance and the e-invoice flag.
        var p = await Picker.Party(_info.PartyKind, null);
        if (p == null) return;
        _party = Repo.Party(p.Id);
        _doc.PartyId = p.Id;
        // The profile switches only for e-documents not yet sent (Yok or Hata) that still use one
        // of the three standard profiles. A registered e-invoice payer gets TICARIFATURA, anyone
        // else gets EARSIVFATURA.
        if (_info.IsInvoice && _doc.EStatus is EStatus.Yok or EStatus.Hata
            && _doc.DocType is DocType.SatisFatura or DocType.AlisIadeFatura
            && _doc.Profile is "TEMELFATURA" or "TICARIFATURA" or "EARSIVFATURA")
            ProfileCombo.SelectedValue = _party.IsEInvoice ? "TICARIFATURA" : "EARSIVFATURA";
        UpdateParty();
        BarcodeBox.Focus();
    }

    void UpdateParty()
    {
        // For example: "title   ·   Bakiye: 1,250.00 ₺   ·   e-Fatura mükellefi". The last part
        // appears only for e-invoice payers.
        PartyBox.Text = _party == null ? "" : $"{_party.Title}   ·   Bakiye: {_party.Balance:N2} ₺{(_party.IsEInvoice ? "   ·   e-Fatura mükellefi" : "")}";
    }

    void Profile_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection events raised while bindings initialise, so opening a document does
        // not renumber it or override its choices.
        if (!IsLoaded) return;
        if (_isNew && sender == ProfileCombo && _doc.DocType is DocType.SatisFatura or DocType.AlisIadeFatura)
        {
            // A new e-document gets a fresh number whenever the profile changes, since the number
            // comes from NextNo for that type and profile.
            _doc.No = DocumentService.NextNo(_doc.DocType, _doc.Profile);
            NoBox.Text = _doc.No;
        }
        if (sender == ProfileCombo && _doc.Profile == "IHRACAT") TypeCombo.SelectedValue = "ISTISNA";
        if (sender == ProfileCombo && _isNew) XsltCombo.SelectedValue = DefaultXsltId();
        UpdateConditional();
    }

    /// <summary>
    /// Requests kind 1 for EARSIVFATURA and 0 for every other profile. The result is null when the
    /// repository has no default.
    /// </summary>
    long? DefaultXsltId() => Repo.DefaultXslt(_doc.Profile == "EARSIVFATURA" ? 1 : 0)?.Id;

    void Currency_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        // Choosing TRY resets the rate to 1. Choosing a foreign currency keeps the previous rate
        // until it is typed or fetched.
        if (_doc.Currency == "TRY") _doc.ExchangeRate = 1;
        UpdateConditional();
    }

    async void Rate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // TCMB günlük kur listesi
            var xml = await EInvoiceService.Http.GetStringAsync("https://www.tcmb.gov.tr/kurlar/today.xml");
            // First throws when the currency is missing from the list. That case, a network
            // failure or a missing ForexSelling element all end in the error toast, and the rate
            // stays unchanged.
            var row = XElement.Parse(xml).Elements("Currency").First(c => (string?)c.Attribute("CurrencyCode") == _doc.Currency);
            // Parsed with the invariant culture because the list uses a dot separator, so
            // "32.1234" becomes 32.1234.
            var rate = decimal.Parse(row.Element("ForexSelling")!.Value, CultureInfo.InvariantCulture);
            _doc.ExchangeRate = rate;
            RateBox.Text = rate.ToString("N4");
            Shell.Toast($"TCMB {_doc.Currency} satış: {rate:N4}", Shell.Kind.Success);
        }
        catch (Exception ex) { Shell.Toast("Kur alınamadı: " + ex.Message, Shell.Kind.Error); }
    }

    // ── Barkod / ürün girişi ──
    async void BarcodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so that Enter goes no further than this box.
        e.Handled = true;
        var raw = BarcodeBox.Text.Trim();
        if (raw.Length == 0) { await PickProduct(); return; }
        decimal qty = 1;
        var star = raw.IndexOf('*');
        // A "3*8690000000001" input means quantity 3 for that barcode. A star in first position,
        // or a prefix that is not a number in the current culture, leaves the whole text as the
        // barcode.
        if (star > 0 && decimal.TryParse(raw[..star], out var q)) { qty = q; raw = raw[(star + 1)..]; }
        var p = Repo.ProductByBarcode(raw);
        if (p != null) { AddProduct(p, qty); BarcodeBox.Clear(); }
        else await PickProduct(raw, qty);
    }

    async void PickProduct_Click(object sender, RoutedEventArgs e) => await PickProduct();

    async Task PickProduct(string? search = null, decimal qty = 1)
    {
        var p = await Picker.Product(search);
        // The box is cleared only when a product was chosen. Either way, focus returns to it for
        // the next scan.
        if (p != null) { AddProduct(Repo.Product(p.Id)!, qty); BarcodeBox.Clear(); }
        BarcodeBox.Focus();
    }

    void AddProduct(Product p, decimal qty)
    {
        var existing = _lines.FirstOrDefault(l => l.ProductId == p.Id);
        // Outside count sheets, scanning a product already listed adds to that line's quantity. On
        // a count sheet the existing line is only scrolled into view, so its counted amount is
        // left untouched.
        if (existing != null && _doc.DocType != DocType.SayimFisi)
        {
            existing.Quantity += qty;
            LinesGrid.SelectedItem = existing;
            LinesGrid.ScrollIntoView(existing);
            return;
        }
        if (existing != null) { LinesGrid.ScrollIntoView(existing); return; }
        // Purchase-side types, count sheets and opening slips use the purchase price; every other
        // type uses the sale price.
        var price = _doc.DocType is DocType.AlisFatura or DocType.AlisIadeFatura or DocType.GelenIrsaliye or DocType.SayimFisi or DocType.AcilisFisi
            ? p.PurchasePrice : p.SalePrice;
        // A VAT-inclusive 120 at 20% becomes 120 / 1.2 = 100, rounded to 4 decimals.
        if (p.PriceIncludesVat && p.VatRate > 0) price = Math.Round(price / (1 + p.VatRate / 100), 4);
        // In foreign currency, 100 at rate 32 becomes 3.125. A rate of 0 skips the conversion
        // instead of dividing by zero.
        if (_doc.Currency != "TRY" && _doc.ExchangeRate > 0) price = Math.Round(price / _doc.ExchangeRate, 4);
        var l = new DocumentLine
        {
            ProductId = p.Id, ProductCode = p.Code, Description = p.Name, Quantity = qty,
            UnitId = p.UnitId, UnitName = p.UnitName, UnitCode = p.UnitCode,
            UnitPrice = price, VatRate = _doc.Profile is "IHRACAT" or "YOLCUBERABERFATURA" || _doc.InvoiceTypeCode is "ISTISNA" or "IHRACKAYITLI" ? 0 : p.VatRate
        };
        // Stock is read for the chosen warehouse, or warehouse 1 if none is set. The counted
        // quantity starts equal to it, so the difference starts at 0.
        if (_doc.DocType == DocType.SayimFisi) { l.SystemQty = Repo.StockOf(p.Id, _doc.WarehouseId ?? 1); l.Quantity = l.SystemQty.Value; }
        _lines.Add(l);
        LinesGrid.SelectedItem = l;
        LinesGrid.ScrollIntoView(l);
        // Needed because a zero-VAT line may reveal the exemption field.
        UpdateConditional();
    }

    void FreeLine_Click(object sender, RoutedEventArgs e)
    {
        // A free line has no product. It uses the C62 unit when one exists, otherwise null.
        var l = new DocumentLine { Description = "Hizmet bedeli", Quantity = 1, UnitId = _units.FirstOrDefault(u => u.UblCode == "C62")?.Id, VatRate = 20 };
        _lines.Add(l);
        // Column 1 is the description column, so editing starts there.
        LinesGrid.CurrentCell = new DataGridCellInfo(l, LinesGrid.Columns[1]);
        LinesGrid.BeginEdit();
    }

    void LinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl+Del is handled here, and only when the current grid item is a line.
        if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control && LinesGrid.CurrentItem is DocumentLine l)
        { _lines.Remove(l); e.Handled = true; }
    }

    void Line_Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A VAT rate change can show or hide the exemption field.
        if (e.PropertyName == "VatRate") UpdateConditional();
        UpdateTotals();
    }

    void UpdateTotals()
    {
        // Recalculate writes the totals onto _doc, and the texts below read them back.
        DocumentService.Recalculate(_doc, _lines);
        var s = _doc.Currency == "TRY" ? "₺" : _doc.Currency;
        SubTotalText.Text = $"{_doc.SubTotal:N2} {s}";
        DiscountText.Text = $"{_doc.DiscountTotal:N2} {s}";
        VatText.Text = $"{_doc.VatTotal:N2} {s}";
        GrandText.Text = $"{_doc.GrandTotal:N2} {s}";
        // Quantities are summed across lines whatever their units.
        LineCountText.Text = $"{_lines.Count} satır  ·  {_lines.Sum(l => l.Quantity):N2} miktar";
    }

    void UpdateEStatus()
    {
        var show = _info.IsInvoice && _doc.EStatus != EStatus.Yok;
        EStatusBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        EStatusText.Text = "e-Belge: " + _doc.EStatusText + (string.IsNullOrWhiteSpace(_doc.EMessage) ? "" : " — " + _doc.EMessage);
        // Sent or successful uses the success brushes, Hata uses the destructive ones, and other
        // states use info. Resource references follow any later theme switch.
        var (bg, fg) = _doc.EStatus switch
        {
            EStatus.Gonderildi or EStatus.Basarili => ("SuccessBgBrush", "SuccessTextBrush"),
            EStatus.Hata => ("DestructiveBgBrush", "DestructiveTextBrush"),
            _ => ("InfoBgBrush", "InfoTextBrush")
        };
        EStatusBadge.SetResourceReference(Border.BackgroundProperty, bg);
        EStatusText.SetResourceReference(TextBlock.ForegroundProperty, fg);
    }

    // ── Kaydetme ──
    bool Save()
    {
        // Commits the row being edited and pushes the focused TextBox's binding, so half-typed
        // values reach the lines and header before saving.
        LinesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        if (Keyboard.FocusedElement is TextBox tb) tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Documents in Gonderildi or Basarili status can't be saved again; the method returns false
        // without touching the store.
        if (_doc.EStatus is EStatus.Gonderildi or EStatus.Basarili) { ErrorText.Text = "Gönderilmiş e-belge değiştirilemez."; return false; }
        // The grid sets only UnitId, so UnitCode is refreshed here. It becomes null when no unit
        // matches.
        foreach (var l in _lines) l.UnitCode = _units.FirstOrDefault(u => u.Id == l.UnitId)?.UblCode;
        try
        {
            // On failure the exception message appears in ErrorText and the dialog stays open.
            DocumentService.Save(_doc, _lines.ToList());
            _saved = true; ErrorText.Text = "";
            return true;
        }
        catch (Exception ex) { ErrorText.Text = ex.Message; return false; }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Save()) return;
        Shell.Toast(_info.Name + " kaydedildi · " + _doc.No, Shell.Kind.Success);
        Shell.Close(this, true);
    }

    async void SaveSend_Click(object sender, RoutedEventArgs e)
    {
        // An already-sent document skips Save and goes straight to SendAsync, which reports that
        // it was already sent. On a failed send, only the status and message are read back from
        // the store to refresh the badge.
        if (_doc.EStatus is not (EStatus.Gonderildi or EStatus.Basarili) && !Save()) return;
        if (await SendAsync(_doc.Id)) Shell.Close(this, true);
        else
        {
            var (d, _) = DocumentService.Load(_doc.Id);
            _doc.EStatus = d.EStatus; _doc.EMessage = d.EMessage; UpdateEStatus();
        }
    }

    async void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The preview renders the stored document, so unsent changes are saved first.
        if (_doc.EStatus is not (EStatus.Gonderildi or EStatus.Basarili) && !Save()) return;
        await PreviewAsync(_doc.Id);
    }

    void Cancel_Click(object sender, RoutedEventArgs e) => Shell.Close(this, _saved);

    async void OnKeys(object sender, KeyEventArgs e)
    {
        // Ctrl+S goes through Save_Click, so it behaves like the button, including closing on
        // success.
        if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; Save_Click(this, new RoutedEventArgs()); }
        else if (e.Key == Key.F2) { e.Handled = true; await PickProduct(); }
        else if (e.Key == Key.F3 && _info.ShowsParty) { e.Handled = true; await PickParty(); }
    }

    // ── E-fatura / önizleme / UBL ──
    public static async Task<bool> SendAsync(long id)
    {
        // Works only from the store by id, so it can run without an editor. It returns false when
        // the document was already sent, when no provider is set or when the user declines.
        var (doc, _) = DocumentService.Load(id);
        if (doc.EStatus is EStatus.Gonderildi or EStatus.Basarili)
        { await Shell.Alert("Zaten gönderildi", doc.No + " numaralı belge daha önce entegratöre iletildi.", Shell.Kind.Info); return false; }
        var provider = EInvoiceService.Provider;
        if (provider == null)
        { await Shell.Alert("Entegratör seçilmedi", "Ayarlar > e-Belge Entegrasyonu bölümünden Uyumsoft veya Mysoft seçip kullanıcı bilgilerinizi girin.", Shell.Kind.Warning); return false; }
        var label = doc.Profile == "EARSIVFATURA" ? "e-Arşiv" : "e-Fatura";
        if (!await Shell.Confirm(label + " gönder", $"{doc.No} numaralı fatura {provider.Name}{(AppSettings.TestMode ? " (TEST)" : "")} üzerinden gönderilecek. Gönderilen fatura sonradan değiştirilemez.", "Gönder", false))
            return false;
        var r = await EInvoiceService.SendAsync(id);
        if (r.Success) Shell.Toast(label + " gönderildi · " + doc.No, Shell.Kind.Success);
        else await Shell.Alert("Gönderim başarısız", r.Message, Shell.Kind.Error);
        return r.Success;
    }

    public static async Task PreviewAsync(long id)
    {
        try
        {
            // The HTML is built from the stored document. The reload only supplies the number for
            // the title and download name.
            var html = EInvoiceService.PreviewHtml(id);
            var (d, _) = DocumentService.Load(id);
            await HtmlPreview.ShowAsync("Önizleme · " + d.No, html, d.No);
        }
        catch (Exception ex) { await Shell.Alert("Önizleme oluşturulamadı", ex.Message, Shell.Kind.Error); }
    }

    public static Task ExportUblAsync(long id)
    {
        var (doc, _) = DocumentService.Load(id);
        var dlg = new SaveFileDialog { FileName = doc.No + ".xml", Filter = "UBL XML|*.xml" };
        // Written as UTF-8 without a byte order mark under the document number. Cancelling the
        // dialog writes nothing.
        if (dlg.ShowDialog() == true) { File.WriteAllText(dlg.FileName, EInvoiceService.BuildUbl(id), new UTF8Encoding(false)); Shell.Toast("UBL dosyası kaydedildi", Shell.Kind.Success); }
        return Task.CompletedTask;
    }

    internal static void ShowIf(FrameworkElement e, bool visible)
    {
        // Collapsed, not Hidden, so hidden fields take no layout space.
        e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static void ShowWhen(FrameworkElement e, bool visible)
    {
        e.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
