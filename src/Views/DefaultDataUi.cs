/*
 * Offers and runs the installation of a product catalog and quick-sale screens fetched from the
 * server. OfferOnFirstRunAsync stores a setting so the offer is made at most once, skips the offer
 * when products already exist, and after confirmation calls RunAsync with both scopes. RunAsync
 * shows a busy dialog while downloading and closes it so PickCategoriesAsync can ask which
 * categories to import. It then reopens the busy dialog for the import and quick screens, and
 * reports the collected result lines in a final alert.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;
using static BelvoRo.UI.Dialogs;

namespace BelvoRo.Views;

/// <summary>Hazır ürün kataloğu ve hızlı satış ekranları kurulumu — ilk açılışta ve Ayarlar'dan.</summary>
public static class DefaultDataUi
{
    /// <summary>
    /// Setting key; any non-null stored value means the offer was already made.
    /// </summary>
    const string AskedKey = "Defaults.Asked";

    /// <summary>İlk çalıştırmada, veritabanı ürünsüzse bir kez sorar.</summary>
    public static async Task OfferOnFirstRunAsync()
    {
        if (Repo.GetSetting(AskedKey) != null) return;
        // Written before the product check and the confirmation, so a database that already has
        // products, or a declined prompt, still stops future offers.
        Repo.SetSetting(AskedKey, "1");
        if (DefaultDataService.HasProducts()) return;
        if (!await Shell.Confirm("Varsayılan ürünler", "Veritabanınız boş. Hazır ürün kataloğu (kategoriler, birimler, barkodlar ve fiyatlarıyla binlerce ürün) ve Manav, Şarküteri, Kasap, Fırın & Pastane için hazır hızlı satış ekranları sunucudan getirilsin mi?\n\nBunu daha sonra Ayarlar > Genel > Varsayılan Veriler bölümünden de yapabilirsiniz.", "Getir", dangerous: false)) return;
        await RunAsync(products: true, quickScreens: true);
    }

    /// <summary>Sunucudan çekip seçili kapsamı kurar; sonucu ayrı bir pencerede gösterir.</summary>
    public static async Task<bool> RunAsync(bool products, bool quickScreens)
    {
        // Collects one sentence per result, or the error text; joined with newlines for the final
        // alert.
        var lines = new List<string>();
        var ok = true;
        StackPanel? panel = null;
        TextBlock? status = null;

        // Creates a fresh panel and status each time it is called; the dialog is not awaited, so
        // work continues while it is shown.
        void Busy(string text)
        {
            status = Text(text, 13, "TextSecondaryBrush");
            status.TextWrapping = TextWrapping.Wrap;
            var bar = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 14, 0, 0) };
            panel = new StackPanel { Margin = new Thickness(24, 4, 24, 24), Children = { status, bar } };
            _ = Shell.ShowAsync(panel, "Varsayılan veriler", 440);
        }

        // Clearing panel makes a repeated call harmless, so the finally block does nothing after
        // an earlier Close.
        void Close(bool result)
        {
            if (panel != null) Shell.Close(panel, result);
            panel = null;
        }

        // The callback writes to whichever TextBlock Busy created most recently.
        var progress = new Progress<string>(s => { if (status != null) status.Text = s; });
        try
        {
            Busy("Sunucuya bağlanılıyor…");
            if (products)
            {
                var cat = await DefaultDataService.DownloadProductsAsync(progress);
                // The busy dialog is closed before the category picker opens as its own dialog.
                Close(true);
                var categories = await PickCategoriesAsync(DefaultDataService.CategoryCounts(cat));
                // Cancelling the picker returns false with no alert; the finally block's Close is
                // a no-op because panel is already null.
                if (categories == null) return false;
                Busy("Ürünler kaydediliyor…");
                var pr = await DefaultDataService.ImportProductsAsync(cat, categories, progress);
                // The untouched count is appended only when Existing > 0; with Existing = 0 only
                // the added count appears.
                lines.Add($"Ürün: {pr.Added:N0} eklendi{(pr.Existing > 0 ? $", {pr.Existing:N0} zaten vardı (dokunulmadı)" : "")}.");
                if (pr.Weighed > 0) lines.Add($"Tartılı (kg) ürün: {pr.Weighed:N0} — kasada teraziden tartılır.");
                lines.Add($"Barkod: {pr.Barcodes:N0} eklendi. Yeni kategori: {pr.Categories:N0}.");
            }
            if (quickScreens)
            {
                // Runs even when products is false, so buttons can refer to products that are
                // absent.
                var qr = await DefaultDataService.ImportQuickScreensAsync(progress);
                lines.Add($"Hızlı satış: {qr.Layouts} ekran, {qr.Groups} grup, {qr.Items:N0} buton oluşturuldu.");
                // The hint depends on scope: after a product import, a missing product likely
                // means its category was not selected; otherwise the user is told to fetch
                // products first.
                if (qr.MissingProducts > 0)
                    lines.Add($"{qr.MissingProducts:N0} buton, ürünü bu veritabanında olmadığı için atlandı" + (products ? " (kategorisi seçilmemiş olabilir)." : " (önce varsayılan ürünleri getirin)."));
            }
        }
        catch (Exception ex)
        {
            ok = false;
            // HTTP failures and timeouts (HttpClient reports timeouts as TaskCanceledException)
            // get a hint with the server address; any other error shows only its message.
            lines.Add(ex is HttpRequestException or TaskCanceledException
                ? $"Sunucuya ulaşılamadı ({ServerClient.BaseUrl}). Ayarlar > Genel > Güncelleme Sunucusu adresini kontrol edin.\n\n{ex.Message}"
                : ex.Message);
        }
        finally
        {
            Close(ok);
        }
        // Shown after the busy dialog closes, on both success and failure.
        await Shell.Alert(ok ? "Varsayılan veriler yüklendi" : "Varsayılan veriler yüklenemedi", string.Join("\n", lines), ok ? Shell.Kind.Success : Shell.Kind.Error);
        return ok;
    }

    /// <summary>Kategori seçimi — işaretli olanların ürünleri içeri alınır.</summary>
    static async Task<List<string>?> PickCategoriesAsync(List<(string Name, int Count)> categories)
    {
        // One checkbox per category, all checked at first; Tag carries the name returned on
        // confirmation.
        var boxes = categories.Select(c => new CheckBox { Content = $"{c.Name}  ({c.Count:N0})", Tag = c.Name, IsChecked = true, Margin = new Thickness(0, 4, 0, 4) }).ToList();
        var summary = Text("", 12.5, "TextSecondaryBrush");
        // Pairs categories and boxes by index, so both lists must keep the same order; e.g. counts
        // 100, 50, 20 with the second unchecked gives "2 / 3 kategori, 120 ürün seçili".
        void Sync() => summary.Text = $"{boxes.Count(b => b.IsChecked == true)} / {boxes.Count} kategori, {categories.Where((c, i) => boxes[i].IsChecked == true).Sum(c => c.Count):N0} ürün seçili";
        foreach (var b in boxes) { b.Checked += (_, _) => Sync(); b.Unchecked += (_, _) => Sync(); }
        Sync();
        var btnAll = new Button { Content = "Tümünü seç", Margin = new Thickness(0, 0, 8, 0) };
        var btnNone = new Button { Content = "Hiçbirini seçme" };
        btnAll.Click += (_, _) => boxes.ForEach(c => c.IsChecked = true);
        btnNone.Click += (_, _) => boxes.ForEach(c => c.IsChecked = false);
        var list = new StackPanel();
        boxes.ForEach(b => list.Children.Add(b));
        var panel = new StackPanel
        {
            Children =
            {
                Text("Ürünleri, barkodları ve stok kodları çekilecek kategorileri seçin.", 13, "TextPrimaryBrush"),
                new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { btnAll, btnNone } },
                new ScrollViewer { Content = list, MaxHeight = 380, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                summary
            }
        };
        summary.Margin = new Thickness(0, 10, 0, 0);
        ((TextBlock)panel.Children[0]).TextWrapping = TextWrapping.Wrap;
        ((TextBlock)panel.Children[0]).Margin = new Thickness(0, 0, 0, 10);
        // Filled only by the save callback; the validator returns an error message while no box is
        // checked.
        List<string>? picked = new();
        var ok = await EditAsync("Kategori seçimi", panel,
            () => boxes.Any(b => b.IsChecked == true) ? null : "En az bir kategori seçin.",
            () => picked = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag!).ToList(), 520);
        // Null tells RunAsync that the user cancelled.
        return ok ? picked : null;
    }
}
