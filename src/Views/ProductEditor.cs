/*
 * Builds and shows the stock card editor dialog: ShowAsync loads or prepares a Product, lays out
 * the generated form beside an image gallery and a barcode list, and saves everything through
 * Repo.Save when the dialog is confirmed. The product object, the barcode collection and the image
 * collection are created once in ShowAsync and shared by reference with the gallery and barcode
 * helpers, which edit them in place. Each helper rebuilds its visual rows from its collection
 * after every change, so the collections are the only state that is kept. Added images are
 * downscaled and re-encoded as JPEG by Shrink, and ToBitmap turns stored bytes back into frozen
 * bitmaps for display.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BelvoRo.Data;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>Stok kartı düzenleyici — resim galerisi ve barkod listesiyle.</summary>
public static class ProductEditor
{
    /// <summary>
    /// With no id a blank card is made; with an id the stored card is loaded, and with copy also
    /// set it becomes an unsaved duplicate of that card.
    /// </summary>
    public static Task<bool> ShowAsync(long? id = null, bool copy = false)
    {
        // A new card takes the first unit returned by Repo.Units as its default unit.
        var p = id is long i ? Repo.Product(i) : new Product { UnitId = Repo.Units().First().Id };
        var barcodes = new ObservableCollection<string>(id is long i2 && !copy ? Repo.Barcodes(i2) : new List<string>());
        var images = new ObservableCollection<byte[]>(id is long i3 ? Repo.Images(i3).Select(i => i.Data) : Array.Empty<byte[]>());
        if (copy) { p.Id = 0; p.Name += " (kopya)"; p.Code = null; }
        // AutoCode is set alongside Code so the stock code field shows its hint that the value was
        // generated.
        if (p.Id == 0 && string.IsNullOrWhiteSpace(p.Code) && Repo.NextProductCode() is { } nc) p.Code = p.AutoCode = nc;

        // menşei
        var countries = Lookups.Countries.Select(c => new Option(c.Code, $"{c.Code} · {c.Name}")).ToList();
        // An origin stored on the card but absent from the lookup list is appended as its own
        // option so the combo can still show and keep it.
        if (!string.IsNullOrWhiteSpace(p.Origin) && countries.All(c => (string?)c.Value != p.Origin)) countries.Add(new Option(p.Origin, p.Origin));
        var origin = new ComboBox
        {
            ItemsSource = countries, SelectedValuePath = nameof(Option.Value), DisplayMemberPath = nameof(Option.Text),
            SelectedValue = p.Origin,
        };
        // The combo is added through Custom rather than bound by the form builder, so its
        // selection is copied back to the product by hand.
        origin.SelectionChanged += (_, _) => p.Origin = origin.SelectedValue as string;

        var form = new FormBuilder(p);
        form.Section("Kart Bilgileri")
            .Text("Ürün adı", nameof(Product.Name), 2, required: true)
            .Text("Stok kodu", nameof(Product.Code), 1, hint: p.AutoCode != null ? "Otomatik verildi, değiştirebilirsiniz" : null)
            .Text("Marka", nameof(Product.Brand))
            .Combo("Kategori", nameof(Product.CategoryId), Repo.Categories(), nameof(Category.Name), nameof(Category.Id), 1, required: true)
            .Combo("Birim (UBL)", nameof(Product.UnitId), Repo.Units(), nameof(Unit.Display), nameof(Unit.Id), 1, required: true)
            .Custom("Menşei", origin)
            .Section("Fiyat & Vergi")
            .Number("Alış fiyatı", nameof(Product.PurchasePrice), 1, "N2")
            .Number("Satış fiyatı", nameof(Product.SalePrice), 1, "N2")
            .Combo("KDV oranı", nameof(Product.VatRate), Lookups.VatRates.Select(v => new Option(v, $"%{v:N0}")).ToList(), null, "Value")
            .Switch("Fiyatlar KDV dahil", nameof(Product.PriceIncludesVat))
            .Section("Diğer")
            .Number("Kritik stok seviyesi", nameof(Product.CriticalLevel), 1, "N2")
            .Text("GTİP (ihracat)", nameof(Product.Gtip), 1, hint: "12 haneli gümrük tarife no")
            .Multiline("Açıklama", nameof(Product.Description))
            .Switch("Aktif", nameof(Product.IsActive))
            .Switch("POS hızlı ekranda göster", nameof(Product.PosQuick));

        // sağ kolon: resim + barkodlar
        var right = new StackPanel { Margin = new Thickness(24, 0, 0, 0) };
        right.Children.Add(new TextBlock { Text = "Resimler", Style = Shell.Res<Style>("SectionTitle") });
        right.Children.Add(ImageGallery(images));
        right.Children.Add(new TextBlock { Text = "Barkodlar", Style = Shell.Res<Style>("SectionTitle"), Margin = new Thickness(0, 18, 0, 10) });
        // The callback runs when a Turkish barcode is added; it sets "TR" on both the model and
        // the combo so they stay in step.
        right.Children.Add(BarcodeList(barcodes, p.Id, () => { p.Origin = "TR"; origin.SelectedValue = "TR"; }));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The form goes in the first column by default; the wider 1.25-star column holds it and
        // the right panel takes the second.
        grid.Children.Add(form.Build(2));
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // The validator and the save action go to EditAsync, and its bool result is returned to
        // the caller; Repo.Save receives the product together with the edited barcode and image
        // lists.
        return Dialogs.EditAsync(p.Id == 0 ? "Yeni Stok Kartı" : p.Name, grid, form.Validate, () =>
        {
            Repo.Save(p, barcodes, images);
            Shell.Toast("Stok kartı kaydedildi");
        }, 1060, "Birden fazla barkod tanımlayabilir, birden fazla resim ekleyebilirsiniz");
    }

    // ── resim galerisi ───────────────────────────────────────────────────
    private static FrameworkElement ImageGallery(ObservableCollection<byte[]> images)
    {
        var thumbs = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var main = new Image { Stretch = Stretch.Uniform };
        var placeholder = Dialogs.Text("Resim yok", 12, "TextFaintBrush");
        placeholder.HorizontalAlignment = HorizontalAlignment.Center; placeholder.VerticalAlignment = VerticalAlignment.Center;
        var preview = new Border { Height = 190, CornerRadius = new CornerRadius(8), Padding = new Thickness(6) };
        preview.SetResourceReference(Border.BackgroundProperty, "SurfaceWellBrush");
        preview.Child = new Grid { Children = { placeholder, main } };

        // Index of the image shown in the large preview; it is -1 once the list becomes empty.
        int selected = 0;
        void Refresh()
        {
            thumbs.Children.Clear();
            // Clamps the selection after a removal, e.g. removing the last of three images leaves
            // selected at 3, which becomes 2; with no images it becomes -1.
            if (selected >= images.Count) selected = images.Count - 1;
            main.Source = selected >= 0 && images.Count > 0 ? ToBitmap(images[selected]) : null;
            placeholder.Visibility = images.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            for (int idx = 0; idx < images.Count; idx++)
            {
                // The for-loop variable is shared by all iterations, so each thumbnail's click
                // handlers capture this per-iteration copy instead.
                var i = idx;
                var th = new Border
                {
                    Width = 52, Height = 52, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 6, 6),
                    Cursor = Cursors.Hand, BorderThickness = new Thickness(2),
                    Child = new Image { Source = ToBitmap(images[i]), Stretch = Stretch.UniformToFill },
                    ToolTip = i == 0 ? "Ana resim" : "Tıkla: göster · Sağ tık: ana resim yap",
                };
                // A resource reference is used so the border picks up the brush from the current
                // resources; the selected thumbnail gets the accent brush.
                th.SetResourceReference(Border.BorderBrushProperty, i == selected ? "AccentBrush" : "SubtleBrush");
                th.MouseLeftButtonUp += (_, _) => { selected = i; Refresh(); };
                // Position 0 counts as the main image, so right-click moves the clicked image to
                // the front and selects it.
                th.MouseRightButtonUp += (_, _) =>
                {
                    // ana resim yap: başa taşı
                    var b = images[i]; images.RemoveAt(i); images.Insert(0, b); selected = 0; Refresh();
                };
                thumbs.Children.Add(th);
            }
        }

        var add = new Button { Content = "+ Resim Ekle", Margin = new Thickness(0, 0, 8, 0) };
        var del = new Button { Content = "Kaldır", Style = Shell.Res<Style>("DangerButton") };
        add.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = "Resimler|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp", Multiselect = true };
            if (dlg.ShowDialog() != true) return;
            foreach (var f in dlg.FileNames)
            {
                // Each file is shrunk before it is stored; a file that cannot be read or decoded
                // shows an error toast and the remaining files are still added.
                try { images.Add(Shrink(File.ReadAllBytes(f))); }
                catch (Exception ex) { Shell.Toast($"{Path.GetFileName(f)} okunamadı: {ex.Message}", Shell.Kind.Error); }
            }
            // Selects the last image, which is the newest one added; if every file failed, this is
            // the previous last image, or -1 when the list is empty.
            selected = images.Count - 1; Refresh();
        };
        del.Click += (_, _) =>
        {
            // Guards the -1 selection used when there are no images.
            if (selected >= 0 && selected < images.Count) { images.RemoveAt(selected); Refresh(); }
        };

        Refresh();
        return new StackPanel
        {
            Children =
            {
                preview, thumbs,
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0), Children = { add, del } },
            },
        };
    }

    // ── barkod listesi ───────────────────────────────────────────────────
    private static FrameworkElement BarcodeList(ObservableCollection<string> barcodes, long productId, Action onTurkish)
    {
        var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        void Draw()
        {
            list.Children.Clear();
            if (barcodes.Count == 0) list.Children.Add(Dialogs.Text("Henüz barkod eklenmedi", 12, "TextFaintBrush"));
            foreach (var code in barcodes)
            {
                var rm = new Button
                {
                    Content = Shell.Icon("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z", 10, "TextMutedBrush"), Style = Shell.Res<Style>("GhostButton"),
                };
                // Removal is by value; Commit never lets the same code in twice, so this removes
                // exactly this row's code.
                rm.Click += (_, _) => { barcodes.Remove(code); Draw(); };
                DockPanel.SetDock(rm, Dock.Right);
                var txt = Dialogs.Text(code, 13.5, "TextPrimaryBrush");
                txt.FontFamily = new FontFamily("Consolas");
                txt.VerticalAlignment = VerticalAlignment.Center;
                var row = new Border { Padding = new Thickness(10, 6, 6, 6), CornerRadius = new CornerRadius(6),
                    Child = new DockPanel { Children = { rm, txt } } };
                row.SetResourceReference(Border.BackgroundProperty, "SurfaceWellBrush");
                list.Children.Add(row);
                row.Margin = new Thickness(0, 0, 0, 4);
            }
        }

        var input = new TextBox { Tag = "Barkod okutun veya yazın, Enter" };
        var add = new Button { Content = "Ekle", Margin = new Thickness(8, 0, 0, 0) };
        var gen = new Button { Content = "Üret", Margin = new Thickness(8, 0, 0, 0), ToolTip = "Firma içi EAN-13 barkod üret (2 ile başlar)" };
        var inputRow = new DockPanel();
        // Both buttons dock to the right in insertion order, placing Üret at the far right with
        // Ekle beside it, and the text box, added last, fills the remaining width.
        DockPanel.SetDock(gen, Dock.Right); DockPanel.SetDock(add, Dock.Right);
        inputRow.Children.Add(gen); inputRow.Children.Add(add); inputRow.Children.Add(input);

        void Commit()
        {
            var v = input.Text.Trim();
            if (v.Length == 0) return;
            // Duplicates are compared on the trimmed text with an exact, case-sensitive string
            // match.
            if (barcodes.Contains(v)) { Shell.Toast("Bu barkod zaten listede", Shell.Kind.Warning); return; }
            var owner = Repo.ProductByBarcode(v);
            // A barcode already on any stored product is refused, including the product being
            // edited when its own code is retyped; only one of the card's own stored barcodes may
            // be entered again after removing it (Save replaces the card's barcodes).
            if (owner != null && (owner.Id != productId || !Repo.Barcodes(productId).Contains(v))) { Shell.Toast($"Barkod “{owner.Name}” kartında kullanılıyor", Shell.Kind.Warning); return; }
            barcodes.Add(v);
            // If Product.IsTurkishBarcode accepts the code, the callback sets the card's origin.
            if (Product.IsTurkishBarcode(v)) onTurkish();
            input.Clear(); Draw();
        }
        add.Click += (_, _) => Commit();
        // Marking Enter as handled keeps the key from being processed further once the code has
        // been committed.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Commit(); } };
        // A generated code goes through the same Commit checks as a typed one.
        gen.Click += (_, _) => { input.Text = GenerateEan13(); Commit(); };

        Draw();
        return new StackPanel { Children = { inputRow, list } };
    }

    /// <summary>
    /// Produces a 13-digit code: a leading 2, eleven random digits and a check digit, retried until
    /// no stored product uses it.
    /// </summary>
    private static string GenerateEan13()
    {
        var rnd = Random.Shared;
        string code;
        do
        {
            var body = "2" + string.Concat(Enumerable.Range(0, 11).Select(_ => rnd.Next(10)));
            // Digits are weighted 1, 3, 1, 3 from the left, e.g. body 200000000001 gives 2×1 + 1×3
            // = 5, so the check digit is (10 − 5) % 10 = 5 and the code is 2000000000015.
            int sum = body.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            // The outer % 10 turns a sum that is already a multiple of 10 into check digit 0
            // instead of 10.
            code = body + ((10 - sum % 10) % 10);
        } while (Repo.ProductByBarcode(code) != null);
        return code;
    }

    public static System.Windows.Media.Imaging.BitmapImage ToBitmap(byte[] data)
    {
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes all pixels during EndInit, so the bitmap no longer needs the stream
        // afterwards.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(data);
        bmp.EndInit();
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>En boy 900px sınırlı küçük, JPEG %85 — DB şişmesin.</summary>
    internal static byte[] Shrink(byte[] data, double maxSide = 900)
    {
        var src = System.Windows.Media.Imaging.BitmapFrame.Create(new MemoryStream(data), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        // The scale factor never exceeds 1, e.g. 1800×1200 gives 900/1800 = 0.5 and becomes
        // 900×600, while 600×400 keeps a factor of 1 and is left unscaled.
        double ratio = Math.Min(1, maxSide / Math.Max(src.PixelWidth, src.PixelHeight));
        System.Windows.Media.Imaging.BitmapSource img = ratio < 1
            ? new System.Windows.Media.Imaging.TransformedBitmap(src, new ScaleTransform(ratio, ratio))
            : src;
        // Every image is re-encoded as JPEG at quality 85, including ones that needed no scaling,
        // so PNG or GIF input loses any transparency.
        var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
