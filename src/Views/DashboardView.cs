/*
 * Builds a dashboard screen for the period chosen in the `_range` selector. Every `Render` call
 * fetches one `Repo.Dashboard` snapshot and replaces the whole visual tree. The constructor
 * restores the selector from user prefs. Each range change saves the selector back and re-renders,
 * and `Loaded` does the first render. `Render` lays out a header with quick-action buttons, two
 * rows of tiles, a chart card and three list cards. It uses static helpers (`Tile`, `Row`, `Card`,
 * `List`, `Chart`) that only build elements and keep no state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelvoRo.Data;
using BelvoRo.UI;
using Orientation = System.Windows.Controls.Orientation;
using Cursors = System.Windows.Input.Cursors;

namespace BelvoRo.Views;

public sealed class DashboardView : ContentControl
{
    /// <summary>
    /// Preference key for the selector state. It is read once in the constructor and rewritten on
    /// every range change.
    /// </summary>
    const string PrefKey = "Panel.KolayTarih";
    /// <summary>
    /// This is the only selector instance and it lives across renders. `Render` moves it into each
    /// new header, so recreating it would lose its state and its `RangeChanged` subscription.
    /// </summary>
    readonly KolayTarih _range;

    public DashboardView()
    {
        // The time-based preset from `DefaultPreset` is applied first. `FromPref` then applies
        // whatever was stored under `PrefKey`.
        _range = new KolayTarih(DefaultPreset(DateTime.Now))
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 0, 0)
        };
        _range.FromPref(Services.UserPrefs.Get(PrefKey));
        // The new range is written to prefs before `Render` rebuilds, so the stored value matches
        // what the screen is about to show.
        _range.RangeChanged += (_, _) =>
        {
            Services.UserPrefs.Set(PrefKey, _range.ToPref());
            Render();
        };
        // `Loaded` can fire again when the control is re-attached to the tree. Each time, `Render`
        // rebuilds from fresh data.
        Loaded += (_, _) => Render();
    }

    // Sabah (10'a kadar) açıldığında "Bugün" boş görünmesin -> "Dün" öner.
    public static KolayTarihPreset DefaultPreset(DateTime now) =>
        now.Hour < 10 ? KolayTarihPreset.Dun : KolayTarihPreset.Bugun;

    /// <summary>
    /// No element is reused except `_range`. Every call creates new buttons, tiles, cards and
    /// handlers and assigns them to `Content`, replacing the previous tree.
    /// </summary>
    void Render()
    {
        // The range label below uses `d.From` and `d.To`, the dates returned by the repository,
        // rather than the selector's own values.
        var d = Repo.Dashboard(_range.From, _range.To);
        var presetName = KolayTarih.PresetName(_range.Preset);
        var rangeLabel = KolayTarih.FormatRange(d.From, d.To);

        var content = new StackPanel { Margin = new Thickness(28, 24, 28, 28) };

        // Üst şerit: sağ = hızlı komutlar, sol = selamlama.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        var quick = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(quick, Dock.Right);
        // Local helper that captures `quick` and `Render`. `run` is awaited after a click, and the
        // dashboard is rebuilt only when it returns true. An editor that yields false leaves the
        // current view as it is.
        void QuickButton(string text, Func<Task<bool>> run, bool primary = false)
        {
            var btn = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0) };
            // `primary` only swaps in the `PrimaryButton` style. In this header it is set only for
            // the sales-invoice button.
            if (primary) btn.Style = Shell.Res<Style>("PrimaryButton");
            btn.Click += async (_, _) => { if (await run()) Render(); };
            quick.Children.Add(btn);
        }
        QuickButton("+ Stok Kartı", () => ProductEditor.ShowAsync(null, false));
        QuickButton("+ Masraf", () => Editors.Expense(new Expense()));
        QuickButton("Ödeme", () => Editors.CashMove(new CashMove { Kind = CashMoveKind.Odeme }));
        QuickButton("Tahsilat", () => Editors.CashMove(new CashMove { Kind = CashMoveKind.Tahsilat }));
        QuickButton("+ Alış Faturası", () => DocumentEditor.ShowAsync(DocType.AlisFatura, null));
        QuickButton("+ Satış Faturası", () => DocumentEditor.ShowAsync(DocType.SatisFatura, null), primary: true);
        header.Children.Add(quick);

        // Her çizimde dönem seçici önceki kapsayıcısından ayrılıp yeniden yerleştirilir.
        var leftStack = new StackPanel();
        (_range.Parent as Panel)?.Children.Remove(_range);
        // The selector sits next to the greeting in a horizontal row, so it stays in the header's
        // left area beside the date line.
        var greetingRow = new StackPanel { Orientation = Orientation.Horizontal };
        greetingRow.Children.Add(new TextBlock
        {
            Text = Greeting(), Style = Shell.Res<Style>("PageTitle"),
            VerticalAlignment = VerticalAlignment.Center
        });
        // This add succeeds only because the selector was first removed from its previous panel. A
        // WPF element can have only one logical parent, so adding it while still attached would
        // throw.
        greetingRow.Children.Add(_range);
        leftStack.Children.Add(greetingRow);

        // Shows today's date in the current culture's month and day names. It ignores the selected
        // range.
        var date = Dialogs.Text(DateTime.Today.ToString("dd MMMM yyyy, dddd"), 12.5, "TextMutedBrush", null);
        date.Margin = new Thickness(0, 4, 0, 0);
        leftStack.Children.Add(date);
        header.Children.Add(leftStack);
        content.Children.Add(header);

        // Üst kareler·dönem satış & alış, gider, fatura sayısı.
        content.Children.Add(Row(
            Tile("Satış · " + presetName, Money(d.Sales), "TileEmeraldBrush",
                "M16,6L18.29,8.29L13.41,13.17L9.41,9.17L2,16.59L3.41,18L9.41,12L13.41,16L19.71,9.71L22,12V6H16Z",
                "salesInvoices", rangeLabel),
            Tile("Alış · " + presetName, Money(d.Purchases), "TileIndigoBrush",
                "M7,18A2,2 0 0,1 5,20A2,2 0 0,1 3,18A2,2 0 0,1 5,16A2,2 0 0,1 7,18M17,18A2,2 0 0,1 15,20A2,2 0 0,1 13,18A2,2 0 0,1 15,16A2,2 0 0,1 17,18M7.2,14.6L7.1,14.8C7.1,14.9 7.2,15 7.3,15H19V17H7C5.9,17 5,16.1 5,15C5,14.6 5.1,14.3 5.2,14L6.6,11.6L3,4H1V2H4.3L5.2,4H20C20.6,4 21,4.4 21,5C21,5.2 20.9,5.3 20.9,5.5L17.3,12C17,12.6 16.3,13 15.6,13H8.1L7.2,14.6Z",
                "purchaseInvoices", rangeLabel),
            Tile("Masraf · " + presetName, Money(d.Expenses), "TileAmberBrush",
                "M3,22L4.5,20.5L6,22L7.5,20.5L9,22L10.5,20.5L12,22L13.5,20.5L15,22L16.5,20.5L18,22L19.5,20.5L21,22V2L19.5,3.5L18,2L16.5,3.5L15,2L13.5,3.5L12,2L10.5,3.5L9,2L7.5,3.5L6,2L4.5,3.5L3,2M18,9H6V7H18M18,13H6V11H18M18,17H6V15H18V17Z",
                "expenses", rangeLabel),
            Tile("Fatura Sayısı · " + presetName, d.DocCount.ToString("N0"), "TileTealBrush",
                "M3,13H5V21H3V13M7,9H9V21H7V9M11,5H13V21H11V5M15,11H17V21H15V11M19,7H21V21H19V7Z",
                null, rangeLabel)
        ));

        // Alt kareler·güncel bakiyeler.
        content.Children.Add(Row(
            Tile("Kasa", Money(d.CashTotal), "TileSkyBrush",
                "M3,6H21V18H3V6M12,9A3,3 0 0,1 15,12A3,3 0 0,1 12,15A3,3 0 0,1 9,12A3,3 0 0,1 12,9M7,8A2,2 0 0,1 5,10V14A2,2 0 0,1 7,16H17A2,2 0 0,1 19,14V10A2,2 0 0,1 17,8H7Z",
                "cashAccounts"),
            Tile("Banka & POS", Money(d.BankTotal), "TileVioletBrush",
                "M11.5,1L2,6V8H21V6M16,10V17H19V10M2,22H21V19H2M10,10V17H13V10M4,10V17H7V10H4Z",
                "cashAccounts"),
            Tile("Alacaklar", Money(d.Receivables), "TileSlateBrush",
                "M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z",
                "customers"),
            Tile("Borçlar", Money(d.Payables), "TileRoseBrush",
                "M18,18.5A1.5,1.5 0 0,1 16.5,17A1.5,1.5 0 0,1 18,15.5A1.5,1.5 0 0,1 19.5,17A1.5,1.5 0 0,1 18,18.5M19.5,9.5L21.46,12H17V9.5M6,18.5A1.5,1.5 0 0,1 4.5,17A1.5,1.5 0 0,1 6,15.5A1.5,1.5 0 0,1 7.5,17A1.5,1.5 0 0,1 6,18.5M20,8H17V4H3C1.89,4 1,4.89 1,6V17H3A3,3 0 0,0 6,20A3,3 0 0,0 9,17H15A3,3 0 0,0 18,20A3,3 0 0,0 21,17H23V12L20,8Z",
                "suppliers")
        ));

        // Orta sıra·satış/alış grafiği (genişletilmiş kart) + kritik stok.
        var mid = new Grid { Margin = new Thickness(0, 0, 0, 20) };
        // Column split is 2 stars, a fixed 20 px gutter, then 1 star. At 920 px wide, the 900 px
        // left after the gutter becomes 600 for the chart and 300 for critical stock.
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        mid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Any bucket other than the two named cases falls through to the daily wording.
        string bucketName = d.Bucket switch
        {
            Repo.ChartBucket.Haftalik => "haftalık",
            Repo.ChartBucket.Aylik => "aylık",
            _ => "günlük"
        };
        string chartTitle = $"Satış / Alış · {rangeLabel} ({bucketName})";
        // `legend: true` makes `Card` draw the same two brushes that `Chart` uses for its sales
        // and purchase bars.
        mid.Children.Add(Card(chartTitle, Chart(d.Series, d.Bucket), legend: true));
        // The count in the title comes from `d.CriticalCount`, not from counting `d.Critical`.
        // Each row shows stock against critical level with two decimals, followed by the unit
        // name.
        var critical = Card("Kritik Stok (" + d.CriticalCount + ")",
            List(d.Critical.Select(p => (p.Name, $"{p.Stock:N2} / {p.CriticalLevel:N2} {p.UnitName}", "WarningBrush")), "Kritik seviyede ürün yok 👍"));
        Grid.SetColumn(critical, 2);
        mid.Children.Add(critical);
        content.Children.Add(mid);

        // Alt sıra·son belgeler ve yaklaşan vadeler.
        var low = new Grid();
        // Same 2:1 split with a 20 px gutter as the middle row, so the cards line up vertically.
        low.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        low.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        low.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The amount part is left out when `GrandTotal` is zero or negative. Otherwise it is shown
        // with two decimals and the document's own currency.
        low.Children.Add(Card("Son Belgeler", List(d.Recent.Select(x =>
            (x.TypeText + " · " + x.No,
             $"{x.Date:dd.MM.yyyy}  {x.PartyTitle}  {(x.GrandTotal > 0 ? (x.GrandTotal.ToString("N2") + " " + x.Currency) : "")}",
             "TextMutedBrush")), "Henüz belge yok")));
        // Upcoming-due amounts are always suffixed with the ₺ sign. Recent documents instead use
        // their `Currency` field.
        var due = Card("Yaklaşan Çek / Senet Vadeleri", List(d.UpcomingDue.Select(m =>
            ($"{m.DueDate:dd.MM.yyyy} · {m.Amount:N2} ₺", m.AccountName + "  " + m.PartyTitle, "InfoTextBrush")), "Yaklaşan vade yok"));
        Grid.SetColumn(due, 2);
        low.Children.Add(due);
        content.Children.Add(low);

        // Only vertical scrolling is enabled, so the stacked content keeps the window's width.
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };
    }

    // Saat dilimine göre selamlama.
    static string Greeting() => DateTime.Now.Hour switch
    {
        < 6 => "İyi geceler",
        < 12 => "Günaydın",
        < 18 => "İyi günler",
        _ => "İyi akşamlar"
    };

    /// <summary>
    /// Formatted with the current culture, e.g. 1234.5 becomes "1,234.50 ₺" under en-US or
    /// "1.234,50 ₺" under tr-TR.
    /// </summary>
    static string Money(decimal v) => $"{v:N2} ₺";

    static UniformGrid Row(params UIElement[] tiles)
    {
        // `Rows = 1` gives each tile an equal share of the width, e.g. four tiles get a quarter
        // each. The -8 side margins cancel the 8 px margin each tile adds, so the outer tiles
        // align with the content edges.
        var g = new UniformGrid { Rows = 1, Margin = new Thickness(-8, 0, -8, 16) };
        foreach (var t in tiles) g.Children.Add(t);
        return g;
    }

    /// <summary>
    /// `background` and `icon` are passed through unchanged: the first as a resource key, the
    /// second to `Shell.Icon`. `navigate` names the page given to `Shell.Window.Select`, except for
    /// the `cashAccounts` case handled below.
    /// </summary>
    static Border Tile(string title, string value, string background, string icon, string? navigate = null,
        string? caption = null)
    {
        var badge = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(10),
            Child = Shell.Icon(icon, 18, "TileTextBrush"),
            VerticalAlignment = VerticalAlignment.Top
        };
        // A resource reference rather than a fixed brush, so the badge follows resource changes
        // after it is built.
        badge.SetResourceReference(Border.BackgroundProperty, "TileBadgeBrush");
        // The badge is docked right and listed first in the `DockPanel`, so the last child (the
        // text stack) fills the remaining width.
        DockPanel.SetDock(badge, Dock.Right);

        var content = new StackPanel();
        var titleText = Dialogs.Text(title, 12.5, "TileSubTextBrush", FontWeights.SemiBold);
        // Long titles are cut with an ellipsis instead of wrapping, keeping tile heights equal
        // within a row.
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(titleText);
        var valueText = Dialogs.Text(value, 22, "TileTextBrush", FontWeights.Bold);
        valueText.Margin = new Thickness(0, 6, 0, 0);
        content.Children.Add(valueText);
        // Only the four period tiles pass a caption (the range label). Balance tiles therefore
        // show title and value only.
        if (caption != null)
        {
            var captionText = Dialogs.Text(caption, 11.5, "TileSubTextBrush", null);
            captionText.Margin = new Thickness(0, 2, 0, 0);
            content.Children.Add(captionText);
        }
        var border = new Border
        {
            Style = Shell.Res<Style>("CardBorder"),
            Margin = new Thickness(8, 0, 8, 0),
            Child = new DockPanel { Children = { badge, content } },
            BorderThickness = new Thickness(0)
        };
        // Applied after the `CardBorder` style is set, so this reference overrides any background
        // the style supplies.
        border.SetResourceReference(Border.BackgroundProperty, background);
        if (navigate != null)
        {
            border.Cursor = Cursors.Hand;
            // Tiles without a target get no hand cursor and no click handler, like the
            // document-count tile.
            // "cashAccounts" Tanımlar sayfasının sekmesidir: sekme tercihi yazılır, sayfa açılır.
            border.MouseLeftButtonUp += (_, _) => { if (navigate == "cashAccounts") Services.UserPrefs.Set("Tab.definitions", navigate); Shell.Window.Select(navigate == "cashAccounts" ? "definitions" : navigate); };
        }
        return border;
    }

    /// <summary>
    /// Wraps content under a section title inside a `CardBorder` border. The optional legend is a
    /// fixed pair of swatches whose brushes must stay in step with the `Bar` calls in `Chart`.
    /// </summary>
    static Border Card(string title, UIElement content, bool legend = false)
    {
        var stack = new StackPanel();

        // Başlık satırı·isteğe bağlı grafik açıklaması (legend) + kart başlığı.
        var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        if (legend)
        {
            var legendPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(legendPanel, Dock.Right);
            var texts = new[] { ("Satış", "AccentBrush"), ("Alış", "InfoTextBrush") };
            foreach (var (caption, brush) in texts)
            {
                var swatch = new System.Windows.Shapes.Rectangle
                {
                    Width = 10, Height = 10, RadiusX = 2, RadiusY = 2,
                    Margin = new Thickness(12, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
                };
                swatch.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brush);
                legendPanel.Children.Add(swatch);
                legendPanel.Children.Add(Dialogs.Text(caption, 12, "TextMutedBrush", null));
            }
            titleRow.Children.Add(legendPanel);
        }
        // Added after the right-docked legend so the title, as the last child, takes the remaining
        // width on the left.
        titleRow.Children.Add(new TextBlock
        {
            Text = title, Style = Shell.Res<Style>("SectionTitle"), Margin = new Thickness(0)
        });
        stack.Children.Add(titleRow);
        stack.Children.Add(content);

        return new Border
        {
            Style = Shell.Res<Style>("CardBorder"),
            Child = stack
        };
    }

    /// <summary>
    /// Each tuple becomes a bold title line over a trimmed subtitle in the given brush. The
    /// sequence is enumerated here, so the `Select` projections from `Render` run at this point.
    /// </summary>
    static UIElement List(IEnumerable<(string Title, string Sub, string SubBrush)> items, string empty)
    {
        var panel = new StackPanel();
        foreach (var (title, sub, subBrush) in items)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var titleText = Dialogs.Text(title, 13, "TextPrimaryBrush", FontWeights.SemiBold);
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(titleText);
            var subText = Dialogs.Text(sub, 12, subBrush, null);
            subText.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(subText);
            panel.Children.Add(row);
        }
        // The empty message appears only when the sequence produced no rows at all.
        if (panel.Children.Count == 0)
            panel.Children.Add(Dialogs.Text(empty, 12.5, "TextFaintBrush", null));
        return panel;
    }

    // Satış ve alış çubukları, dönemin en yüksek değerine göre ölçeklenir. Sütun sayısı arttıkça
    // çubuklar daralır ve etiketler aralıklı gösterilir.
    static UIElement Chart(List<(DateTime From, DateTime To, decimal Sales, decimal Purchases)> data, Repo.ChartBucket bucket)
    {
        // The floor of 1 keeps the division in `Bar` from hitting zero. Empty or all-zero data
        // therefore gives `max = 1`, and every bar is drawn at its 2 px minimum.
        var max = Math.Max(1m, data.Count == 0 ? 0m : data.Max(x => Math.Max(x.Sales, x.Purchases)));
        // Narrower bars and sparser labels as columns grow. With 30 columns, width is 5 and step
        // 3, so labels show at 0, 3, 6 and so on. With 20 columns, width is 7 and step 2. With 15
        // columns, width is 7 and step 1.
        int barWidth = data.Count > 24 ? 5 : data.Count > 14 ? 7 : 10;
        int labelStep = data.Count > 24 ? 3 : data.Count > 16 ? 2 : 1;
        // `Height = 202` leaves room under the 180 px tallest bar for the date label.
        var grid = new UniformGrid { Rows = 1, Height = 202 };
        for (int i = 0; i < data.Count; i++)
        {
            var (from, to, sales, purchases) = data[i];
            // Full period text used only in the bar tooltips. The axis label below uses a shorter
            // form.
            string period = bucket switch
            {
                Repo.ChartBucket.Haftalik => KolayTarih.FormatRange(from, to),
                Repo.ChartBucket.Aylik => from.ToString("MMMM yyyy"),
                _ => from.ToString("dd.MM.yyyy")
            };
            // Height is the value as a share of `max`, times 180, with a 2 px floor. With `max`
            // 5000, a value of 1250 gives 45 px. Zero values get `SubtleBrush` so an empty period
            // still shows a faint stub.
            System.Windows.Shapes.Rectangle Bar(decimal value, string token, string type)
            {
                var bar = new System.Windows.Shapes.Rectangle
                {
                    Width = barWidth,
                    Height = Math.Max(2, (double)(value / max) * 180),
                    RadiusX = 3, RadiusY = 3,
                    Margin = new Thickness(1, 0, 1, 0),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    ToolTip = $"{period} {type}: {value:N2} ₺"
                };
                bar.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, value == 0 ? "SubtleBrush" : token);
                return bar;
            }
            // Inclusive on both ends, so today's column is highlighted when today falls anywhere
            // within the bucket's dates.
            bool isToday = DateTime.Today >= from && DateTime.Today <= to;
            var col = new DockPanel { Margin = new Thickness(2, 0, 2, 0) };
            // Skipped columns still get a label with empty text, so every column keeps the same
            // label height and the bars stay aligned.
            var lbl = Dialogs.Text(
                i % labelStep != 0 ? "" : bucket == Repo.ChartBucket.Aylik ? from.ToString("MMM yy") : from.ToString("dd.MM"),
                10, isToday ? "AccentBrush" : "TextFaintBrush", null);
            lbl.HorizontalAlignment = HorizontalAlignment.Center;
            // The negative side margins let a label spill past a narrow column instead of being
            // clipped or wrapped.
            lbl.Margin = new Thickness(-20, 6, -20, 0);
            // The label is docked to the bottom and added before the bars, so the bars fill the
            // space above it and sit on a common baseline.
            DockPanel.SetDock(lbl, Dock.Bottom);
            col.Children.Add(lbl);
            var bars = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            bars.Children.Add(Bar(sales, "AccentBrush", "satış"));
            bars.Children.Add(Bar(purchases, "InfoTextBrush", "alış"));
            col.Children.Add(bars);
            grid.Children.Add(col);
        }
        return grid;
    }
}
