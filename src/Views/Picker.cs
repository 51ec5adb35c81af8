/*
 * Builds a modal search-and-pick dialog and returns the chosen row, or null if it closes without a
 * choice. Every change to the text box re-runs a caller-supplied search and fills a read-only
 * grid. Arrow keys, Enter and double-click move through rows or pick one. PickCoreAsync builds the
 * dialog, and Product and Party call it with preset columns. Party also adds a header of kind
 * filters, which change a captured filter variable and then call the dialog's Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BelvoRo.Data;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>Ürün/Cari arat-seç penceresi.</summary>
public static class Picker
{
    /// <summary>
    /// Each column tuple gives the header text, the bound property path, a width and an optional
    /// StringFormat.
    /// </summary>
    public static Task<T?> PickAsync<T>(string title, Func<string, IEnumerable<T>> search, string? initial,
        params (string Başlık, string Özellik, double Genişlik, string? Biçim)[] cols) where T : class
        => PickCoreAsync(title, search, initial, null, cols);

    private static async Task<T?> PickCoreAsync<T>(string title, Func<string, IEnumerable<T>> search, string? initial,
        Func<Action, FrameworkElement>? header, params (string Başlık, string Özellik, double Genişlik, string? Biçim)[] cols) where T : class
    {
        T? result = null;
        var box = new TextBox { Text = initial ?? "", Tag = "Ara…" };
        var grid = new DataGrid { IsReadOnly = true, Height = 380, Margin = new Thickness(0, 10, 0, 0) };
        // A width of zero or less becomes a star column that fills the leftover space. Only the
        // "N2" format gets the right-aligned cell style.
        foreach (var (h, p, w, fmt) in cols)
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(p) { StringFormat = fmt }, Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = fmt == "N2" ? Shell.Res<Style>("CellRight") : null });

        // Blank text is passed to search as null, so search must accept null. At most 300 rows are
        // shown, and the first row is selected so Enter can pick at once.
        void Refresh() { var r = search(string.IsNullOrWhiteSpace(box.Text) ? null! : box.Text).Take(300).ToList(); grid.ItemsSource = r; if (r.Count > 0) grid.SelectedIndex = 0; }

        var root = new StackPanel { Margin = new Thickness(24, 0, 24, 22) };
        // The header gets Refresh so it can re-run the search after changing its own state.
        if (header != null) root.Children.Add(header(Refresh));
        root.Children.Add(box);
        var border = new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(4), Margin = new Thickness(0, 10, 0, 0), Child = grid };
        grid.Margin = new Thickness(0); // border zaten dolgu veriyor
        root.Children.Add(border);
        root.Children.Add(Dialogs.Text("↑↓ gezin · Enter seç · Esc kapat", 11.5, "TextFaintBrush"));

        // Result is set only when the selected item is a T, so closing any other way returns null.
        void Choose() { if (grid.SelectedItem is T x) { result = x; Shell.Close(root, true); } }
        // The new index is clamped to the rows. With 5 rows at index 4, Move(1) gives Min(4, 5) =
        // 4.
        void Move(int d) { if (grid.Items.Count == 0) return; grid.SelectedIndex = Math.Max(0, Math.Min(grid.Items.Count - 1, grid.SelectedIndex + d)); grid.ScrollIntoView(grid.SelectedItem); }

        box.TextChanged += (_, _) => Refresh();
        box.PreviewKeyDown += (_, e) =>
        {
            // Up and Down are consumed only when rows exist; otherwise the text box keeps them.
            // Enter is always consumed.
            if (e.Key == Key.Down && grid.Items.Count > 0) { Move(1); e.Handled = true; }
            else if (e.Key == Key.Up && grid.Items.Count > 0) { Move(-1); e.Handled = true; }
            else if (e.Key == Key.Enter) { e.Handled = true; Choose(); }
        };
        grid.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Choose(); } };
        grid.MouseDoubleClick += (_, _) => Choose();

        // The first fill runs before the dialog shows, so the initial text already filters the
        // first view.
        Refresh();
        // The caret goes to the end so typing appends to the initial text.
        root.Loaded += (_, _) => { box.Focus(); box.CaretIndex = box.Text.Length; };
        await Shell.ShowAsync(root, title, 860);
        return result;
    }

    public static Task<Product?> Product(string? initial = null)
        => PickAsync("Ürün Seç", s => Repo.Products(s).Where(p => p.IsActive), initial,
            ("Kod", "Code", 110, null), ("Ürün Adı", "Name", 0, null), ("Barkod", "Barcodes", 150, null),
            ("Stok", "Stock", 80, "N2"), ("Satış", "SalePrice", 100, "N2"));

    /// <summary>Müşteri/Tedarikçi seçici. kind null ya da Her_Ikisi ise her iki türde de arar; açıkken F2/F3/F4 ile filtre değiştirilebilir.</summary>
    public static Task<Party?> Party(PartyKind? kind, string? initial = null)
    {
        // Her_Ikisi becomes null, which means all kinds. The search lambda reads this captured
        // variable on each refresh.
        var filter = kind == PartyKind.Her_Ikisi ? null : kind;

        FrameworkElement KindBar(Action refresh)
        {
            var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            foreach (var (text, k) in new (string, PartyKind?)[] { ("Tümü", null), ("Müşteriler", PartyKind.Musteri), ("Tedarikçiler", PartyKind.Tedarikci) })
            {
                // The radio button whose kind equals the current filter starts checked.
                var rb = new RadioButton { Content = text, GroupName = "partyKind", IsChecked = k == filter, Margin = new Thickness(0, 0, 18, 0), Focusable = false };
                rb.Checked += (_, _) => { filter = k; refresh(); };
                bar.Children.Add(rb);
            }
            bar.Children.Add(Dialogs.Text("F2 / F3 / F4: Tümü / Müşteri / Tedarikçi", 11.5, "TextFaintBrush"));
            // F2/F3/F4 modal pencere içi kısayol; pencere aktifken yazarken de çalışsın diye doğrudan pencere üzerinde dinle.
            bar.Loaded += (_, _) =>
            {
                if (Window.GetWindow(bar) is not { } win) return;
                // The handler is on the window, so F2–F4 work while the text box has focus, and it
                // is removed when the bar unloads.
                win.PreviewKeyDown += OnKey;
                bar.Unloaded += (_, _) => win.PreviewKeyDown -= OnKey;
                void OnKey(object? _, KeyEventArgs e)
                {
                    // The index matches bar.Children, because the three radio buttons are added
                    // first, before the hint text.
                    var idx = e.Key switch { Key.F2 => 0, Key.F3 => 1, Key.F4 => 2, _ => -1 };
                    if (idx < 0 || !bar.IsVisible) return;
                    ((RadioButton)bar.Children[idx]).IsChecked = true;
                    e.Handled = true;
                }
            };
            return bar;
        }
        return PickCoreAsync("Cari Seç", s => Repo.Parties(filter, s).Where(p => p.IsActive), initial, KindBar,
            ("Kod", "Code", 90, null), ("Unvan", "Title", 0, null), ("Tür", "KindText", 130, null),
            ("VKN/TCKN", "TaxNo", 120, null), ("Şehir", "City", 110, null), ("Bakiye", "Balance", 120, "N2"));
    }
}
