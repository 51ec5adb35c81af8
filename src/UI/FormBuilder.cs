/*
 * Collects labeled input controls bound two-way to one source object, and lays them out in a
 * star-width grid when Build is called. Each item keeps its column span, an optional visibility
 * predicate and a pending section title. Required fields register a label and predicate pair that
 * Validate checks. Control events raise Changed, and Build hooks that to a refresh of the When
 * predicates. Section goes before its field and When right after it; only items added before Build
 * are placed.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using BelvoRo.Data;
using BelvoRo.Views;

namespace BelvoRo.UI;

/// <summary>Kaynak nesneye bağlı, etiketli alanlardan oluşan form üretir. Çok sütunlu düzen, bölüm başlıkları
/// ve zorunlu alan kontrolü desteklenir.</summary>
public sealed class FormBuilder
{
    private readonly object _source;
    /// <summary>
    /// Element is the wrapper holding the label and control; Visible is null unless When was called
    /// for that item.
    /// </summary>
    private readonly List<(FrameworkElement Element, int Span, Func<bool>? Visible, string? Section)> _items = new();
    /// <summary>
    /// Set by Section and consumed by the next added item only.
    /// </summary>
    private string? _pendingSection;
    private readonly List<(string Label, Func<bool> Ok)> _rules = new();

    public FormBuilder(object source) => _source = source;

    public event Action? Changed;

    /// <summary>Sonraki alandan başlayan bölüm; yeni satırda tam genişlikte başlık olarak gösterilir.</summary>
    public FormBuilder Section(string title) { _pendingSection = title; return this; }

    public FormBuilder Text(string label, string prop, int span = 1, bool required = false, string? hint = null,
        int maxLength = 0)
    {
        // MaxLength 0 means no length limit on a WPF TextBox.
        var tb = new TextBox { Tag = hint, MaxLength = maxLength };
        tb.SetBinding(TextBox.TextProperty, new Binding(prop)
        { Source = _source, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        tb.TextChanged += (_, _) => Changed?.Invoke();
        // The rule reads the control's text, not the source, so whitespace-only input counts as
        // missing.
        if (required) _rules.Add((label, () => !string.IsNullOrWhiteSpace(tb.Text)));
        return Add(label, tb, span);
    }

    public FormBuilder Multiline(string label, string prop, int span = 2, double height = 64)
    {
        var tb = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = height,
            VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        tb.SetBinding(TextBox.TextProperty, new Binding(prop)
        { Source = _source, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        return Add(label, tb, span);
    }

    public FormBuilder Number(string label, string prop, int span = 1, string format = "N2")
    {
        var tb = new TextBox { HorizontalContentAlignment = HorizontalAlignment.Right };
        tb.SetBinding(TextBox.TextProperty, new Binding(prop)
        { Source = _source, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus, StringFormat = format });
        // SelectAll is deferred through the dispatcher so it runs after the current focus event
        // has finished.
        tb.GotKeyboardFocus += (_, _) => tb.Dispatcher.BeginInvoke(tb.SelectAll);
        // Değer odaktan çıkınca kaynağa yazılır ve değişiklik bildirilir.
        tb.LostFocus += (_, _) => Changed?.Invoke();
        return Add(label, tb, span);
    }

    public FormBuilder Date(string label, string prop, int span = 1)
    {
        var dp = new DatePicker();
        dp.SetBinding(DatePicker.SelectedDateProperty, new Binding(prop)
        { Source = _source, Mode = BindingMode.TwoWay });
        dp.SelectedDateChanged += (_, _) => Changed?.Invoke();
        return Add(label, dp, span);
    }

    /// <summary>Öğeler <see cref="Option"/> listesiyse Text, değilse Name (ya da <paramref name="displayPath"/>) gösterilir; seçilen değer kaynağa yazılır.</summary>
    public FormBuilder Combo(string label, string prop, IEnumerable items, string? displayPath = null,
        string valuePath = nameof(Option.Value), int span = 1, bool required = false)
    {
        var cb = new ComboBox { ItemsSource = items, SelectedValuePath = valuePath,
            DisplayMemberPath = displayPath ?? (items is IEnumerable<Option> ? nameof(Option.Text) : "Name") };
        cb.SetBinding(Selector.SelectedValueProperty, new Binding(prop)
        { Source = _source, Mode = BindingMode.TwoWay });
        cb.SelectionChanged += (_, _) => Changed?.Invoke();
        if (required) _rules.Add((label, () => cb.SelectedItem != null));
        return Add(label, cb, span);
    }

    /// <summary>Cari seçici: kutuda <c>Unvan · Kod</c> gösterilir. Seçim temizlenince long özelliğe 0,
    /// long? özelliğe <see langword="null"/> yazılır.</summary>
    public FormBuilder PartyPick(string label, string prop, Func<PartyKind?> kind, int span = 2,
        bool required = false, string? emptyText = null)
    {
        // Only a public property found by reflection works; an unknown name throws
        // ArgumentException carrying the name.
        var pi = _source.GetType().GetProperty(prop) ?? throw new ArgumentException(prop);
        // A boxed long? with a value unboxes as long, so both property types read the same; 0 and
        // null both read as no selection, so id 0 is never shown.
        long? Get() => pi.GetValue(_source) is long l && l != 0 ? l : null;
        void Set(long? id)
        {
            if (pi.PropertyType == typeof(long)) pi.SetValue(_source, id ?? 0L);
            else pi.SetValue(_source, id);
        }

        var box = new TextBox { IsReadOnly = true, Cursor = Cursors.Hand,
            Tag = emptyText ?? "Cari seçmek için tıklayın (F4)" };
        var pick = new Button { Content = "…", MinWidth = 40, Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Cari seç (F4)" };
        var clear = new Button { Content = "✕", MinWidth = 36, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Temizle" };

        void Show()
        {
            var p = Get() is { } id ? Repo.Party(id) : null;
            box.Text = p == null ? "" : string.IsNullOrWhiteSpace(p.Code) ? p.Title : $"{p.Title}  ·  {p.Code}";
            // The clear button is hidden when nothing is selected or the field is required.
            clear.Visibility = p == null || required ? Visibility.Collapsed : Visibility.Visible;
        }
        async void PickNow()
        {
            // kind is evaluated on each pick, so the filter can follow other field values; a
            // cancelled pick leaves the value unchanged.
            var p = await Picker.Party(kind());
            if (p == null) { box.Focus(); return; }
            Set(p.Id);
            Show();
            Changed?.Invoke();
            box.Focus();
        }
        pick.Click += (_, _) => PickNow();
        clear.Click += (_, _) => { Set(null); Show(); Changed?.Invoke(); };
        box.PreviewMouseLeftButtonUp += (_, _) => PickNow();
        // Enter is marked handled here, so the dialog's root KeyDown never sees it and does not
        // save while the picker opens.
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.F4 || e.Key == Key.Space) { e.Handled = true; PickNow(); }
            else if ((e.Key == Key.Delete || e.Key == Key.Back) && !required)
            { e.Handled = true; Set(null); Show(); Changed?.Invoke(); }
        };
        Show();
        if (required) _rules.Add((label, () => Get() != null));

        var row = new DockPanel();
        // Clear is docked right first, so it ends up rightmost, pick sits to its left, and the box
        // fills the remainder.
        DockPanel.SetDock(clear, Dock.Right);
        DockPanel.SetDock(pick, Dock.Right);
        row.Children.Add(clear);
        row.Children.Add(pick);
        row.Children.Add(box);
        return Add(label, row, span);
    }

    public FormBuilder Switch(string label, string prop, int span = 1)
    {
        // The label is the checkbox content, and the control is added without the label stack used
        // by Add.
        var cb = new CheckBox { Content = label, Margin = new Thickness(0, 22, 0, 0) };
        cb.SetBinding(ToggleButton.IsCheckedProperty, new Binding(prop)
        { Source = _source, Mode = BindingMode.TwoWay });
        cb.Click += (_, _) => Changed?.Invoke();
        _items.Add((cb, span, null, TakeSection()));
        return this;
    }

    public FormBuilder Custom(string label, FrameworkElement element, int span = 1) => Add(label, element, span);

    /// <summary>Hemen önce eklenen alan yalnızca koşul sağlandığında görünür; her değişiklikte yeniden değerlendirilir.</summary>
    public FormBuilder When(Func<bool> visible)
    {
        // Throws if nothing has been added yet; the tuple is replaced whole because list elements
        // are copies.
        var last = _items[^1];
        _items[^1] = (last.Element, last.Span, visible, last.Section);
        return this;
    }

    private string? TakeSection()
    {
        var s = _pendingSection;
        _pendingSection = null;
        return s;
    }

    private FormBuilder Add(string? label, FrameworkElement control, int span)
    {
        var stack = new StackPanel { Margin = new Thickness(0) };
        if (label != null)
            stack.Children.Add(new TextBlock { Text = label, Style = Shell.Res<Style>("FieldLabel") });
        stack.Children.Add(control);
        _items.Add((stack, span, null, TakeSection()));
        return this;
    }

    public string? Validate()
    {
        // Rules run in the order fields were added, whatever their visibility, for example
        // "Zorunlu alanlar: Ad, Kod".
        var missing = _rules.Where(r => !r.Ok()).Select(r => r.Label).ToList();
        return missing.Count == 0 ? null : "Zorunlu alanlar: " + string.Join(", ", missing);
    }

    public FrameworkElement Build(int columns = 2)
    {
        void Refresh()
        {
            // Only visibility changes; a collapsed item keeps its cell, and the rows are not laid
            // out again.
            foreach (var (el, _, visible, _) in _items)
                if (visible != null)
                    el.Visibility = visible() ? Visibility.Visible : Visibility.Collapsed;
        }

        // For columns = 2 there are three grid columns: field, 16-unit gap, field. Field slot k
        // maps to grid column 2k, and a span s covers 2s-1 grid columns.
        var grid = new Grid();
        // sütun: alan · boşluk · alan ...
        for (var c = 0; c < columns; c++)
        {
            if (c > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // row -1 with used = columns forces the first item to open row 0.
        var row = -1;
        var used = columns;
        foreach (var (el, span, _, section) in _items)
        {
            if (section != null)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row++;
                var title = new TextBlock
                {
                    Text = section, Style = Shell.Res<Style>("SectionTitle"),
                    Margin = new Thickness(0, row == 0 ? 0 : 10, 0, 6)
                };
                Grid.SetRow(title, row);
                Grid.SetColumnSpan(title, columns * 2 - 1);
                grid.Children.Add(title);
                // Setting used to columns forces the item after a title onto a new row.
                used = columns;
            }
            var s = Math.Min(span, columns);
            // With two columns and spans 1, 1, 2, 1, the first two share row 0, the span-2 item
            // opens row 1, and the last opens row 2.
            if (used + s > columns)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                row++;
                used = 0;
            }
            el.Margin = new Thickness(0, 0, 0, 12);
            Grid.SetRow(el, row);
            Grid.SetColumn(el, used * 2);
            Grid.SetColumnSpan(el, s * 2 - 1);
            grid.Children.Add(el);
            used += s;
        }
        // Each Build call adds another subscription; Refresh runs once now to apply the initial
        // visibility.
        Changed += Refresh;
        Refresh();
        return grid;
    }
}
