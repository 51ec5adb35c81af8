using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BelvoRo.Data;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>
/// LordeVio hızlı satış ekranı tasarımcısı: tasarımlar | gruplar | butonlar.
/// Tüm veri işleri <see cref="QuickRepo"/> üzerindedir; hangi cihazın hangi tasarımı
/// kullandığı Cihazlar tanımında seçilir.
/// </summary>
public sealed class QuickScreenDesigner : UserControl
{
    private readonly ListBox _layouts = NewList();
    private readonly ListBox _groups = NewList();
    private readonly WrapPanel _tiles = new();
    private readonly TextBlock _itemsTitle = new() { Text = "Butonlar", Style = Shell.Res<Style>("SectionTitle") };
    private List<QuickItem> _items = new();
    private long? _itemId;
    // Listeler kod içinden doldurulurken seçim olayları zincirleme yükleme yapmasın.
    private bool _busy;

    private QuickLayout? Layout => _layouts.SelectedItem as QuickLayout;
    private QuickGroup? Group => _groups.SelectedItem as QuickGroup;
    private QuickItem? Item => _items.FirstOrDefault(i => i.Id == _itemId);

    private static readonly Option[] DisplayOpts = [new("text", "Metin (buton adı)"), new("image", "Resim (tam göster)"), new("imageText", "Resim + ad")];

    public QuickScreenDesigner()
    {
        var root = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };
        var titles = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        titles.Children.Add(new TextBlock { Text = "Hızlı Satış Tasarımı", Style = Shell.Res<Style>("PageTitle") });
        titles.Children.Add(Dialogs.Text("LordeVio kasalarındaki hızlı satış butonları · cihazın kullandığı tasarım Cihazlar tanımında seçilir", 12.5, "TextMutedBrush"));
        DockPanel.SetDock(titles, Dock.Top);
        root.Children.Add(titles);

        _layouts.DisplayMemberPath = nameof(QuickLayout.Display);
        _groups.ItemTemplate = GroupTemplate();
        _layouts.SelectionChanged += (_, _) => { if (!_busy) LoadGroups(); };
        _groups.SelectionChanged += (_, _) => { if (!_busy) { _itemId = null; LoadItems(); } };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var layoutCol = Column(new TextBlock { Text = "Tasarımlar", Style = Shell.Res<Style>("SectionTitle") },
            [Btn("+ Yeni", NewLayout, "PrimaryButton"), Btn("Adlandır", RenameLayout, tip: "Tasarımı yeniden adlandır"),
             Btn("Kopyala", CopyLayout), Btn("Kategorilerden Oluştur", BuildLayout, tip: "Tasarımı ürün kategorilerinden yeniden oluşturur"),
             Btn("Sil", DeleteLayout, "DangerButton")], _layouts);
        var groupCol = Column(new TextBlock { Text = "Gruplar", Style = Shell.Res<Style>("SectionTitle") },
            [Btn("+ Grup", NewGroup, "PrimaryButton"), Btn("Adlandır", RenameGroup, tip: "Grubu yeniden adlandır"),
             Btn("▲", () => MoveGroup(-1), tip: "Yukarı taşı"), Btn("▼", () => MoveGroup(1), tip: "Aşağı taşı"),
             Btn("Sil", DeleteGroup, "DangerButton")], _groups);
        var itemCol = Column(_itemsTitle,
            [Btn("+ Ürün Ekle", AddItem, "PrimaryButton"), Btn("Düzenle", EditItem, tip: "Çift tık da düzenler"),
             Btn("◀", () => MoveItem(-1), tip: "Öne taşı"), Btn("▶", () => MoveItem(1), tip: "Sona doğru taşı"),
             Btn("Sil", DeleteItem, "DangerButton")],
            new ScrollViewer { Content = _tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        groupCol.Margin = new Thickness(12, 0, 12, 0);
        Grid.SetColumn(groupCol, 1);
        Grid.SetColumn(itemCol, 2);
        grid.Children.Add(layoutCol);
        grid.Children.Add(groupCol);
        grid.Children.Add(itemCol);
        root.Children.Add(grid);
        Content = root;

        // Sayfa her yüklendiğinde seçimler korunarak tazelenir.
        Loaded += (_, _) => LoadLayouts();
    }

    // ── yükleme ──────────────────────────────────────────────────────────
    private void LoadLayouts(long? select = null)
    {
        var keep = select ?? Layout?.Id;
        _busy = true;
        try
        {
            var list = QuickRepo.Layouts();
            _layouts.ItemsSource = list;
            _layouts.SelectedItem = list.FirstOrDefault(l => l.Id == keep) ?? list.FirstOrDefault();
        }
        finally { _busy = false; }
        LoadGroups();
    }

    private void LoadGroups(long? select = null)
    {
        // Grup kimlikleri tüm tasarımlarda tektir; başka tasarıma geçilince eşleşme olmaz, ilk grup seçilir.
        var keep = select ?? Group?.Id;
        _busy = true;
        try
        {
            var list = Layout is { } l ? QuickRepo.Groups(l.Id) : new List<QuickGroup>();
            _groups.ItemsSource = list;
            _groups.SelectedItem = list.FirstOrDefault(g => g.Id == keep) ?? list.FirstOrDefault();
        }
        finally { _busy = false; }
        LoadItems();
    }

    private void LoadItems()
    {
        _items = Group is { } g ? QuickRepo.Items(g.Id) : new List<QuickItem>();
        _itemsTitle.Text = Group is { } g2 ? $"Butonlar · {g2.Name}" : "Butonlar";
        _tiles.Children.Clear();
        if (_items.Count == 0)
            _tiles.Children.Add(Dialogs.Text(Group == null ? "Önce bir grup ekleyin veya seçin." : "Bu grupta buton yok. “+ Ürün Ekle” ile ekleyin.", 12.5, "TextFaintBrush"));
        foreach (var it in _items)
        {
            var tile = Tile(it);
            tile.Margin = new Thickness(0, 0, 8, 8);
            tile.Cursor = Cursors.Hand;
            tile.BorderThickness = new Thickness(2);
            tile.Tag = it.Id;
            tile.ToolTip = $"{it.ProductName}{(string.IsNullOrWhiteSpace(it.ProductCode) ? "" : " · " + it.ProductCode)} · {it.SalePrice:N2} ₺";
            tile.MouseLeftButtonDown += async (_, e) =>
            {
                // Seçim yalnız çerçeveyi değiştirir; butonlar yeniden çizilmez, çift tık da aynı butona düşer.
                _itemId = it.Id;
                Mark();
                if (e.ClickCount == 2) await EditItem();
            };
            _tiles.Children.Add(tile);
        }
        Mark();
    }

    private void Mark()
    {
        foreach (var b in _tiles.Children.OfType<Border>())
            b.SetResourceReference(Border.BorderBrushProperty, Equals(b.Tag, _itemId) ? "AccentBrush" : "SubtleBrush");
    }

    // ── tasarımlar ───────────────────────────────────────────────────────
    private async Task NewLayout()
    {
        long id = 0;
        if (!await AskName("Yeni Tasarım", "Tasarım adı", "", n => id = QuickRepo.SaveLayout(0, n))) return;
        LoadLayouts(id);
        Shell.Toast("Tasarım oluşturuldu");
    }

    private async Task RenameLayout()
    {
        if (Need(Layout, "tasarım") is not { } l) return;
        if (!await AskName("Tasarımı Yeniden Adlandır", "Tasarım adı", l.Name, n => QuickRepo.SaveLayout(l.Id, n))) return;
        LoadLayouts();
        Shell.Toast("Tasarım adı kaydedildi");
    }

    private async Task CopyLayout()
    {
        if (Need(Layout, "tasarım") is not { } l) return;
        long id = 0;
        if (!await AskName("Tasarımı Kopyala", "Yeni tasarımın adı", l.Name + " (kopya)", n => id = QuickRepo.CopyLayout(l.Id, n))) return;
        LoadLayouts(id);
        Shell.Toast("Tasarım kopyalandı");
    }

    private async Task DeleteLayout()
    {
        if (Need(Layout, "tasarım") is not { } l) return;
        var devices = l.DeviceCount > 0 ? $"\n\nBu tasarımı kullanan {l.DeviceCount} cihaz varsayılan (ilk) tasarıma geçer." : "";
        if (!await Shell.Confirm("Tasarımı sil", $"“{l.Name}” tasarımı tüm grup ve butonlarıyla silinsin mi?{devices}", "Sil", true)) return;
        if (!await Try("Tasarım silinemedi", () => QuickRepo.DeleteLayout(l.Id))) return;
        LoadLayouts();
        Shell.Toast("Tasarım silindi");
    }

    private async Task BuildLayout()
    {
        if (Need(Layout, "tasarım") is not { } l) return;
        if (!await Shell.Confirm("Kategorilerden oluştur",
                $"“{l.Name}” tasarımındaki tüm gruplar ve butonlar silinip aktif ürünlerin kategorilerinden yeniden oluşturulsun mu?\n\n" +
                "“POS hızlı ekranda göster” işaretli ürün varsa yalnız onlar alınır; kategori başına en çok 24 ürün. Elle yapılan düzenlemeler kaybolur.",
                "Yeniden oluştur", dangerous: true)) return;
        var groups = 0;
        if (!await Try("Tasarım oluşturulamadı", () => groups = QuickRepo.BuildFromCategories(l.Id))) return;
        LoadGroups();
        // Depo yalnız grup sayısını döndürür; buton sayısı yeni grupların ürün sayılarından toplanır.
        var buttons = _groups.Items.OfType<QuickGroup>().Sum(g => g.ItemCount);
        if (groups == 0) Shell.Toast("Aktif ürün bulunamadı; tasarım boş kaldı", Shell.Kind.Warning);
        else Shell.Toast($"{groups} grup, {buttons} buton oluşturuldu");
    }

    // ── gruplar ──────────────────────────────────────────────────────────
    private async Task NewGroup()
    {
        if (Need(Layout, "tasarım") is not { } l) return;
        long id = 0;
        if (!await AskName("Yeni Grup", "Grup adı", "", n => id = QuickRepo.SaveGroup(l.Id, 0, n))) return;
        LoadGroups(id);
        Shell.Toast("Grup eklendi");
    }

    private async Task RenameGroup()
    {
        if (Need(Layout, "tasarım") is not { } l || Need(Group, "grup") is not { } g) return;
        if (!await AskName("Grubu Yeniden Adlandır", "Grup adı", g.Name, n => QuickRepo.SaveGroup(l.Id, g.Id, n))) return;
        LoadGroups();
        Shell.Toast("Grup adı kaydedildi");
    }

    private async Task MoveGroup(int dir)
    {
        if (Need(Layout, "tasarım") is not { } l || Need(Group, "grup") is not { } g) return;
        if (await Try("Grup taşınamadı", () => QuickRepo.MoveGroup(l.Id, g.Id, dir))) LoadGroups();
    }

    private async Task DeleteGroup()
    {
        if (Need(Group, "grup") is not { } g) return;
        if (!await Shell.Confirm("Grubu sil", $"“{g.Name}” grubu ve içindeki {g.ItemCount} buton silinsin mi?", "Sil", true)) return;
        if (!await Try("Grup silinemedi", () => QuickRepo.DeleteGroup(g.Id))) return;
        LoadGroups();
        Shell.Toast("Grup silindi");
    }

    // ── butonlar ─────────────────────────────────────────────────────────
    private async Task AddItem()
    {
        if (Need(Group, "grup") is not { } g) return;
        if (await Picker.Product() is not { } p) return;
        var n = 0;
        if (!await Try("Ürün eklenemedi", () => n = QuickRepo.AddItems(g.Id, [p.Id]))) return;
        LoadGroups();
        if (n == 0) Shell.Toast("Bu ürün grupta zaten var", Shell.Kind.Warning);
        else Shell.Toast($"“{p.Name}” eklendi");
    }

    private async Task EditItem()
    {
        if (Need(Item, "buton") is not { } it) return;
        if (it.Display is not ("image" or "imageText")) it.Display = "text";

        var preview = new ContentControl { HorizontalAlignment = HorizontalAlignment.Left };
        var note = Dialogs.Text("", 11.5, "TextFaintBrush");
        void Refresh()
        {
            preview.Content = Tile(it);
            note.Text = (it.Image is { Length: > 0 } ? "Özel resim" : it.ProductImage is { Length: > 0 } ? "Stok kartı resmi" : "Resim yok; buton adı yazılır")
                + (it.Display == "text" && it.EffectiveImage != null ? " · yalnız resimli görünümlerde gösterilir" : "");
        }
        var pick = new Button { Content = "Resim Seç…", Margin = new Thickness(0, 0, 8, 0) };
        var clear = new Button { Content = "Özel Resmi Kaldır", Style = Shell.Res<Style>("DangerButton") };
        pick.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = "Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp" };
            if (dlg.ShowDialog() != true) return;
            // Stok kartı resimleriyle aynı şekilde küçültülüp saklanır.
            try { it.Image = ProductEditor.Shrink(File.ReadAllBytes(dlg.FileName)); }
            catch (Exception ex) { Shell.Toast($"{Path.GetFileName(dlg.FileName)} okunamadı: {ex.Message}", Shell.Kind.Error); }
            Refresh();
        };
        clear.Click += (_, _) => { it.Image = null; Refresh(); };
        var imageBox = new StackPanel
        {
            Children =
            {
                preview, note,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { pick, clear } },
            },
        };

        var f = new FormBuilder(it)
            .Text("Buton adı", nameof(QuickItem.Label), 2, hint: "Boş: " + it.ProductName)
            .Text("Renk (#RRGGBB)", nameof(QuickItem.Color), 1, hint: "ör. #2563EB · boş: varsayılan", maxLength: 7)
            .Combo("Görünüm", nameof(QuickItem.Display), DisplayOpts, null, nameof(Option.Value))
            .Custom("Önizleme ve resim", imageBox, 2);
        // Bağlama değeri yazdıktan sonra önizleme çizilsin diye bir sonraki tura bırakılır.
        f.Changed += () => preview.Dispatcher.BeginInvoke(Refresh);
        Refresh();

        await Dialogs.EditAsync(it.Caption, f.Build(2),
            () => f.Validate() ?? (string.IsNullOrWhiteSpace(it.Color) || ParseColor(it.Color) != null ? null : "Renk #RRGGBB biçiminde olmalıdır (ör. #2563EB)."),
            () =>
            {
                it.Color = it.Color?.Trim().ToUpperInvariant();
                QuickRepo.SaveItem(it);
                Shell.Toast("Buton kaydedildi");
            },
            560, $"{it.ProductName}{(string.IsNullOrWhiteSpace(it.ProductCode) ? "" : " · " + it.ProductCode)} · {it.SalePrice:N2} ₺");
        // Vazgeçilse de düzenlenen nesne atılır; butonlar kayıttaki hâliyle yeniden çizilir.
        LoadItems();
    }

    private async Task MoveItem(int dir)
    {
        if (Need(Group, "grup") is not { } g || Need(Item, "buton") is not { } it) return;
        if (await Try("Buton taşınamadı", () => QuickRepo.MoveItem(it.Id, g.Id, dir))) LoadItems();
    }

    private async Task DeleteItem()
    {
        if (Need(Item, "buton") is not { } it) return;
        if (!await Shell.Confirm("Butonu sil", $"“{it.Caption}” butonu gruptan kaldırılsın mı? Stok kartı silinmez.", "Sil", true)) return;
        if (!await Try("Buton silinemedi", () => QuickRepo.DeleteItem(it.Id))) return;
        _itemId = null;
        LoadGroups();
        Shell.Toast("Buton silindi");
    }

    // ── yardımcılar ──────────────────────────────────────────────────────
    /// <summary>Terminaldeki gibi buton: renk (yoksa tema zemini), resim kipinde resim, resim + ad kipinde ikisi, değilse ad.</summary>
    private static Border Tile(QuickItem it)
    {
        var bg = ParseColor(it.Color);
        var b = new Border { Width = 130, Height = 90, CornerRadius = new CornerRadius(8), Padding = new Thickness(6) };
        if (bg != null) b.Background = new SolidColorBrush(bg.Value);
        else b.SetResourceReference(Border.BackgroundProperty, "SurfaceWellBrush");
        Image? pic = null;
        if (it.Display is "image" or "imageText" && it.EffectiveImage is { } img)
        {
            // Bozuk resim verisi butonu düşürmesin; o zaman ad yazılır.
            try { pic = new Image { Source = ProductEditor.ToBitmap(img), Stretch = Stretch.Uniform }; }
            catch { }
            if (pic != null && it.Display == "image") { b.Child = pic; return b; }
        }
        var t = new TextBlock
        {
            Text = it.Caption, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 13, FontWeight = FontWeights.SemiBold,
        };
        // Özel renkte yazı, zeminin açıklığına göre siyah ya da beyaz olur.
        if (bg is { } c) t.Foreground = c.R * 0.299 + c.G * 0.587 + c.B * 0.114 > 150 ? Brushes.Black : Brushes.White;
        else t.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        if (pic != null) { DockPanel.SetDock(t, Dock.Bottom); b.Child = new DockPanel { Children = { t, pic } }; }
        else b.Child = t;
        return b;
    }

    /// <summary>Yalnız #RRGGBB kabul edilir; diğer her şey null (tema zemini).</summary>
    private static Color? ParseColor(string? hex)
    {
        hex = hex?.Trim();
        return hex is { Length: 7 } && hex[0] == '#' && uint.TryParse(hex.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var v)
            ? Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v)
            : null;
    }

    /// <summary>Tek alanlı ad formu; kaydetme hatası formun alt şeridinde gösterilir.</summary>
    private static Task<bool> AskName(string title, string label, string initial, Action<string> save)
    {
        var m = new QuickGroup { Name = initial };   // yalnız Name alanı için taşıyıcı
        var f = new FormBuilder(m).Text(label, nameof(QuickGroup.Name), 1, required: true);
        return Dialogs.EditAsync(title, f, () => save(m.Name), 460, 1);
    }

    private static async Task<bool> Try(string title, Action act)
    {
        try { act(); return true; }
        catch (Exception ex) { await Shell.Alert(title, ex.Message, Shell.Kind.Error); return false; }
    }

    private static T? Need<T>(T? value, string what) where T : class
    {
        if (value == null) Shell.Toast($"Önce bir {what} seçin", Shell.Kind.Warning);
        return value;
    }

    private static ListBox NewList()
    {
        var l = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        l.SetResourceReference(ForegroundProperty, "TextPrimaryBrush");
        return l;
    }

    private static Button Btn(string text, Func<Task> run, string? style = null, string? tip = null)
    {
        var b = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(10, 5, 10, 5), ToolTip = tip };
        if (style != null) b.Style = Shell.Res<Style>(style);
        b.Click += async (_, _) => await run();
        return b;
    }

    private static Border Column(TextBlock title, Button[] tools, UIElement body)
    {
        var panel = new DockPanel();
        title.Margin = new Thickness(0, 0, 0, 8);
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var t in tools) bar.Children.Add(t);
        var line = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 8) };
        line.SetResourceReference(Border.BorderBrushProperty, "SubtleBrush");
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(line, Dock.Top);
        panel.Children.Add(title);
        panel.Children.Add(bar);
        panel.Children.Add(line);
        panel.Children.Add(body);
        return new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(12), Child = panel };
    }

    /// <summary>Grup satırı: ad solda, buton sayısı sağda.</summary>
    private static DataTemplate GroupTemplate()
    {
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        var count = new FrameworkElementFactory(typeof(TextBlock));
        count.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(QuickGroup.ItemCount)));
        count.SetValue(DockPanel.DockProperty, Dock.Right);
        count.SetValue(MarginProperty, new Thickness(8, 0, 0, 0));
        count.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(QuickGroup.Name)));
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        dock.AppendChild(count);
        dock.AppendChild(name);
        return new DataTemplate { VisualTree = dock };
    }
}
