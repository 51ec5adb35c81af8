/*
 * Builds the report screen for one section. A list of report definitions sits on the left, and a
 * panel on the right holds the date range and filters, a table, a footer, and CSV and print
 * buttons. Choosing a report calls ShowReport, which rebuilds the visible filter controls and the
 * grid columns from that definition. Run then gathers the control values through Params, calls the
 * definition's delegate, and turns the result into dictionary rows with ToRows, adding a total row
 * when one applies. The grid, ToCsv and ToHtml all read the same _rows list, so export and print
 * show the last run. The _loading flag keeps Run quiet while controls are being set up, and the
 * chosen report and date range are stored in UserPrefs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;
using Microsoft.Win32;
using static BelvoRo.Data.ReportRepo;
using static BelvoRo.UI.Dialogs;

namespace BelvoRo.Views;

/// <summary>Rapor sekmesi: solda rapor listesi, sağda aralık, filtreler, tablo ve dışa aktarma.
/// Yeni bir rapor eklemek yalnız bir tanım ister.</summary>
public sealed class ReportsView : ContentControl
{
    /// <summary>Toplam satırını işaretleyen anahtar.</summary>
    public const string TotalKey = "__total";

    /// <summary>
    /// Section keys with their titles. The constructor looks up the title by key for the heading
    /// above the report list, and the same keys choose a case in Definitions.
    /// </summary>
    public static readonly (string Key, string Title)[] Sections =
    {
        ("sales", "Satış"), ("profit", "Maliyet & Kârlılık"), ("purchase", "Alış"),
        ("stock", "Stok"), ("finance", "Cari & Finans"), ("vat", "KDV"),
    };

    private readonly string _section;
    /// <summary>
    /// Report definitions for this section, fixed at construction. The navigation list gets one
    /// radio button per entry, in this order.
    /// </summary>
    private readonly List<ReportDef> _defs;
    /// <summary>
    /// The report on screen. Params, Run, the export file name and printing all read it, and only
    /// the navigation radio buttons change it after construction.
    /// </summary>
    private ReportDef _current;
    /// <summary>
    /// One constant key for every section, so all report views read and write the same saved date
    /// range.
    /// </summary>
    private const string RangePref = "Rapor.KolayTarih";

    // --- filtreler ---
    private readonly KolayTarih _range = new(KolayTarihPreset.BuAy);
    /// <summary>
    /// Filter combos created once and reused across reports. ShowReport only places the ones the
    /// current report needs into _filters. Items are Option values displayed through their Text
    /// property.
    /// </summary>
    private readonly ComboBox _depo = new() { Width = 170, DisplayMemberPath = "Text" },
        _kategori = new() { Width = 170, DisplayMemberPath = "Text" },
        _cari = new() { Width = 230, DisplayMemberPath = "Text", IsEditable = false },
        _cariTuru = new() { Width = 150, DisplayMemberPath = "Text" },
        _top = new() { Width = 110, DisplayMemberPath = "Text" },
        _best = new() { Width = 120, DisplayMemberPath = "Text" },
        _days = new() { Width = 150, DisplayMemberPath = "Text" };
    /// <summary>
    /// Holds the day, week and month segment buttons that BuildFilters creates.
    /// </summary>
    private readonly StackPanel _bucket = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Explains which date an as-of report uses. It is shown next to the range only for reports
    /// with the AsOf filter.
    /// </summary>
    private readonly TextBlock _asOfHint = Text("", 12, "TextMutedBrush");
    /// <summary>
    /// Time slice passed to reports through Params. Only the segment buttons change it, and each
    /// change reruns the report.
    /// </summary>
    private Bucket _bucketValue;

    // --- sonuç ---
    private readonly TextBlock _title = new(), _subtitle = Text("", 12.5, "TextMutedBrush");
    /// <summary>
    /// Holds only the current report's filter controls. ShowReport clears it and refills it on
    /// every report switch.
    /// </summary>
    private readonly WrapPanel _filters = new() { Margin = new Thickness(0, 0, 0, 12) };
    /// <summary>
    /// Sorting is off, so the total row that ToRows appends stays at the bottom of the table.
    /// </summary>
    private readonly DataGrid _grid = new() { IsReadOnly = true, CanUserSortColumns = false };
    /// <summary>
    /// Shows the data row count, the range text and the report note, or the error message after a
    /// failed run. Print also reuses this text as the page caption.
    /// </summary>
    private readonly TextBlock _footer = Text("", 12, "TextMutedBrush");
    /// <summary>
    /// Rows from the last run, including any total row. The grid, CSV export and print all read
    /// this list, and a failed run empties it.
    /// </summary>
    private List<Dictionary<string, object?>> _rows = new();
    /// <summary>
    /// Starts true so that events raised while the constructor builds controls do not call Run
    /// before the view is ready.
    /// </summary>
    private bool _loading = true;

    /// <summary>Maliyet kullanan raporların dipnotu.</summary>
    private const string CostNote = "Maliyet: aralık sonuna kadarki alış − alış iade satırlarından ürün başına ağırlıklı ortalama (KDV hariç, TL); alışı olmayan üründe stok kartındaki alış fiyatı.";

    /// <summary>
    /// The constructor builds the layout in a fixed order. It loads the definitions and restores
    /// the last report, then restores the range, fills the filters, builds both panels and sets the
    /// row style. It clears _loading only at the end, and the first report is shown once the Loaded
    /// event fires.
    /// </summary>
    public ReportsView(string section)
    {
        _section = section;
        // Definitions throws ArgumentOutOfRangeException for an unknown section key, so a bad key
        // fails here before any control is built.
        _defs = Definitions(section);

        // The saved value is the Key of the last report picked in this section. A missing or no
        // longer defined key falls back to the first definition.
        var saved = UserPrefs.Get("Rapor." + section);
        _current = _defs.FirstOrDefault(d => d.Key == saved) ?? _defs[0];

        // The range is restored before the RangeChanged handler is attached, so restoring it
        // neither saves it back nor runs a report.
        _range.FromPref(UserPrefs.Get(RangePref));
        // Aralık değişince elimizdeki raporu yeniden çalıştır.
        _range.RangeChanged += (_, _) => { UserPrefs.Set(RangePref, _range.ToPref()); Run(); };

        // Fills the combo lists and sets their initial selections before their SelectionChanged
        // handlers are attached, so those first selections trigger no run.
        BuildFilters();
        var root = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };

        // Sol: rapor şeçimi.
        var nav = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
        // Upper-casing with the tr-TR culture maps 'i' to 'İ', so "Satış" becomes "SATIŞ
        // RAPORLARI" with Turkish letters intact.
        nav.Children.Add(new TextBlock { Text = Sections.First(s => s.Key == section).Title.ToUpper(new CultureInfo("tr-TR")) + " RAPORLARI",
            Style = Shell.Res<Style>("SectionTitle"), Margin = new Thickness(12, 4, 0, 10) });
        foreach (var def in _defs)
        {
            // IsChecked is set before the Checked handler is attached, so marking the restored
            // report does not call ShowReport during construction. The group name is per section,
            // keeping each section's list a single choice.
            var chk = new RadioButton { Content = def.Title, Style = Shell.Res<Style>("NavItem"), GroupName = "Rapor." + section,
                IsChecked = def == _current, ToolTip = def.Subtitle };
            // Picking a report saves its key for this section and rebuilds filters, columns and
            // data through ShowReport.
            chk.Checked += (_, _) =>
            {
                _current = def;
                UserPrefs.Set("Rapor." + section, def.Key);
                ShowReport();
            };
            nav.Children.Add(chk);
        }
        // A fixed 250-pixel card docked left. The ScrollViewer lets a long report list scroll
        // instead of being cut off.
        var navCard = new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(0, 10, 0, 10), Margin = new Thickness(0, 0, 18, 0), Width = 250,
            Child = new ScrollViewer { Content = nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        DockPanel.SetDock(navCard, Dock.Left);
        root.Children.Add(navCard);

        // Sağ: başlık + filtreler + dışa aktarma + tablo + dipnot.
        var right = new DockPanel();
        // In a DockPanel the last child fills the remaining space. So the actions are docked right
        // before the title stack is added, and in the right panel the grid border is added last to
        // take whatever height the header, filters and footer leave.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        var bCsv = new Button { Content = "Excel'e aktar (CSV)", Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "UTF-8, ';' ayraçlı, Türkçe sayı biçimi" };
        // Exports the rows already in _rows. It does not run the report again.
        bCsv.Click += (_, _) => ExportCsv();
        var bPrint = new Button { Content = "Yazdır", Style = Shell.Res<Style>("PrimaryButton") };
        // The async handler awaits the preview so the window opens with the current table and
        // footer.
        bPrint.Click += async (_, _) => await Print();
        actions.Children.Add(bCsv);
        actions.Children.Add(bPrint);
        header.Children.Add(actions);
        _title.Style = Shell.Res<Style>("PageTitle");
        header.Children.Add(new StackPanel { Children = { _title, _subtitle } });
        DockPanel.SetDock(header, Dock.Top);
        right.Children.Add(header);
        DockPanel.SetDock(_filters, Dock.Top);
        right.Children.Add(_filters);
        _footer.Margin = new Thickness(4, 10, 0, 0);
        _footer.TextWrapping = TextWrapping.Wrap;
        DockPanel.SetDock(_footer, Dock.Bottom);
        right.Children.Add(_footer);
        // Added last, so the grid fills the space between the filters and the footer.
        right.Children.Add(new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(6, 4, 6, 4), Child = _grid });
        root.Children.Add(right);

        // Toplam satırı kalın ve farklı zeminle gösterilir.
        var rs = new Style(typeof(DataGridRow), Shell.Res<Style>(typeof(DataGridRow)));
        // The binding path "[__total]" reads the row dictionary's indexer. Rows whose TotalKey
        // value is true get bold text and a different background, which is how ToRows' total row
        // stands out.
        var tr = new DataTrigger { Binding = new Binding("[" + TotalKey + "]"), Value = true };
        tr.Setters.Add(new Setter(FontWeightProperty, FontWeights.Bold));
        // A dynamic resource, so the background follows theme brush changes instead of being
        // copied once.
        tr.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("SurfaceWellBrush")));
        rs.Triggers.Add(tr);
        _grid.RowStyle = rs;
        Content = root;
        // Events raised from here on may run the report. The first run comes from ShowReport on
        // Loaded.
        _loading = false;
        // Each Loaded event rebuilds the filter area and columns for _current and runs the report.
        Loaded += (_, _) => ShowReport();
        // F5 — rapor yenile.
        PreviewKeyDown += (_, e) =>
        {
            // Reruns with the current filters, for example after data was changed elsewhere.
            // Marking the event handled stops further handling of the key.
            if (e.Key == Key.F5) { Run(); e.Handled = true; }
        };
    }

    private void BuildFilters()
    {
        // The 0L "all" entry is a long, like the repository ids, and Params' Id helper turns 0
        // into null, meaning no warehouse filter.
        _depo.ItemsSource = new List<Option> { new(0L, "Tüm depolar") }
            .Concat(Repo.Warehouses().Select(w => new Option(w.Id, w.Name))).ToList();
        _depo.SelectedIndex = 0;
        _kategori.ItemsSource = new List<Option> { new(0L, "Tüm kategoriler") }
            .Concat(Repo.Categories().Select(c => new Option(c.Id, c.Name))).ToList();
        _kategori.SelectedIndex = 0;
        // Values are ints: -1 means all, and 0 and 1 are cast to PartyKind in Params. Params
        // matches with `Value: int t`, so these must stay ints.
        _cariTuru.ItemsSource = new List<Option>
        {
            new(-1, "Tüm cariler"), new(0, "Müşteriler"), new(1, "Tedarikçiler"),
        };
        _cariTuru.SelectedIndex = 0;
        // Int values matched by Params; 10, the first entry, is also Params' fallback.
        _top.ItemsSource = new[] { 10, 20, 50, 100 }.Select(n => new Option(n, $"İlk {n}")).ToList();
        _top.SelectedIndex = 0;
        // Params treats every selection except an Option whose value is false as "best selling".
        _best.ItemsSource = new List<Option> { new(true, "En çok satan"), new(false, "En az satan") };
        _best.SelectedIndex = 0;
        _days.ItemsSource = new[] { 30, 60, 90, 180 }.Select(n => new Option(n, $"Son {n} günde satışı yok")).ToList();
        // Index 2 selects 90 days, the same value Params falls back to when nothing is selected.
        _days.SelectedIndex = 2;

        // Gün / hafta / ay dilimi seçimi.
        foreach (var (b, text) in new[] { (Bucket.Gun, "Gün"), (Bucket.Hafta, "Hafta"), (Bucket.Ay, "Ay") })
        {
            // One segment button per slice, in day, week, month order.
            var rb = new RadioButton { Content = text, Style = Shell.Res<Style>("SegmentItem") };
            // The group name uses this instance's hash code instead of a fixed string, keeping
            // these buttons apart from the report list group.
            rb.GroupName = "Bucket." + GetHashCode();
            // Only the button matching the current _bucketValue starts checked. Its Checked
            // handler is attached afterwards, so this causes no run.
            rb.IsChecked = b == _bucketValue;
            // Stores the new slice first so the Run that follows sends it through Params.
            rb.Checked += (_, _) => { _bucketValue = b; Run(); };
            _bucket.Children.Add(rb);
        }
        // Centred to line up with the combos in the same wrap row.
        _asOfHint.VerticalAlignment = VerticalAlignment.Center;

        // Every combo re-runs the report, including ones hidden for the current report. Params
        // passes their values only to reports that show them.
        foreach (var cb in new[] { _depo, _kategori, _cari, _cariTuru, _top, _best, _days })
            cb.SelectionChanged += (_, _) => Run();
    }

    private void AddFilter(FrameworkElement e)
    {
        // Right and bottom spacing keeps filters apart when the WrapPanel breaks them onto several
        // lines.
        e.Margin = new Thickness(0, 0, 12, 6);
        _filters.Children.Add(e);
    }

    /// <summary>
    /// Rebuilds the screen for _current. It sets the titles, places the needed filters in a fixed
    /// order, recreates the columns, then runs once.
    /// </summary>
    private void ShowReport()
    {
        // Resetting _cari and re-adding controls can raise SelectionChanged. With _loading true
        // those calls to Run return at once, and only the single Run at the end executes.
        _loading = true;
        _title.Text = _current.Title;
        _subtitle.Text = _current.Subtitle;

        var f = _current.Filters;
        // Clearing detaches the shared controls. They are re-added below, and a WPF element can
        // only have one parent at a time.
        _filters.Children.Clear();
        // The same range control serves both range reports and as-of reports. For as-of reports
        // the hint explains that only the range's end date counts.
        if (f.HasFlag(RF.Range) || f.HasFlag(RF.AsOf))
        {
            AddFilter(_range);
            // Anlık raporlarda hangi tarihin esas alındığı gösterilir.
            if (f.HasFlag(RF.AsOf)) { _asOfHint.Text = "Aralığın bitiş tarihi (en geç bugün) itibarıyla"; AddFilter(_asOfHint); }
        }
        if (f.HasFlag(RF.Bucket)) AddFilter(_bucket);
        if (f.HasFlag(RF.Depo)) AddFilter(_depo);
        if (f.HasFlag(RF.Kategori)) AddFilter(_kategori);
        if (f.HasFlag(RF.CariTuru)) AddFilter(_cariTuru);
        // When both party flags are set, customers are chosen. The list is reloaded from Repo on
        // every report switch, so parties added in the meantime appear.
        if (f.HasFlag(RF.Musteri) || f.HasFlag(RF.Tedarikci))
        {
            var kind = f.HasFlag(RF.Musteri) ? PartyKind.Musteri : PartyKind.Tedarikci;
            // Entry 0 with value 0L means all parties of the chosen kind; Params turns it into a
            // null party id.
            _cari.ItemsSource = new List<Option> { new(0L, kind == PartyKind.Musteri ? "Tüm müşteriler" : "Tüm tedarikçiler") }
                .Concat(Repo.Parties(kind).Select(p => new Option(p.Id, p.Title))).ToList();
            // Resetting to "all" keeps a customer picked in one report from filtering a supplier
            // report. The change event is blocked by _loading.
            _cari.SelectedIndex = 0;
            AddFilter(_cari);
        }
        // The best/worst choice and the count are shown together because the top-N report needs
        // both.
        if (f.HasFlag(RF.TopN)) { AddFilter(_best); AddFilter(_top); }
        if (f.HasFlag(RF.Days)) AddFilter(_days);

        // Columns come only from the definition's Cols. The next Run fills them through dictionary
        // bindings.
        _grid.Columns.Clear();
        foreach (var c in _current.Cols) _grid.Columns.Add(Column(c));
        _loading = false;
        // The single run for the new report, now that _loading is false.
        Run();
    }

    /// <summary>
    /// Builds one grid column. It binds to the row dictionary through "[Path]", formats with
    /// DisplayFormat, shows null as an empty cell, and takes a fixed pixel width, or a star width
    /// when the width is 0. For example, the "Ürün" column with width 0 stretches to fill the
    /// table.
    /// </summary>
    private static DataGridColumn Column(RC c)
    {
        var col = new DataGridTextColumn
        {
            Header = c.Header,
            Binding = new Binding("[" + c.Path + "]") { StringFormat = DisplayFormat(c.Kind), TargetNullValue = "" },
            Width = c.Width > 0 ? new DataGridLength(c.Width) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        // Numeric kinds are right-aligned in both cells and header. The header style is based on
        // the default header style, so only the alignment changes.
        if (c.Kind is not (RK.Text or RK.Date))
        {
            col.ElementStyle = Shell.Res<Style>("CellRight");
            col.HeaderStyle = new Style(typeof(DataGridColumnHeader),
                Shell.Res<Style>(typeof(DataGridColumnHeader)));
            col.HeaderStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        }
        return col;
    }

    /// <summary>Ekrandaki ve baskıdaki biçim — CSV binlik ayraçsız yazar.</summary>
    private static string? DisplayFormat(RK k) => k switch
    {
        RK.Money or RK.Qty => "N2",
        RK.Num => "N2",
        RK.Pct => "{0:N1} %",
        RK.Int => "N0",
        RK.Rate => "%{0:N0}",
        RK.Date => "dd.MM.yyyy",
        _ => null,
    };

    // --- parametre + çalıştırma ---

    private RP Params()
    {
        // Only a selected long other than 0 counts as a filter id. The 0 "all" entry, an int value
        // or no selection all give null.
        long? Id(ComboBox v) => v.SelectedItem is Option { Value: long id } && id != 0 ? id : null;
        // -1 ("all") or no selection gives null. 0 and 1 are cast to PartyKind.
        var party = _cariTuru.SelectedItem is Option { Value: int t } && t >= 0 ? (PartyKind)t : (PartyKind?)null;
        // A warehouse, category or party id is sent only when the current report shows that
        // filter. A selection left over from another report is ignored.
        var filter = new Filter(_range.From, _range.To, _current.Filters.HasFlag(RF.Depo) ? Id(_depo) : null,
            _current.Filters.HasFlag(RF.Kategori) ? Id(_kategori) : null,
            _current.Filters.HasFlag(RF.Musteri) || _current.Filters.HasFlag(RF.Tedarikci) ? Id(_cari) : null);
        // Falls back to 10 if no int option is selected.
        int top = _top.SelectedItem is Option { Value: int n } ? n : 10;
        // True unless the selected option's value is exactly false, so an empty selection means
        // "best selling".
        bool best = _best.SelectedItem is not Option { Value: false };
        // Falls back to 90 days, matching the initial selection.
        int days = _days.SelectedItem is Option { Value: int d } ? d : 90;
        // Bucket, top, best, days and party kind are always filled. Each report's delegate reads
        // only what it needs.
        return new RP(filter, _bucketValue, top, best, days, party);
    }

    /// <summary>
    /// Runs the current report with the current control values. On success it replaces _rows, the
    /// grid source and the footer, and on failure it empties them.
    /// </summary>
    private void Run()
    {
        // Skips runs during setup. It also skips runs before the view is loaded while no columns
        // exist yet, which covers events fired before the first ShowReport.
        if (_loading || (!IsLoaded && _grid.Columns.Count == 0)) return;
        try
        {
            // Calls the definition's delegate. Any exception from the repository or the delegate
            // lands in the catch below.
            var data = _current.Run(Params());
            // Converts the typed result rows into dictionaries, plus any total row, using
            // _current's columns.
            _rows = ToRows(_current, data);
            _grid.ItemsSource = _rows;
            // Total rows are left out of the count. For example, 12 data rows plus a total row
            // give "12 satır".
            int dataRows = _rows.Count(r => r[TotalKey] is not true);
            // Range reports show the preset name and the range. As-of reports show the end date
            // capped at today, the same cap that AsOf applies to the query.
            var span = _current.Filters.HasFlag(RF.Range)
                ? $"  ·  {KolayTarih.PresetName(_range.Preset)}: {KolayTarih.FormatRange(_range.From, _range.To)}"
                : _current.Filters.HasFlag(RF.AsOf) ? $"  ·  {(_range.To > DateTime.Today ? DateTime.Today : _range.To):dd.MM.yyyy} itibarıyla" : "";
            // The report note goes on a new line, and Print turns that line break into " · " for
            // the caption.
            _footer.Text = $"{dataRows} satır{span}" + (data.Note == null ? "" : "\n" + data.Note);
        }
        catch (Exception ex)
        {
            // On failure the grid and the rows that export and print use are emptied, and the
            // message goes to the footer instead of a dialog, so a broken report does not block
            // the screen.
            _grid.ItemsSource = null;
            _rows = new();
            _footer.Text = "Rapor hazırlanamadı: " + ex.Message;
        }
    }

    // ============================================================
    // Tablo satırları + toplam satırı
    // ============================================================

    private static readonly CultureInfo Tr = new("tr-TR");

    /// <summary>Rapor sonucunu tablo satırlarına (sözlük) çevirir; gerekiyorsa sona toplam satırı ekler.</summary>
    public static List<Dictionary<string, object?>> ToRows(ReportDef def, RD data)
    {
        // Converts report results into grid rows and appends a total row where the definition sums
        // columns.
        var rows = new List<Dictionary<string, object?>>();
        foreach (var row in data.Rows)
        {
            // Every row starts with an explicit false, so the row trigger and the HTML writer
            // always find a bool under TotalKey.
            var d = new Dictionary<string, object?> { [TotalKey] = false };
            var t = row.GetType();
            // Reflection reads the public instance property named by each column's Path. This lets
            // any row type feed the grid, and a path with no matching property yields null, which
            // shows as an empty cell.
            foreach (var c in def.Cols) d[c.Path] = t.GetProperty(c.Path, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(row);
            // A row type with an IsTotal property set to true is marked as a total row and styled
            // like one.
            if (t.GetProperty("IsTotal")?.GetValue(row) is true) d[TotalKey] = true;
            rows.Add(d);
        }

        // A total is added only when the result allows totals, at least one column has Sum, and
        // there is at least one row. For example, the income statement has no Sum column, so it
        // never gets a total.
        if (!data.NoTotals && def.Cols.Any(c => c.Sum) && rows.Count > 0)
        {
            var total = new Dictionary<string, object?> { [TotalKey] = true };
            // Makes sure only one Text column carries the total label.
            bool first = true;
            foreach (var c in def.Cols)
            {
                // Summed columns add every row as decimal and count null as 0. For example,
                // quantities 2, null and 3.5 give 5.5, and Share columns add up their percentages.
                if (c.Sum) total[c.Path] = rows.Sum(r => r[c.Path] == null ? 0m : Convert.ToDecimal(r[c.Path]));
                else if (first && c.Kind == RK.Text) { total[c.Path] = "TOPLAM"; first = false; }
                else total[c.Path] = null;
            }
            // The definition's hook can overwrite total values after summing, for example to
            // recompute the margin from the summed profit and amount.
            data.FixTotals?.Invoke(total);
            // The total row is appended last, and the grid keeps it there because sorting is off.
            rows.Add(total);
        }
        return rows;
    }

    /// <summary>CSV: ';' ayraçlı (Avrupa/Türkçe Excel'in varsayılanı — virgül ondalıkla çakışır).
    /// Sayılar Türkçe ondalık virgülle, binlik ayraçsız: "1234,56".</summary>
    public static string ToCsv(ReportDef def, List<Dictionary<string, object?>> rows)
    {
        // Writes a header row and then one line per row, including the total row, with columns in
        // definition order.
        var sb = new StringBuilder();
        // Headers also go through CsvCell, so a header with ';' or quotes still lands in one cell.
        sb.AppendLine(string.Join(";", def.Cols.Select(c => CsvCell(c.Header))));
        foreach (var r in rows)
            sb.AppendLine(string.Join(";", def.Cols.Select(c => CsvCell(Plain(c.Kind, r.GetValueOrDefault(c.Path))))));
        return sb.ToString();
    }

    /// <summary>
    /// CSV text without thousands separators, using tr-TR decimal commas. Money 1234.5 gives
    /// "1234,50", Pct 12.5 gives "12,5", and Int 7.0 gives "7". Ints and longs print as plain
    /// digits, and other values use ToString.
    /// </summary>
    private static string Plain(RK kind, object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("dd.MM.yyyy", Tr),
        decimal or double or float => kind is not (RK.Text or RK.Date) ? Convert.ToDecimal(v).ToString(kind == RK.Pct ? "0.##" : kind == RK.Int ? "0" : "0.00", Tr) : Convert.ToString(v, Tr) ?? "",
        int or long => Convert.ToInt64(v).ToString(Tr),
        _ => v.ToString() ?? "",
    };

    /// <summary>
    /// A cell containing ';', '"' or a line break is wrapped in quotes with inner quotes doubled,
    /// so a"b becomes "a""b". Other text is written as is.
    /// </summary>
    private static string CsvCell(string s) => s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>
    /// Saves the current rows as a CSV file chosen by the user and reports success or the error
    /// message.
    /// </summary>
    private void ExportCsv()
    {
        // The suggested file name is the report title plus the range, from FileName.
        var sfd = new SaveFileDialog { FileName = FileName() + ".csv",
            Filter = "CSV (Excel)|*.csv" };
        // ShowDialog returns null or false when the dialog is cancelled; both end the export.
        if (!sfd.ShowDialog().GetValueOrDefault()) return;
        try
        {
            // UTF8Encoding(true) writes a byte order mark, so spreadsheet programs can recognise
            // the file as UTF-8 and show Turkish letters.
            File.WriteAllText(sfd.FileName, ToCsv(_current, _rows), new UTF8Encoding(true));
            Shell.Toast("CSV kaydedildi", Shell.Kind.Success);
        }
        catch (Exception ex) { Shell.Error(ex.Message); }
    }

    /// <summary>Dosya adı — rapor başlığı + aralık.</summary>
    private string FileName() => $"{_current.Title} {_range.From:yyyyMMdd}-{_range.To:yyyyMMdd}"
        .Replace(' ', '_').Replace('/', '-').Replace("&", "ve");

    /// <summary>Yazdırma için HTML. Stil sayfanın içinde, harici CSS kullanılmıyor.</summary>
    public static string ToHtml(ReportDef def, List<Dictionary<string, object?>> rows, string caption)
    {
        // Builds a self-contained printable page: title, company line with the caption, then the
        // table with the same columns and alignment as the grid.
        var sb = new StringBuilder();
        // Every text taken from data or definitions goes through HtmlEncode, so '&' or '<' in a
        // title shows as text.
        sb.Append("<!DOCTYPE html><html lang=\"tr\"><head><meta charset=\"utf-8\">")
          .Append("<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">")
          .Append("<title>").Append(System.Net.WebUtility.HtmlEncode(def.Title)).Append("</title><style>")
          .Append("body{font-family:Segoe UI,Arial,sans-serif;font-size:12px;color:#111;margin:24px}")
          .Append("h1{font-size:18px;margin:0 0 4px}").Append(".sub{color:#555;margin-bottom:14px}")
          .Append("table{border-collapse:collapse;width:100%}th,td{border-bottom:1px solid #ddd;padding:5px 8px;text-align:left}")
          .Append("th{background:#f3f4f6;font-weight:600}td.r,th.r{text-align:right}")
          .Append("tr.t td{font-weight:700;border-top:2px solid #333;background:#fafafa}")
          .Append("@media print{body{margin:0}}</style></head><body>");
        // A null CompanyTitle prints as an empty name before the separator.
        sb.Append("<h1>").Append(System.Net.WebUtility.HtmlEncode(def.Title)).Append("</h1>")
          .Append("<div class=\"sub\">").Append(System.Net.WebUtility.HtmlEncode(AppSettings.CompanyTitle ?? ""))
          .Append(" · ").Append(System.Net.WebUtility.HtmlEncode(caption)).Append("</div><table><thead><tr>");
        // Class "r" right-aligns numeric headers and cells, matching the grid's CellRight style.
        foreach (var c in def.Cols)
            sb.Append(c.Kind is RK.Text or RK.Date ? "<th>" : "<th class=\"r\">")
              .Append(System.Net.WebUtility.HtmlEncode(c.Header)).Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var r in rows)
        {
            // Total rows get class "t", which the page style makes bold with a top border.
            sb.Append(r.GetValueOrDefault(TotalKey) is true ? "<tr class=\"t\">" : "<tr>");
            foreach (var c in def.Cols)
                sb.Append(c.Kind is RK.Text or RK.Date ? "<td>" : "<td class=\"r\">")
                  .Append(Html(c, r.GetValueOrDefault(c.Path))).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table></body></html>");
        return sb.ToString();
    }

    /// <summary>Baskıdaki hücre metni: ekrandaki biçimle, HTML kodlanmış.</summary>
    internal static string Html(RC c, object? v)
    {
        // Formats the cell with the grid's format in tr-TR. Money 1234.5 gives "1.234,50", Pct
        // 12.34 gives "12,3 %", and Rate 18 gives "%18". Null gives an empty cell.
        if (v == null) return "";
        var f = DisplayFormat(c.Kind);
        // Formats that already contain '{' are used as composite formats as they stand; plain ones
        // such as "N2" are wrapped into "{0:N2}".
        var text = f == null ? Convert.ToString(v, Tr)
            : f.Contains('{') ? string.Format(Tr, f, v)
            : string.Format(Tr, "{0:" + f + "}", v);
        // Encoded last, so symbols produced by the format are escaped too.
        return System.Net.WebUtility.HtmlEncode(text ?? "");
    }

    /// <summary>
    /// The caption is the footer text on one line, and the suggested file name matches the CSV
    /// export.
    /// </summary>
    private Task Print() => HtmlPreview.ShowAsync(_current.Title,
        ToHtml(_current, _rows, _footer.Text.Replace("\n", " · ")), FileName());

    /// <summary>
    /// The end of the range capped at today. A range ending later than today queries as of today.
    /// </summary>
    private static DateTime AsOf(RP p) => p.Filter.T > DateTime.Today ? DateTime.Today : p.Filter.T;

    // --- küçük yardımcılar ---

    private static RC Money(string h, string p, double w = 130) => new(h, p, RK.Money, w, Sum: true);
    /// <summary>
    /// A quantity column that is summed in the total row, 100 pixels wide by default.
    /// </summary>
    private static RC Qty(string h, string p, double w = 100) => new(h, p, RK.Qty, w, Sum: true);
    /// <summary>
    /// A share column that is summed, so its total shows the sum of the row percentages.
    /// </summary>
    private static RC Share(string p = "Share") => new("Pay %", p, RK.Pct, 80, Sum: true);

    /// <summary>Kâr marjı: toplanmaz (%), toplam satırında kâr ve satış tutarından yeniden hesaplanır —
    /// satır marjlarının ortalaması yanlış sonuç verirdi.</summary>
    private static RC MarginCol(string p = "Margin") => new("Kâr Marjı %", p, RK.Pct, 105);
    /// <summary>
    /// Returns a total-row hook that sets the target column to profit divided by amount times 100,
    /// rounded to two places. A missing value counts as 0.
    /// </summary>
    private static Action<Dictionary<string, object?>> MarginTotal(string profit = "Profit", string amount = "Amount", string target = "Margin")
        => t =>
        {
            var a = Convert.ToDecimal(t[amount] ?? 0m);
            // Profit 250 over amount 1000 gives 25.00. An amount of 0 gives 0 instead of dividing
            // by zero.
            t[target] = a == 0 ? 0m : Math.Round(Convert.ToDecimal(t[profit] ?? 0m) / a * 100, 2);
        };

    /// <summary>KDV özeti dipnotu: fark sıfır veya pozitifse ödenecek, negatifse devreden KDV.</summary>
    private static string VatNote(List<VatSummaryRow> rows)
    {
        // The summed Difference decides the wording. For example, a sum of −150 prints the
        // carried-forward text with 150 and lists input before output.
        decimal fark = rows.Sum(r => r.Difference);
        return fark >= 0
            ? $"Ödenecek KDV: {fark:N2} ₺  (hesaplanan {rows.Sum(r => r.Output):N2} − indirilecek {rows.Sum(r => r.Input):N2})"
            : $"Devreden KDV: {-fark:N2} ₺  (indirilecek {rows.Sum(r => r.Input):N2} − hesaplanan {rows.Sum(r => r.Output):N2})";
    }

    /// <summary>Bölüm başına rapor tanımları.</summary>
    public static List<ReportDef> Definitions(string section) => section switch
    {
        "sales" => new()
        {
            new("salesSummary", "Satış Özeti", "Net satış (satış − satış iade) gün / hafta / ay dilimlerinde · belge düzeyi (GrandTotal × kur)",
                RF.Range | RF.Depo | RF.Bucket,
                new RC[]
                {
                    new RC("Dönem", "Period", RK.Text, 0),
                    new RC("Belge", "DocCount", RK.Int, 80, Sum: true),
                    Money("Matrah (KDV hariç)", "Net", 150), Money("KDV", "Vat"), Money("Toplam", "Total", 150),
                },
                p => new RD(ReportRepo.SalesSummary(p.Filter, p.Bucket))),

            new("salesByProduct", "Ürün Bazında Satış", "Net satış miktarı, KDV hariç tutar, KDV ve toplam içindeki pay",
                RF.Range | RF.Depo | RF.Kategori | RF.Musteri,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 100),
                    new RC("Ürün", "Name", RK.Text, 0),
                    new RC("Birim", "UnitName", RK.Text, 70),
                    Qty("Miktar", "Qty"), Money("Tutar", "Amount"), Money("KDV", "Vat", 110), Money("Toplam", "Total"), Share(),
                },
                p => new RD(ReportRepo.SalesByProduct(p.Filter))),

            new("salesByCategory", "Kategori Bazında Satış", "Kategorilere göre net satış",
                RF.Range | RF.Depo | RF.Musteri,
                new RC[]
                {
                    new RC("Kategori", "Name", RK.Text, 0),
                    Qty("Miktar", "Qty"), Money("Tutar", "Amount"), Money("KDV", "Vat", 110), Money("Toplam", "Total"), Share(),
                },
                p => new RD(ReportRepo.SalesByCategory(p.Filter))),

            new("salesByWarehouse", "Depo Bazında Satış", "Faturanın deposuna göre net satış · belge düzeyi",
                RF.Range | RF.Musteri,
                new RC[]
                {
                    new RC("Depo", "Name", RK.Text, 0),
                    new RC("Belge", "DocCount", RK.Int, 80, Sum: true),
                    Money("Matrah", "Amount"), Money("KDV", "Vat", 110), Money("Toplam", "Total"), Share(),
                },
                p => new RD(ReportRepo.SalesByWarehouse(p.Filter))),

            new("salesByCustomer", "Müşteri Bazında Satış", "Müşterilere göre net satış · belge düzeyi",
                RF.Range | RF.Depo,
                new RC[]
                {
                    new RC("Müşteri", "Name", RK.Text, 0),
                    new RC("Belge", "DocCount", RK.Int, 80, Sum: true),
                    Money("Matrah", "Amount"), Money("KDV", "Vat", 110), Money("Toplam", "Total"), Share(),
                },
                p => new RD(ReportRepo.SalesByCustomer(p.Filter))),

            new("topProducts", "En Çok / En Az Satan Ürünler", "Net satış miktarına göre sıralı; hiç satılmayan aktif ürünler 0 ile yer alır",
                RF.Range | RF.Depo | RF.Kategori | RF.TopN,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 100),
                    new RC("Ürün", "Name", RK.Text, 0),
                    new RC("Kategori", "CategoryName", RK.Text, 140),
                    Qty("Miktar", "Qty"), Money("Tutar", "Amount"), Money("Toplam", "Total"),
                },
                p => new RD(ReportRepo.TopProducts(p.Filter, p.Top, p.Best))),

            new("salesByVat", "KDV Oranı Bazında Satış", "Oranlara göre net satış matrahı ve KDV",
                RF.Range | RF.Depo,
                new RC[]
                {
                    new RC("KDV Oranı", "Rate", RK.Rate, 110),
                    Money("Matrah", "Base", 150), Money("KDV", "Vat", 150), Money("Toplam", "Total", 150), Share(),
                },
                p => new RD(ReportRepo.SalesByVatRate(p.Filter))),
        },

        "profit" => new()
        {
            new("profitByProduct", "Ürün Bazında Brüt Kâr", "Satış tutarı (KDV hariç) − ağırlıklı ortalama alış maliyeti",
                RF.Range | RF.Depo | RF.Kategori | RF.Musteri,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 100),
                    new RC("Ürün", "Name", RK.Text, 0),
                    Qty("Miktar", "Qty"), new RC("Birim Maliyet", "UnitCost", RK.Money, 110),
                    Money("Satış Tutarı", "Amount"), Money("Maliyet", "Cost"), Money("Brüt Kâr", "Profit"), MarginCol(),
                },
                p => new RD(ReportRepo.SalesByProduct(p.Filter), MarginTotal(), CostNote)),

            new("profitByCategory", "Kategori Bazında Kârlılık", "Kategorilere göre satış, maliyet ve brüt kâr",
                RF.Range | RF.Depo | RF.Musteri,
                new RC[]
                {
                    new RC("Kategori", "Name", RK.Text, 0),
                    Qty("Miktar", "Qty"), Money("Satış Tutarı", "Amount"), Money("Maliyet", "Cost"), Money("Brüt Kâr", "Profit"), MarginCol(),
                },
                p => new RD(ReportRepo.SalesByCategory(p.Filter), MarginTotal(), CostNote)),

            new("profitByInvoice", "Fatura Bazında Kârlılık", "Her satış / satış iade faturası için satış, maliyet ve brüt kâr",
                RF.Range | RF.Depo | RF.Musteri,
                new RC[]
                {
                    new RC("Tarih", "Date", RK.Date, 100),
                    new RC("Belge No", "No", RK.Text, 160),
                    new RC("Tür", "TypeText", RK.Text, 150),
                    new RC("Müşteri", "PartyTitle", RK.Text, 0),
                    Money("Satış Tutarı", "Amount"), Money("Maliyet", "Cost"), Money("Brüt Kâr", "Profit"), MarginCol(),
                },
                p => new RD(ReportRepo.ProfitByInvoice(p.Filter), MarginTotal(), CostNote)),
        },

        "purchase" => new()
        {
            new("purchaseBySupplier", "Tedarikçi Bazında Alış", "Net alış (alış − alış iade) · belge düzeyi (GrandTotal × kur)",
                RF.Range | RF.Depo,
                new RC[]
                {
                    new RC("Tedarikçi", "Name", RK.Text, 0),
                    new RC("Belge", "DocCount", RK.Int, 80, Sum: true),
                    Money("Matrah", "Amount"), Money("KDV", "Vat", 110), Money("Toplam", "Total"), Share(),
                },
                p => new RD(ReportRepo.PurchasesBySupplier(p.Filter))),

            new("purchaseByProduct", "Ürün Bazında Alış ve Fiyat Değişimi", "Net alış miktarı/tutarı; alış faturalarındaki TL birim fiyatların ilk, son, en düşük, en yüksek ve ağırlıklı ortalaması",
                RF.Range | RF.Depo | RF.Kategori | RF.Tedarikci,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 90),
                    new RC("Ürün", "Name", RK.Text, 0),
                    Qty("Miktar", "Qty", 90), Money("Tutar", "Amount", 120),
                    new RC("İlk", "First", RK.Money, 95),
                    new RC("Son", "Last", RK.Money, 95),
                    new RC("En Düşük", "Min", RK.Money, 95),
                    new RC("En Yüksek", "Max", RK.Money, 95),
                    new RC("Ortalama", "Avg", RK.Money, 95),
                    new RC("Değişim %", "Change", RK.Pct, 95),
                },
                p => new RD(ReportRepo.PurchasesByProduct(p.Filter))),
        },

        "stock" => new()
        {
            new("stockValue", "Depo Bazında Stok Değeri", "Pozitif stoklar × ağırlıklı ortalama alış maliyeti",
                RF.AsOf | RF.Kategori,
                new RC[]
                {
                    new RC("Depo", "Name", RK.Text, 0),
                    new RC("Ürün Çeşidi", "ProductCount", RK.Int, 110, Sum: true),
                    Qty("Miktar", "Qty", 130), Money("Stok Değeri", "Value", 160), Share(),
                },
                p => new RD(ReportRepo.StockValueByWarehouse(AsOf(p), p.Filter.CategoryId), null, CostNote)),

            new("criticalStock", "Kritik Stok Listesi", "Güncel stoğu kritik seviyesine eşit veya altında olan aktif ürünler",
                RF.Depo | RF.Kategori,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 100),
                    new RC("Ürün", "Name", RK.Text, 0),
                    new RC("Kategori", "CategoryName", RK.Text, 140),
                    new RC("Birim", "UnitName", RK.Text, 70),
                    new RC("Kritik Seviye", "CriticalLevel", RK.Qty, 110),
                    new RC("Stok", "Stock", RK.Qty, 100),
                    Qty("Eksik", "Missing", 100),
                },
                p => new RD(ReportRepo.CriticalStock(p.Filter.WarehouseId, p.Filter.CategoryId))),

            new("dormant", "Hareketsiz Ürünler", "Stoğu olup seçilen gün sayısı boyunca satış faturasında geçmeyen ürünler",
                RF.Depo | RF.Kategori | RF.Days,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 100),
                    new RC("Ürün", "Name", RK.Text, 0),
                    new RC("Kategori", "CategoryName", RK.Text, 140),
                    new RC("Son Satış", "LastSale", RK.Date, 100),
                    new RC("Gün", "DaysIdle", RK.Int, 70),
                    Qty("Stok", "Stock"), Money("Stok Değeri", "Value", 130),
                },
                p => new RD(ReportRepo.DormantProducts(p.Days, p.Filter.WarehouseId, p.Filter.CategoryId), null,
                    "Son satışı olmayan (hiç satılmamış) ürünlerde “Son Satış” boştur.")),

            new("turnover", "Stok Devir Hızı", "Yaklaşık: satılan malın maliyeti / ortalama stok değeri",
                RF.Range | RF.Depo | RF.Kategori,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 100),
                    new RC("Ürün", "Name", RK.Text, 0),
                    Money("Satılan Maliyet", "SoldCost", 140), Money("Ort. Stok Değeri", "AvgStockValue", 140),
                    new RC("Devir", "Turnover", RK.Num, 80),
                    new RC("Stok Günü", "DaysOfStock", RK.Num, 90),
                },
                p => new RD(ReportRepo.StockTurnover(p.Filter),
                    t =>
                    {
                        // Recomputes turnover in the total row from the summed sold cost and
                        // average stock value, because adding up per-row turnover would be
                        // meaningless.
                        var avg = Convert.ToDecimal(t["AvgStockValue"] ?? 0m);
                        // SoldCost 500 over an average of 200 gives 2.50. An average of 0 or less
                        // gives 0.
                        t["Turnover"] = avg > 0 ? Math.Round(Convert.ToDecimal(t["SoldCost"] ?? 0m) / avg, 2) : 0m;
                    },
                    "Yaklaşık hesap: Satılan maliyet = net satış miktarı × ağırlıklı ort. maliyet; ortalama stok = (dönem başı + dönem sonu stok miktarı) / 2 × aynı maliyet. Stok günü = dönem gün sayısı / devir.")),

            new("countDiff", "Sayım Farkları", "Sayım fişlerinde sayılan − sistem miktarı ve maliyet değeri",
                RF.Range | RF.Depo | RF.Kategori,
                new RC[]
                {
                    new RC("Tarih", "Date", RK.Date, 100),
                    new RC("Fiş No", "No", RK.Text, 140),
                    new RC("Depo", "WarehouseName", RK.Text, 130),
                    new RC("Ürün", "Name", RK.Text, 0),
                    new RC("Sistem", "SystemQty", RK.Qty, 90),
                    new RC("Sayılan", "Quantity", RK.Qty, 90),
                    Qty("Fark", "Difference", 90), Money("Fark Değeri", "Value", 130),
                },
                p => new RD(ReportRepo.CountDifferences(p.Filter), null, CostNote)),
        },

        "finance" => new()
        {
            new("partyBalances", "Cari Bakiye Listesi", "Devir, aralık içi borç/alacak ve aralık sonu bakiye · pozitif: cari borçlu",
                RF.Range | RF.CariTuru,
                new RC[]
                {
                    new RC("Kod", "Code", RK.Text, 90),
                    new RC("Unvan", "Title", RK.Text, 0),
                    new RC("Tür", "KindText", RK.Text, 140),
                    Money("Devir", "Opening"), Money("Borç", "Debit"), Money("Alacak", "Credit"), Money("Bakiye", "Balance", 140),
                    new RC("Durum", "State", RK.Text, 80),
                },
                p => new RD(ReportRepo.PartyBalances(p.Filter, p.PartyKind, true))),

            new("aging", "Alacak Yaşlandırma", "Açık müşteri alacaklarının belge tarihine göre yaşı (FIFO)",
                RF.AsOf | RF.Musteri,
                new RC[]
                {
                    new RC("Müşteri", "Title", RK.Text, 0),
                    new RC("En Eski Açık", "Oldest", RK.Date, 110),
                    Money("0–30 gün", "D0_30", 120), Money("31–60 gün", "D31_60", 120), Money("61–90 gün", "D61_90", 120), Money("90+ gün", "D90", 120),
                    Money("Toplam", "Total", 140),
                },
                p => new RD(ReportRepo.ReceivableAging(AsOf(p), p.Filter.PartyId), null,
                    "FIFO: müşterinin tüm alacak kayıtları (tahsilat, satış iadesi) en eski borç kaydından başlayarak kapatılır; kalan açık tutar belge tarihine göre yaşlandırılır (vade tarihi dikkate alınmaz).")),

            new("cashSummary", "Kasa & Banka Özeti", "Hesap başına devir, aralık içi giriş/çıkış ve bakiye (hesabın kendi para biriminde)",
                RF.Range,
                new RC[]
                {
                    new RC("Tür", "TypeText", RK.Text, 150),
                    new RC("Hesap", "Name", RK.Text, 0),
                    new RC("Döviz", "Currency", RK.Text, 60),
                    Money("Devir", "Opening", 140), Money("Giriş", "In", 140), Money("Çıkış", "Out", 140), Money("Bakiye", "Balance", 150),
                },
                p => new RD(ReportRepo.CashSummary(p.Filter), null,
                    "Toplamlar farklı para birimindeki hesapları da toplar; döviz hesaplarınız varsa satır bazında değerlendirin.")),

            new("chequeDue", "Çek / Senet Vade Listesi", "Portföy hesaplarında (çek, senet, kendi çek/senedimiz, protestolu) vadesi aralıkta olan hareketler",
                RF.Range | RF.Musteri,
                new RC[]
                {
                    new RC("Vade", "DueDate", RK.Date, 100),
                    new RC("Kalan Gün", "DaysLeft", RK.Int, 90),
                    new RC("Hesap", "AccountName", RK.Text, 150),
                    new RC("İşlem", "KindText", RK.Text, 90),
                    new RC("Cari", "PartyTitle", RK.Text, 0),
                    new RC("Seri No", "SerialNo", RK.Text, 110),
                    Money("Giriş", "In", 120), Money("Çıkış", "Out", 120),
                },
                p => new RD(ReportRepo.ChequeDues(p.Filter))),

            new("expenseByType", "Masraf Türü Bazında Masraf", "Masraf tutarı KDV dahildir; KDV = tutar × oran / (100 + oran)",
                RF.Range,
                new RC[]
                {
                    new RC("Masraf Türü", "Name", RK.Text, 0),
                    new RC("Kayıt", "Count", RK.Int, 80, Sum: true),
                    Money("Tutar (KDV dahil)", "Amount", 150), Money("KDV", "Vat", 120), Money("KDV Hariç", "Net", 140), Share(),
                },
                p => new RD(ReportRepo.ExpensesByCategory(p.Filter))),

            new("incomeStatement", "Gelir – Gider Özeti", "Basit kâr/zarar: net satış − satılan malın maliyeti − masraflar ± diğer gelir/giderler (KDV hariç)",
                RF.Range,
                new RC[]
                {
                    new RC("Kalem", "Item", RK.Text, 0),
                    new RC("Tutar", "Amount", RK.Money, 180),
                },
                p => new RD(ReportRepo.IncomeStatement(p.Filter), null, CostNote, true)),
        },

        "vat" => new()
        {
            new("vatSummary", "KDV Özeti", "Hesaplanan (satış − satış iade) ve indirilecek (alış − alış iade + masraf) KDV, oran bazında",
                RF.Range,
                new RC[]
                {
                    new RC("Oran", "Rate", RK.Rate, 60),
                    Money("Satış KDV", "SalesVat", 105), Money("Satış İade KDV", "SalesReturnVat", 115),
                    Money("Hesaplanan", "Output", 110),
                    Money("Alış KDV", "PurchaseVat", 105), Money("Alış İade KDV", "PurchaseReturnVat", 115),
                    Money("Masraf KDV", "ExpenseVat", 105),
                    Money("İndirilecek", "Input", 110),
                    new RC("Fark", "Difference", RK.Money, 0, Sum: true),
                },
                p =>
                {
                    // Reads the rows once, so the note and the table come from the same result.
                    var rows = ReportRepo.VatSummary(p.Filter);
                    // The note puts the payable or carried-forward VAT text from VatNote first,
                    // then the expense VAT explanation.
                    return new RD(rows, null, VatNote(rows) + "  ·  Masraf KDV'si, KDV dahil masraf tutarından hesaplanır.");
                }),
        },

        _ => throw new ArgumentOutOfRangeException(nameof(section)),
    };
}
