/*
 * Builds a reusable record-list page: a header with title, toolbar, search box and "new" button, a
 * filter strip, a read-only DataGrid inside a card, and a footer line. Callers configure it by
 * chaining the methods that return this: columns, then Load for the data source, then optional
 * new/edit/delete/action handlers. Reload is the single refresh path. It calls the loader with the
 * current search text, replaces the grid rows, rewrites the footer and restores the previous
 * selection by its Id. Typing in the search box, F5, the first Loaded event and any successful
 * create, edit or delete all end in Reload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace BelvoRo.UI;

/// <summary>
/// Kart içindeki yeniden kullanılabilir kayıt listesi: arama kutusu, filtre şeridi, DataGrid
/// (Binding: "Ana.Group.Product.Name" gibi yollar desteklenir), özet altçizgisi, "+ Yeni",
/// çift tık / Enter → düzenle, sağ tık → Düzenle/Sil, Del → Sil entegrasyonu.
/// </summary>
public sealed class GridPage : UserControl
{
    private readonly DataGrid _grid = new();
    private readonly TextBox _search = new() { Width = 240, Tag = "Ara…  (Ctrl+F)" };
    private readonly StackPanel _toolbar = new() { Orientation = Orientation.Horizontal };
    private readonly WrapPanel _filters = new() { Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock _footer;
    private readonly Button _newButton = new()
    {
        Content = "+  Yeni",
        Style = Shell.Res<Style>("PrimaryButton"),
        Margin = new Thickness(8, 0, 0, 0),
        Visibility = Visibility.Collapsed,
        ToolTip = "Yeni kayıt (Ctrl+N)",
    };
    private readonly ContextMenu _menu = new();
    private readonly DockPanel _root;
    private readonly TextBlock _title;

    /// <summary>
    /// Receives SearchText, so it gets null when the box is empty or whitespace-only; while unset,
    /// Reload does nothing.
    /// </summary>
    private Func<string, IEnumerable>? _loader;
    /// <summary>
    /// Set by OnEdit to a wrapper that runs the caller's edit and reloads when it reports success.
    /// </summary>
    private Func<object, Task>? _edit;
    /// <summary>
    /// Set by OnDelete; the result is true only when the user confirmed and the delete callback did
    /// not throw.
    /// </summary>
    private Func<object, Task<bool>>? _delete;
    private Func<IEnumerable<object>, string>? _summary;
    /// <summary>
    /// Debounces search: each keystroke restarts this 250 ms timer, so Reload runs once after
    /// typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>Başlık olmadan; dekoratif kartın içine gömülür.</summary>
    public GridPage Embedded()
    {
        // Only the title text is hidden; the header row stays because it also holds the toolbar,
        // search box and new button.
        _title.Visibility = Visibility.Collapsed;
        _root.Margin = new Thickness(0, 14, 0, 0);
        return this;
    }

    public GridPage(string title, string? subtitle = null)
    {
        // DockPanel lays out children in the order they are added, and the last child fills what
        // is left. Header and filters dock top, the footer docks bottom, and the card added last
        // takes the remaining space.
        Content = _root = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(header, Dock.Top);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The actions panel is added before the titles so it claims the right edge and the titles
        // fill the rest of the row.
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(_toolbar);
        actions.Children.Add(_search);
        actions.Children.Add(_newButton);
        header.Children.Add(actions);
        var titles = new StackPanel();
        titles.Children.Add(_title = new TextBlock { Text = title, Style = Shell.Res<Style>("PageTitle") });
        if (subtitle != null)
            titles.Children.Add(Dialogs.Text(subtitle, 12.5, "TextMutedBrush"));
        header.Children.Add(titles);
        _root.Children.Add(header);

        DockPanel.SetDock(_filters, Dock.Top); // filtreler sayfa üstünde, arama satırının altında
        _root.Children.Add(_filters);

        _footer = Dialogs.Text("", 12, "TextMutedBrush");
        _footer.Margin = new Thickness(4, 10, 0, 0);
        DockPanel.SetDock(_footer, Dock.Bottom);
        _root.Children.Add(_footer);

        var card = new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(6, 4, 6, 4), Child = _grid };
        _root.Children.Add(card);

        _grid.IsReadOnly = true;
        _grid.ContextMenu = _menu;
        _grid.MouseDoubleClick += async (_, e) =>
        {
            // The clicked element's DataContext must be the selected row. Double-clicks on column
            // headers or empty grid space therefore start no edit.
            if (e.OriginalSource is FrameworkElement fe && fe.DataContext != null
                && fe.DataContext == _grid.SelectedItem && _edit != null)
                await RunEdit(fe.DataContext);
        };
        _grid.PreviewKeyDown += async (_, e) =>
        {
            var item = _grid.SelectedItem;
            if (item is null) return;
            if (e.Key == Key.Enter && _edit != null)
            {
                // Marking Enter handled stops the DataGrid's own Enter handling, which would
                // otherwise move the selection to the next row before the edit opens.
                e.Handled = true;
                await RunEdit(item);
            }
            if (e.Key == Key.Delete && _delete != null)
            {
                e.Handled = true;
                await RunDelete(item);
            }
        };
        // Stop then Start resets the countdown, so the timer fires only after 250 ms with no new
        // input.
        _search.TextChanged += (_, _) => { _searchTimer.Stop(); _searchTimer.Start(); };
        // Stopping inside Tick makes the timer one-shot; otherwise it would reload every 250 ms.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); Reload(); };

        // Loaded can fire again when the control is re-added to the visual tree, and each time the
        // list is reloaded and the grid gets focus.
        Loaded += (_, _) => { Reload(); _grid.Focus(); };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { _search.Focus(); e.Handled = true; }
            // Ctrl+N only acts when OnNew or OnNewMenu has made the button visible. Raising Click
            // runs whichever handlers those methods attached.
            if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control && _newButton.IsVisible)
            { _newButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); e.Handled = true; }
            if (e.Key == Key.F5) { Reload(); e.Handled = true; }
        };
    }

    public DataGrid Grid => _grid;
    public object? Selected => _grid.SelectedItem;
    public string? SearchText => string.IsNullOrWhiteSpace(_search.Text) ? null : _search.Text;

    public GridPage Col(string header, string path, double w = 0, string? format = null, bool right = false)
    {
        var col = new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = format } };
        // A width above zero is a fixed pixel width; zero or less gives a 1* star share. Two
        // columns added with w = 0 split the leftover width equally.
        col.Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star);
        if (right)
        {
            col.ElementStyle = Shell.Res<Style>("CellRight");
            // The new header style is based on the application's default column header style, so
            // right-aligning the content changes nothing else.
            col.HeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
                Shell.Res<Style>(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
            col.HeaderStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        }
        _grid.Columns.Add(col);
        return this;
    }

    /// <summary>Para sütunu; renkli olsun mu (+ yeşil, − kırmızı).</summary>
    public GridPage Money(string header, string path, double w = 130, bool colored = false)
    {
        Col(header, path, w, "N2", right: true);
        if (colored)
        {
            // Col has just appended this column, so the last index refers to it.
            var col = (DataGridTextColumn)_grid.Columns[^1];
            var style = new Style(typeof(TextBlock), Shell.Res<Style>("CellRight"));
            // The colour comes from binding the same path through the sign-to-brush converter
            // resource, while the text keeps its N2 format from Col.
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new Binding(path) { Converter = Shell.Res<IValueConverter>("SignToBrushConverter") }));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            col.ElementStyle = style;
        }
        return this;
    }

    /// <summary>Tarih sütunu (dd.MM.yyyy).</summary>
    public GridPage Date(string header, string path, double width = 100)
        => Col(header, path, width, "dd.MM.yyyy");

    /// <summary>Evet/Hayır göstergesi (nokta simgesi ya da boş).</summary>
    public GridPage Check(string header, string path, double w = 80)
    {
        var tb = new FrameworkElementFactory(typeof(TextBlock));
        // A template column is used so a converter can replace the bool with a dot glyph instead
        // of a checkbox.
        tb.SetBinding(TextBlock.TextProperty, new Binding(path) { Converter = new BoolTextConverter() });
        tb.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        tb.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = header,
            Width = new DataGridLength(w),
            CellTemplate = new DataTemplate { VisualTree = tb },
        });
        return this;
    }

    /// <summary>Rozet (pill) sütunu — tür, vade, durum gibi etiketler.</summary>
    public GridPage Badge(string header, string path, double width = 110)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.PaddingProperty, new Thickness(9, 2, 9, 3));
        border.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        // SetResourceReference keeps the brush as a dynamic resource lookup, so a later change to
        // the resource is picked up.
        border.SetResourceReference(Border.BackgroundProperty, "InfoBgBrush");
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        text.SetValue(TextBlock.FontSizeProperty, 11.5);
        text.SetResourceReference(TextBlock.ForegroundProperty, "InfoTextBrush");
        border.AppendChild(text);
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = header,
            Width = new DataGridLength(width),
            CellTemplate = new DataTemplate { VisualTree = border },
        });
        return this;
    }

    private sealed class BoolTextConverter : IValueConverter
    {
        public object Convert(object value, Type t, object? p, CultureInfo c)
            => value is bool b && b ? "●" : "";
        public object ConvertBack(object value, Type t, object? p, CultureInfo c)
            => Binding.DoNothing;
    }

    public GridPage Load(Func<string, IEnumerable> loader)
    {
        _loader = loader;
        return this;
    }

    /// <summary>"+ Yeni" butonu — onaylanırsa liste yenilenir.</summary>
    public GridPage OnNew(Func<Task<bool>> create, string text = "+  Yeni")
    {
        _newButton.Content = text;
        _newButton.Visibility = Visibility.Visible;
        // The list reloads only when the create callback returns true, so a cancelled dialog
        // leaves the grid untouched.
        _newButton.Click += async (_, _) => { if (await create()) Reload(); };
        return this;
    }

    /// <summary>
    /// "+ Yeni" açılır menüsü — etiket+eylem çiftleriyle birden çok giriş noktası sunar;
    /// onaylanırsa liste yenilenir.
    /// </summary>
    public GridPage OnNewMenu(params (string Label, Func<Task<bool>> Create)[] items)
    {
        _newButton.Visibility = Visibility.Visible;
        // The menu is opened from the button's Click below the button, rather than on right-click.
        var menu = new ContextMenu { PlacementTarget = _newButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var (label, create) in items)
        {
            var mi = new MenuItem { Header = label };
            mi.Click += async (_, _) => { if (await create()) Reload(); };
            menu.Items.Add(mi);
        }
        _newButton.Click += (_, _) => menu.IsOpen = true;
        return this;
    }

    /// <summary>Seçili kayıdı düzenle — Enter/çift tık/sağ tık.</summary>
    public GridPage OnEdit(Func<object, Task<bool>> edit)
    {
        // Both the Enter/double-click path and the context-menu entry reload only on a true
        // result.
        _edit = async item => { if (await edit(item)) Reload(); };
        Action("Düzenle", async item => { if (await edit(item)) Reload(); });
        return this;
    }

    /// <summary>Seçili kayıdı sil — onay ister; başarılıysa listeyi yeniler.</summary>
    public GridPage OnDelete(Action<object> delete, Func<object, string> describe)
    {
        _delete = async item =>
        {
            // The confirmation text uses describe(item) to name the record.
            if (!await Shell.Confirm("Kaydı sil", $"“{describe(item)}” silinsin mi? Bu işlem geri alınamaz.", "Sil", true))
                return false;
            // The delete callback runs synchronously. If it throws, the exception message is shown
            // in a warning alert and the list is not reloaded.
            try { delete(item); Shell.Toast("Kayıt silindi", Shell.Kind.Success); Reload(); return true; }
            catch (Exception ex) { await Shell.Alert("Silinemedi", ex.Message, Shell.Kind.Warning); return false; }
        };
        // The separator only appears when items such as Düzenle were added first, which keeps Sil
        // apart from them.
        if (_menu.Items.Count > 0) _menu.Items.Add(new Separator());
        Action("Sil", async item => await _delete.Invoke(item));
        return this;
    }

    /// <summary>Sağ tık menüsüne (ve isteğe bağlı toolbar butonu) seçili kayıt eylemi ekle.</summary>
    public GridPage Action(string text, Func<object, Task> run, bool toolbar = false)
    {
        var mi = new MenuItem { Header = text };
        // Context-menu actions use whatever row is selected when clicked; with no selection the
        // click does nothing.
        mi.Click += async (_, _) => { if (_grid.SelectedItem is { } item) await run(item); };
        _menu.Items.Add(mi);
        if (toolbar)
        {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
            b.Click += async (_, _) =>
            {
                // The toolbar copy of the action warns with a toast when no row is selected,
                // instead of silently doing nothing.
                if (_grid.SelectedItem is { } item) await run(item);
                else Shell.Toast("Önce listeden bir kayıt seçin", Shell.Kind.Warning);
            };
            _toolbar.Children.Add(b);
        }
        return this;
    }

    /// <summary>Liste üzerinde her zaman açık (seçim gerektirmeyen) toolbar eylemi.</summary>
    public GridPage ToolButton(string text, Func<Task> run, string? style = null)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0) };
        if (style != null) b.Style = Shell.Res<Style>(style);
        // Toolbar buttons pass no row, so they work with or without a selection.
        b.Click += async (_, _) => await run();
        _toolbar.Children.Add(b);
        return this;
    }

    /// <summary>Başlığın altındaki filtre şeridine ek filtre kontrolü ekler.</summary>
    public GridPage Filter(FrameworkElement element)
    {
        // The right margin is overwritten on each added element to space the filters evenly in the
        // wrap panel.
        element.Margin = new Thickness(0, 0, 12, 0);
        _filters.Children.Add(element);
        return this;
    }

    public GridPage Summary(Func<IEnumerable<object>, string> summary)
    {
        _summary = summary;
        return this;
    }

    public void Reload()
    {
        if (_loader == null) return;
        // The selection is captured before ItemsSource is replaced, because replacing the source
        // drops the current selection.
        var selected = _grid.SelectedItem;
        var items = _loader(SearchText).Cast<object>().ToList();
        _grid.ItemsSource = items;
        // Without a summary callback the footer shows the row count. With 3 rows loaded it reads
        // "3 kayıt".
        _footer.Text = _summary?.Invoke(items) ?? $"{items.Count} kayıt";
        // Birincil anahtarı eşleştiyse seçimi koru.
        if (selected != null)
        {
            // Equals compares boxed values, so an old Id of 5 matches a new row whose Id is also 5
            // even though they are different objects. If several rows share that Id, the first one
            // is selected.
            var id = selected.GetType().GetProperty("Id")?.GetValue(selected);
            // Selection is restored by comparing an "Id" property read by reflection; rows without
            // an Id property keep no selection.
            var match = id == null ? null : items.FirstOrDefault(i => Equals(i.GetType().GetProperty("Id")?.GetValue(i), id));
            if (match != null) _grid.SelectedItem = match;
        }
    }

    /// <summary>
    /// These helpers keep the event handlers safe when the edit or delete callback is not
    /// configured.
    /// </summary>
    private async Task RunEdit(object item) { if (_edit != null) await _edit(item); }
    private async Task RunDelete(object item) { if (_delete != null) await _delete(item); }
}
