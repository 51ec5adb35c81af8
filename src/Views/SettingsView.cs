/*
 * Builds a tabbed settings screen whose controls edit an in-memory snapshot of AppSettings and
 * write it back only when saving or testing the e-document connection. The constructor creates
 * every control first, wires their handlers, and then assembles cards into four tabs, with local
 * functions after the early return sharing the snapshot, the password box and the status text
 * blocks through closures. Theme, database choice, update server address, license and menu
 * visibility are written at once by their own handlers. Changes made elsewhere to the license or
 * the server connection reach the screen through events that are detached again on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.Theming;
using BelvoRo.UI;
using LordeVio.Licensing;

namespace BelvoRo.Views;

public sealed class SettingsView : ContentControl
{
    /// <summary>
    /// Holds the editable values, each one read from AppSettings or ThemeManager once, when the
    /// view is constructed. Edits stay here until SaveCompany copies them back. Dark is never
    /// written back, because the theme checkbox applies and stores the theme itself.
    /// </summary>
    private sealed class Model
    {
        public bool Dark { get; set; } = ThemeManager.IsDark;
        public string Title { get; set; } = AppSettings.CompanyTitle;
        public string TaxNo { get; set; } = AppSettings.CompanyTaxNo;
        public string TaxOffice { get; set; } = AppSettings.CompanyTaxOffice;
        public string Address { get; set; } = AppSettings.CompanyAddress;
        public string District { get; set; } = AppSettings.CompanyDistrict;
        public string City { get; set; } = AppSettings.CompanyCity;
        public string Phone { get; set; } = AppSettings.CompanyPhone;
        public string Email { get; set; } = AppSettings.CompanyEmail;
        public string Web { get; set; } = AppSettings.CompanyWeb;
        public string Mersis { get; set; } = AppSettings.CompanyMersis;
        public string TradeReg { get; set; } = AppSettings.CompanyTradeRegNo;
        public string Iban { get; set; } = AppSettings.CompanyIban;
        public string Provider { get; set; } = AppSettings.Provider;
        public bool TestMode { get; set; } = AppSettings.TestMode;
        public string Username { get; set; } = AppSettings.Username;
        public string TenantId { get; set; } = AppSettings.TenantId;
        public string ServiceUrl { get; set; } = AppSettings.ServiceUrl;
        public string EInvPrefix { get; set; } = AppSettings.EInvoicePrefix;
        public string EArcPrefix { get; set; } = AppSettings.EArchivePrefix;
        public string CodeStart { get; set; } = AppSettings.ProductCodeStart;
        public bool PosAllowZero { get; set; } = AppSettings.PosAllowZeroPriceSale;
        public bool PosApproveZero { get; set; } = AppSettings.PosRequireApprovalForZeroPrice;
        public bool PosRequirePrice { get; set; } = AppSettings.PosRequirePriceForUnpricedProducts;
    }

    public SettingsView()
    {
        // Every FormBuilder below gets this same instance, so the general, e-document, POS and
        // stock forms all edit one shared snapshot that SaveCompany later reads in full.
        var m = new Model();

        // ---- Genel: firma + görünüm ----
        var password = new PasswordBox { Password = AppSettings.Password };
        // The string arguments are Model property names, which tie each row to a field. The
        // numbers are passed as a span and match the two columns given to Build(2).
        var f = new FormBuilder(m);
        f.Text("Unvan / Ad Soyad", nameof(Model.Title), 2, true).Text("VKN / TCKN", nameof(Model.TaxNo), 1, maxLength: 11)
            .Text("Vergi dairesi", nameof(Model.TaxOffice), 1)
            .Text("Adres", nameof(Model.Address), 2).Text("İlçe", nameof(Model.District), 1)
            .Text("İl", nameof(Model.City), 1).Text("Telefon", nameof(Model.Phone), 1)
            .Text("E-posta", nameof(Model.Email), 1).Text("Web sitesi", nameof(Model.Web), 1)
            .Text("IBAN (faturada gösterilir)", nameof(Model.Iban), 1)
            .Text("MERSİS No", nameof(Model.Mersis), 1)
            .Text("Ticaret Sicil No", nameof(Model.TradeReg), 1);

        // ---- e-belge ----
        var urlHint = Dialogs.Text("", fontSize: 11.5, color: "TextFaintBrush");
        // Wraps so that the two-line hint set by UpdateUrlHint stays within the card width.
        urlHint.TextWrapping = TextWrapping.Wrap;
        var eDocForm = new FormBuilder(m);
        // Option values ("None" and the provider names) are the strings compared in the When
        // predicates and in UpdateUrlHint, so they must stay identical across all three places.
        eDocForm.Combo("Entegratör", nameof(Model.Provider), new[]
        {
            new Option( "None", "Yok"),
            new Option("Uyumsoft", "Uyumsoft"),
            new Option("Mysoft", "Mysoft")
        })
            .Switch("Test ortamı", nameof(Model.TestMode))
            .Text("Kullanıcı adı", nameof(Model.Username)).When(() => m.Provider != "None")
            .Custom("Şifre", password).When(() => m.Provider != "None")
            .Text("Tenant / Firma kodu", nameof(Model.TenantId)).When(() => m.Provider == "Mysoft")
            .Text("Servis adresi (isteğe bağlı)", nameof(Model.ServiceUrl), 2).When(() => m.Provider != "None")
            .Custom(null, urlHint, span: 2)
            .Text("e-Fatura seri öneki", nameof(Model.EInvPrefix), 1, maxLength: 3)
            .Text("e-Arşiv seri öneki", nameof(Model.EArcPrefix), 1, maxLength: 3);
        // Makes the hint text follow changes to the provider combo and the test switch, since the
        // default URL shown depends on both.
        eDocForm.Changed += UpdateUrlHint;

        var test = new Button
        {
            Content = "Bağlantıyı Test Et", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0)
        };

        // ---- POS ----
        var pos = new FormBuilder(m);
        // The approval switch is tied through When to PosAllowZero, so it only matters while
        // zero-price sales are allowed.
        pos.Switch("Sıfır fiyatlı satışa izin ver", nameof(Model.PosAllowZero), 2)
            .Switch("Sıfır fiyatlı satış için yönetici onayı iste", nameof(Model.PosApproveZero), 2).When(() => m.PosAllowZero)
            .Switch("Fiyatı olmayan ürünlerde kasada fiyat girilmesini zorunlu kıl", nameof(Model.PosRequirePrice), 2);

        // Runs SaveCompany first, so the current form values, including the password, are stored
        // before EInvoiceService.Provider is read. This path skips the tax number and prefix
        // checks that the save button performs.
        test.Click += async (_, _) =>
        {
            SaveCompany();
            var provider = EInvoiceService.Provider;
            if (provider == null)
            {
                Shell.Toast("Entegratör seçilmedi", Shell.Kind.Warning);
                return;
            }
            // The button stays disabled while the request is pending so repeated clicks cannot
            // start overlapping tests; finally re-enables it on success, failure or exception.
            test.IsEnabled = false;
            try
            {
                var result = await provider.TestAsync();
                await Shell.Alert(result.Success ? "Bağlantı başarılı" : "Bağlantı başarısız", result.Message,
                    result.Success ? Shell.Kind.Success : Shell.Kind.Error);
            }
            catch (Exception ex)
            {
                // Exceptions thrown by TestAsync get the same failure dialog as a negative result,
                // with the exception message as the body.
                await Shell.Alert("Bağlantı başarısız", ex.Message, Shell.Kind.Error);
            }
            finally { test.IsEnabled = true; }
        };

        // ---- Genel ----
        var theme = new CheckBox { Content = "Koyu tema", IsChecked = m.Dark };
        // Takes effect at once and persists separately from the save button. IsChecked is
        // nullable, so anything other than true counts as light.
        theme.Click += (_, _) =>
        {
            ThemeManager.Apply(theme.IsChecked == true);
            AppSettings.Theme = theme.IsChecked == true ? "Dark" : "Light";
        };

        // Veritabanı (program klasöründeki ini dosyasından; değişince yeniden başlatma ister)
        var dbInfo = Dialogs.Text($"{Db.FilePath}\n{new System.IO.FileInfo(Db.FilePath).Length / 1024.0:N0} KB",
            fontSize: 12.5, color: "TextSecondaryBrush");
        dbInfo.TextWrapping = TextWrapping.Wrap;
        var backup = new Button { Content = "Yedek Al", Margin = new Thickness(0, 0, 8, 0) };
        backup.Click += (_, _) =>
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"belvoro-yedek-{DateTime.Now:yyyyMMdd-HHmm}.db", Filter = "SQLite|*.db"
            };
            if (dlg.ShowDialog() != true) return;
            using var source = Db.Open();
            // Pooling = false means disposing this connection actually closes the backup file
            // instead of keeping it in the pool, so the user can copy or open it right away.
            using var destFile = new SqliteConnection(
                new SqliteConnectionStringBuilder { DataSource = dlg.FileName, Pooling = false }.ToString());
            destFile.Open();
            // SQLite's online backup API copies the open database page by page into the
            // destination, which is safer than copying a file that may be in use.
            source.BackupDatabase(destFile);
            Shell.Toast("Yedek alındı", Shell.Kind.Success);
        };
        var openDir = new Button { Content = "Klasörü Aç", Margin = new Thickness(0, 0, 8, 0) };
        openDir.Click += (_, _) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + Db.FilePath + "\"")
            { UseShellExecute = true });
        var browse = new Button { Content = "Başka veritabanı seç…", Margin = new Thickness(0, 0, 8, 0) };
        browse.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = "BelvoRo veritabanı|*.db|Tüm dosyalar|*.*", Title = "Veritabanı seçin", CheckFileExists = true };
            if (dlg.ShowDialog() != true) return;
            ApplyDatabase(dlg.FileName);
        };
        var create = new Button { Content = "Yeni veritabanı oluştur…" };
        create.Click += (_, _) =>
        {
            var dlg = new SaveFileDialog
            {
                FileName = "belvoro.db", Filter = "BelvoRo veritabanı|*.db", Title = "Yeni veritabanı", OverwritePrompt = true
            };
            if (dlg.ShowDialog() != true) return;
            // The save dialog has already asked to confirm an overwrite. An existing file is kept
            // as it is and used as the database, not emptied.
            if (System.IO.File.Exists(dlg.FileName))
                Shell.Toast("Var olan bir dosya seçildi; mevcut veritabanı olarak kullanılacak", Shell.Kind.Warning);
            else
            {
                using var connection = new SqliteConnection(
                    new SqliteConnectionStringBuilder { DataSource = dlg.FileName, Pooling = false }.ToString());
                // With the default open mode, Microsoft.Data.Sqlite creates the file when it is
                // missing, which leaves an empty database on disk before the path is saved.
                connection.Open(); // boş SQLite dosyasını oluşturur
            }
            ApplyDatabase(dlg.FileName);
        };

        // ---- Güncelleme sunucusu ----
        var serverUrl = new TextBox { Text = AppSettings.ServerUrl, Tag = AppSettings.DefaultServerUrl };
        var serverStatus = Dialogs.Text("", fontSize: 12.5, color: "TextSecondaryBrush");
        serverStatus.TextWrapping = TextWrapping.Wrap;
        serverStatus.Margin = new Thickness(0, 10, 0, 0);
        // ServerClient.Changed is reached through the type name, so it outlives this view. The
        // handler is detached on Unloaded so that the event no longer holds on to a screen that is
        // gone.
        ServerClient.Changed += UpdateServerStatus;
        Unloaded += (_, _) => ServerClient.Changed -= UpdateServerStatus;
        var serverTest = new Button
        {
            Content = "Bağlan / Test", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };
        serverTest.Click += async (_, _) =>
        {
            var url = serverUrl.Text.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "http" && uri.Scheme != "https")
            {
                Shell.Toast("Geçerli bir http(s) adresi girin", Shell.Kind.Warning);
                return;
            }
            AppSettings.ServerUrl = url.TrimEnd('/');
            serverTest.IsEnabled = false;
            try
            {
                var (success, message) = await ServerClient.TestAsync();
                // Refreshes the status text before the modal alert, so the updated connection
                // state is already visible behind the dialog.
                UpdateServerStatus();
                await Shell.Alert(success ? "Bağlantı başarılı" : "Bağlantı başarısız", message,
                    success ? Shell.Kind.Success : Shell.Kind.Error);
            }
            finally { serverTest.IsEnabled = true; }
        };
        UpdateServerStatus();

        // ---- Lisans ----
        var licInfo = Dialogs.Text("", fontSize: 12.5, color: "TextSecondaryBrush");
        licInfo.TextWrapping = TextWrapping.Wrap;
        var licEnter = new Button
        {
            Content = "Lisans Gir", Style = Shell.Res<Style>("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0)
        };
        var licRemove = new Button
        {
            Content = "Lisansı Kaldır", Style = Shell.Res<Style>("DangerButton"), Margin = new Thickness(0, 0, 8, 0)
        };
        var copyId = new Button { Content = "Makine kimliğini kopyala" };
        licEnter.Click += (_, _) => App.ShowLicenseDialog();
        copyId.Click += (_, _) =>
        {
            try
            {
                // Clipboard calls can throw when another process holds the clipboard, so the
                // exception becomes an error message instead of escaping the click handler.
                Clipboard.SetText(LordeVioLicense.MachineId.ToUpperInvariant());
                Shell.Toast("Makine kimliği kopyalandı", Shell.Kind.Success);
            }
            catch (Exception ex)
            {
                Shell.Error(ex.Message);
            }
        };
        licRemove.Click += async (_, _) =>
        {
            if (!await Shell.Confirm("Lisansı kaldır",
                    "Bu bilgisayardaki BelvoRo lisansı kaldırılsın mı?\n\nKalan demo süresi varsa program demo olarak çalışmaya devam eder; yoksa bir sonraki açılışta lisans istenir.",
                    "Kaldır", true))
                return;
            // Removes the stored key, then recomputes the license state through App so that the
            // rest of the application sees the new mode.
            LordeVioLicense.RemoveLicense("BelvoRo");
            App.RefreshLicense();
            Shell.Toast("Lisans kaldırıldı", Shell.Kind.Warning);
        };
        // Same subscribe/unsubscribe pairing as the server status. The first call fills the panel
        // before any event fires.
        App.LicenseChanged += UpdateLicensePanel;
        Unloaded += (_, _) => App.LicenseChanged -= UpdateLicensePanel;
        UpdateLicensePanel();

        var save = new Button { Content = "Ayarları Kaydet", Style = Shell.Res<Style>("PrimaryButton"), MinWidth = 150 };
        save.Click += (_, _) =>
        {
            var taxNo = m.TaxNo.Trim();
            // An empty tax number is allowed. Otherwise it must be exactly 10 or 11 digits.
            // Examples: "12345" fails on length, "12345678AB" fails on digits, "1234567890"
            // passes. Whitespace is trimmed first.
            if (taxNo.Length > 0 && (taxNo.Length is not (10 or 11) || !taxNo.All(char.IsDigit)))
            {
                Shell.Toast("VKN 10, TCKN 11 haneli olmalı", Shell.Kind.Warning);
                return;
            }
            // Only checked when a value was entered. The rule itself lives in
            // Repo.IsValidCodeStart.
            if (m.CodeStart.Trim().Length > 0 && !Repo.IsValidCodeStart(m.CodeStart.Trim()))
            {
                Shell.Toast("Stok kodu başlangıcı rakamla bitmeli (ör. 153.0001)", Shell.Kind.Warning);
                return;
            }
            // Both series prefixes must be exactly three characters after trimming, with no empty
            // exception. For example, "AB" or "ABCD" blocks saving.
            if (m.EInvPrefix.Trim().Length != 3 || m.EArcPrefix.Trim().Length != 3)
            {
                Shell.Toast("Seri önekleri 3 karakter olmalı", Shell.Kind.Warning);
                return;
            }
            // Runs only after every check has passed. RefreshCompany then lets the main window
            // pick up the new company details.
            SaveCompany();
            Shell.Window.RefreshCompany();
            Shell.Toast("Ayarlar kaydedildi", Shell.Kind.Success);
        };

        // ---- Genel ----
        var stockForm = new FormBuilder(m);
        stockForm.Text("Stok kodu başlangıcı", nameof(Model.CodeStart), 1, false,
            "ör. 153.0001 — boş bırakılırsa otomatik kod verilmez");
        var left = new StackPanel();
        // Build(2) lays each form out in two columns, which is what the span values of 1 and 2
        // used in the rows refer to.
        left.Children.Add(MakeCard("Firma Bilgileri", "Faturalarda satıcı bilgisi olarak kullanılır", f.Build(2)));
        left.Children.Add(MakeCard("Görünüm", null, theme));
        var dbButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { backup, openDir }
        };
        var dbSelect = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), Children = { browse, create }
        };
        var right = new StackPanel();
        right.Children.Add(MakeCard("Stok Ayarları",
            "Yeni stok kartlarına, mevcut en büyük koddan devam eden otomatik kod verilir", stockForm.Build(2)));
        right.Children.Add(MakeCard("POS Ayarları",
            "LordeVio satış politikası — tüm kasalar için ortak (veritabanında saklanır)", pos.Build(2)));
        right.Children.Add(MakeCard("Veritabanı",
            "Kullanılan veritabanı dosyası. Ağ paylaşımındaki (\\\\sunucu\\klasör) bir veritabanı seçilirse herkes aynı veriyi kullanır. Seçim program klasöründeki belvoro.ini dosyasında ([Database] Path) saklanır.",
            dbInfo, dbButtons, dbSelect));
        right.Children.Add(MakeCard("Güncelleme Sunucusu",
            "Yeni sürüm bildirimleri bu sunucudan alınır. Sunucuya ulaşılamasa da program normal çalışır.",
            new TextBlock { Text = "Sunucu adresi", Style = Shell.Res<Style>("FieldLabel") }, serverUrl, serverTest, serverStatus));

        var defaultsInfo = Dialogs.Text("", fontSize: 12.5, color: "TextSecondaryBrush");
        defaultsInfo.TextWrapping = TextWrapping.Wrap;
        defaultsInfo.Margin = new Thickness(0, 10, 0, 0);
        var getProducts = new Button
        {
            Content = "Varsayılan ürünleri getir", Style = Shell.Res<Style>("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0)
        };
        var getQuick = new Button { Content = "Varsayılan hızlı satış ekranlarını oluştur" };
        getProducts.Click += async (_, _) =>
        {
            if (!await Shell.Confirm("Varsayılan ürünleri getir",
                    "Sunucudaki hazır ürün kataloğu (kategoriler, birimler, barkodlar, fiyatlar) bu veritabanına eklenecek.\n\nAynı stok koduna sahip mevcut ürünlere dokunulmaz; yalnızca eksik barkodları eklenir.",
                    "Getir", false))
                return;
            await RunDefaults(getProducts, true, false);
        };
        getQuick.Click += async (_, _) =>
        {
            if (!await Shell.Confirm("Varsayılan hızlı satış ekranları",
                    "Manav, Şarküteri, Kasap ve Fırın & Pastane hızlı satış ekranları resimli butonlarıyla oluşturulacak.\n\nAynı adlı bir tasarım varsa içeriği sunucudaki hâliyle değiştirilir. Butonların ürünleri bu veritabanında yoksa (önce varsayılan ürünleri getirin) o butonlar atlanır.",
                    "Oluştur", false))
                return;
            await RunDefaults(getQuick, false, true);
        };
        UpdateDefaultsInfo();
        right.Children.Add(MakeCard("Varsayılan Veriler",
            "Binlerce ürünü tek tek tanımlamak yerine sunucudaki hazır kataloğu (barkod ve fiyatlarıyla) ve hazır hızlı satış ekranlarını tek tıkla ekleyin.",
            new WrapPanel { Children = { getProducts, getQuick } }, defaultsInfo));
        // The general tab puts the left stack (company, appearance) and the right stack (stock,
        // POS, database, server, defaults) side by side.
        var general = Scroll(TwoColumns(left, right));

        // ---- e-belge ----
        var xsltPage = Pages.XsltPage().Embedded();
        // Gets a fixed height because it sits inside a ScrollViewer, which would otherwise give it
        // unlimited vertical space.
        xsltPage.Height = 460;
        var edoc = new StackPanel();
        edoc.Children.Add(MakeCard("e-Belge Entegrasyonu", "e-Fatura, e-Arşiv, ihracat ve yolcu beraber faturaları",
            eDocForm.Build(2), test));
        edoc.Children.Add(MakeCard("XSLT Şablonları",
            "Faturaya gömülen görünüm şablonları — alıcı faturayı bu tasarımla görür", xsltPage));
        var eDocTab = Scroll(edoc);

        // ---- Lisans ----
        var licPanel = new StackPanel { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Left };
        licPanel.Children.Add(MakeCard("Lisans",
            "Lisans bu bilgisayara kaydedilir ve internet bağlantısı olmadan doğrulanır. Lisans yoksa program 40 gün demo çalışır.",
            licInfo,
            new StackPanel
            {
                Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 8),
                Children = { licEnter, licRemove, copyId }
            }));
        var licenseTab = Scroll(licPanel);

        // ---- Menü ----
        var menuPanel = new WrapPanel();
        // Read once to set the initial check states. Each click handler reads the set again, so it
        // works on the current stored value.
        var hidden = AppSettings.HiddenMenu;
        foreach (var group in Shell.Window.MenuEntries().GroupBy(e => e.Group))
        {
            var panel = new StackPanel { Width = 230, Margin = new Thickness(0, 0, 24, 18) };
            // Entries without a group name are collected under a general heading.
            panel.Children.Add(Dialogs.Text(string.IsNullOrEmpty(group.Key) ? "GENEL" : group.Key, fontSize: 11,
                color: "TextFaintBrush", weight: FontWeights.Bold));
            foreach (var entry in group)
            {
                var chk = new CheckBox
                {
                    Content = entry.Label, IsChecked = !hidden.Contains(entry.Id), Margin = new Thickness(0, 10, 0, 0)
                };
                // Keeps the id in a per-iteration local, so each handler adds or removes its own
                // entry.
                var key = entry.Id;
                chk.Click += (_, _) =>
                {
                    var h = AppSettings.HiddenMenu;
                    // Checked means visible, so checking removes the id from the hidden set and
                    // unchecking adds it. Assigning the set back persists it, and ApplyMenu
                    // updates the sidebar at once.
                    if (chk.IsChecked == true) h.Remove(key); else h.Add(key);
                    AppSettings.HiddenMenu = h;
                    Shell.Window.ApplyMenu();
                };
                panel.Children.Add(chk);
            }

            menuPanel.Children.Add(panel);
        }

        var menuTab = Scroll(MakeCard("Menü",
            "Sol menüde gösterilecek bölümler. İşareti kaldırılan öğe menüden gizlenir; değişiklik hemen uygulanır ve tüm bilgisayarlar için geçerlidir.",
            menuPanel));

        // Each tab factory returns an element that is already built, so switching tabs reuses the
        // same controls and keeps unsaved edits.
        TabbedPage page = new TabbedPage("Ayarlar", null, "settings", new[]
        {
            new TabbedPage.Tab("general", "Genel", () => general),
            new TabbedPage.Tab("edoc", "e-Belge", () => eDocTab),
            new TabbedPage.Tab("license", "Lisans", () => licenseTab),
            new TabbedPage.Tab("menu", "Menü", () => menuTab)
        });
        page.HeaderRight = save;
        page.TabChanged += UpdateSaveVisibility;
        // Falls back to "general" when the page reports no current tab, so the save button starts
        // out with a valid visibility.
        UpdateSaveVisibility(page.Current ?? "general");
        UpdateUrlHint();
        Content = page;
        // Ends the constructor body. The local functions below are called by the handlers above
        // and share their captured variables.
        return;

        // Picks the hint by provider value. For the two named providers it shows the default URL,
        // which depends on TestMode and is used when the service address is left blank. Any other
        // value, including "None", gets the local-only text.
        void UpdateUrlHint()
        {
            urlHint.Text = m.Provider switch
            {
                "Uyumsoft" => $"Boş bırakılırsa: {UyumsoftProvider.DefaultUrl(m.TestMode)}\nTest ortamı demo kullanıcısı: Uyumsoft / Uyumsoft",
                "Mysoft" => $"Boş bırakılırsa: {MysoftProvider.DefaultUrl(m.TestMode)}\nKullanıcı bilgileri ve tenant Mysoft'tan alınır.",
                _ => "Entegratör seçilmezse faturalar sadece yerelde tutulur; UBL XML dışa aktarılabilir."
            };
        }

        // Copies every Model field back except Dark, plus the password from the PasswordBox.
        // PasswordBox.Password is not a dependency property and cannot be bound, which is why the
        // password is kept outside Model. Tax number, service URL, prefixes and code start are
        // trimmed, and prefixes are also upper-cased. Example: " ab1 " is stored as "AB1".
        void SaveCompany()
        {
            AppSettings.CompanyTitle = m.Title;
            AppSettings.CompanyTaxNo = m.TaxNo.Trim();
            AppSettings.CompanyTaxOffice = m.TaxOffice;
            AppSettings.CompanyAddress = m.Address;
            AppSettings.CompanyDistrict = m.District;
            AppSettings.CompanyCity = m.City;
            AppSettings.CompanyPhone = m.Phone;
            AppSettings.CompanyEmail = m.Email;
            AppSettings.CompanyWeb = m.Web;
            AppSettings.CompanyMersis = m.Mersis;
            AppSettings.CompanyTradeRegNo = m.TradeReg;
            AppSettings.CompanyIban = m.Iban;
            AppSettings.Provider = m.Provider;
            AppSettings.TestMode = m.TestMode;
            AppSettings.Username = m.Username;
            AppSettings.Password = password.Password;
            AppSettings.TenantId = m.TenantId;
            AppSettings.ServiceUrl = m.ServiceUrl.Trim();
            AppSettings.EInvoicePrefix = m.EInvPrefix.Trim().ToUpperInvariant();
            AppSettings.EArchivePrefix = m.EArcPrefix.Trim().ToUpperInvariant();
            AppSettings.PosAllowZeroPriceSale = m.PosAllowZero;
            AppSettings.PosRequireApprovalForZeroPrice = m.PosApproveZero;
            AppSettings.PosRequirePriceForUnpricedProducts = m.PosRequirePrice;
            AppSettings.ProductCodeStart = m.CodeStart.Trim();
        }

        void UpdateServerStatus()
        {
            // Builds three lines: connection state with the last error in parentheses when there
            // is one, users online out of the maximum (an online count of null shows as 0, and a
            // missing maximum shows "-"), and the running version against the latest known
            // version.
            var lic = ServerClient.License;
            var lines = new List<string>
            {
                "Bağlantı: " + (ServerClient.Connected ? "Çevrimiçi" : "Çevrimdışı")
                             + (string.IsNullOrEmpty(ServerClient.LastError) ? "" : " (" + ServerClient.LastError + ")"),
                "Kullanıcı: " + (lic?.MaxUsers is int max ? $"{lic.UsersOnline ?? 0}/{max} çevrimiçi" : "-"),
                "Bu sürüm: " + ServerClient.AppVersion.ToString(3) + "  ·  Son sürüm: " + (ServerClient.Latest?.Version ?? "-")
            };
            serverStatus.Text = string.Join("\n", lines);
        }

        // Rebuilds the license text from App.License. The switch's default arm covers every mode
        // not listed, which is shown as demo expired.
        void UpdateLicensePanel()
        {
            var state = App.License;
            var lic = state.License;
            var info = new List<string>
            {
                "Durum: " + state.Mode switch
                {
                    LicenseMode.Licensed => "Lisanslı",
                    LicenseMode.Demo => $"DEMO — {state.DemoDaysLeft} gün kaldı",
                    LicenseMode.LicenseExpired => "Lisans süresi doldu",
                    _ => "Demo süresi doldu"
                }
            };
            info.Add("Lisans sahibi: " + (string.IsNullOrWhiteSpace(lic?.CustomerTitle) ? "-" : lic.CustomerTitle)
                     + (string.IsNullOrWhiteSpace(lic?.TaxNo) ? "" : " (VKN " + lic.TaxNo + ")"));
            // A missing license shows "-". A license without an expiry date is shown as unlimited.
            // Dates are converted to local time before formatting.
            info.Add("Bitiş: " + (lic == null ? "-" : (lic.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "Süresiz")));
            info.Add("Lisans no: " + (string.IsNullOrWhiteSpace(lic?.Id) ? "-" : lic.Id));
            info.Add("Makine kimliği: " + LordeVioLicense.MachineId.ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(state.Message)) info.Add("Not: " + state.Message);
            licInfo.Text = string.Join("\n", info);
            // The label changes to "change license" when licensed, while the button still opens
            // the same dialog.
            licEnter.Content = state.IsLicensed ? "Lisansı Değiştir" : "Lisans Gir";
            // The remove button is shown only while a stored key exists for "BelvoRo", whatever
            // the computed license mode is.
            licRemove.Visibility = LordeVioLicense.LoadKey("BelvoRo") == null ? Visibility.Collapsed : Visibility.Visible;
        }

        void UpdateDefaultsInfo()
        {
            defaultsInfo.Text = "Ürünler: " + ImportedAtText("Defaults.ProductsImportedAt")
                                + "\nHızlı satış ekranları: " + ImportedAtText("Defaults.QuickScreensImportedAt");
        }

        async Task RunDefaults(Button button, bool products, bool quick)
        {
            // Disables both buttons whichever one was pressed, so a product import and a screen
            // import cannot overlap.
            getProducts.IsEnabled = getQuick.IsEnabled = false;
            try
            {
                await DefaultDataUi.RunAsync(products, quick);
            }
            finally
            {
                // Runs in finally, so the buttons come back and the import dates are refreshed
                // even when the import throws.
                getProducts.IsEnabled = getQuick.IsEnabled = true;
                UpdateDefaultsInfo();
            }
        }

        // Save is shown only on the tabs whose fields it writes. Menu changes apply immediately,
        // and the license tab has its own buttons.
        void UpdateSaveVisibility(string id)
        {
            save.Visibility = id == "general" || id == "edoc" ? Visibility.Visible : Visibility.Collapsed;
        }

        // Saves the new path before asking, so declining the restart still makes the chosen
        // database take effect at the next start.
        static async void ApplyDatabase(string path)
        {
            DbConfig.Save(path);
            if (await Shell.Confirm("Veritabanı değiştirildi",
                    "Yeni veritabanı:\n" + path + "\n\nDeğişikliğin geçerli olması için program yeniden başlatılmalı. Şimdi yeniden başlatılsın mı?",
                    "Yeniden Başlat", false))
                App.Restart();
        }
    }

    /// <summary>
    /// Card body elements go into Body, under the title and the optional subtitle.
    /// </summary>
    private sealed class Card : Border
    {
        public StackPanel Body { get; } = new();

        public Card(string title, string? subtitle)
        {
            Style = Shell.Res<Style>("CardBorder");
            Padding = new Thickness(22, 18, 22, 10);
            Margin = new Thickness(0, 0, 0, 20);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
                { Text = title, Style = Shell.Res<Style>("SectionTitle"), Margin = new Thickness(0, 0, 0, subtitle == null ? 12 : 2) });
            if (subtitle != null)
            {
                var sub = Dialogs.Text(subtitle, color: "TextMutedBrush");
                sub.TextWrapping = TextWrapping.Wrap;
                sub.Margin = new Thickness(0, 0, 0, 14);
                stack.Children.Add(sub);
            }

            stack.Children.Add(Body);
            Child = stack;
        }
    }

    /// <summary>
    /// Wraps tab content in vertical scrolling only. The right padding of 6 keeps content clear of
    /// the scrollbar.
    /// </summary>
    private static FrameworkElement Scroll(UIElement content) => new ScrollViewer
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new Border { Padding = new Thickness(0, 16, 6, 8), Child = content }
    };

    /// <summary>
    /// Two equal star columns with a fixed 20-pixel gutter between them. The left element stays in
    /// the default column 0.
    /// </summary>
    private static Grid TwoColumns(UIElement left, UIElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Adds the children to the card body in argument order.
    /// </summary>
    private static Card MakeCard(string title, string? sub, params UIElement[] children)
    {
        var c = new Card(title, sub);
        foreach (var child in children) c.Body.Children.Add(child);
        return c;
    }

    /// <summary>
    /// A null or empty import date gives a placeholder meaning "not done yet". Otherwise the stored
    /// date text is returned as it is.
    /// </summary>
    internal static string ImportedAtText(string key)
    {
        var date = DefaultDataService.ImportedAt(key);
        return string.IsNullOrEmpty(date) ? "henüz yapılmadı" : date;
    }
}
