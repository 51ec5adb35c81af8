using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using BelvoRo.Services;
using BelvoRo.Theming;
using BelvoRo.UI;
using BelvoRo.Views;

namespace BelvoRo;

/// <summary>Ana pencere: sol menü (NavGroup akordeonu) ve seçilen sayfanın içeriği.</summary>
public partial class MainWindow : Window
{
    private readonly List<NavGroup> _groups;

    /// <summary>Shell.Toast bildirimlerinin konduğu panel.</summary>
    internal Panel ToastHost => Toasts;

    public MainWindow()
    {
        InitializeComponent();
        // Rapor bölümleri ReportsView.Sections'tan gelir; anahtar "reports:<bölüm>".
        foreach (var (key, title) in ReportsView.Sections)
            ReportsNav.Children.Add(new RadioButton { Style = Shell.Res<Style>("NavItem"), Tag = "reports:" + key, Content = title });
        _groups = NavGroup.WireAll(NavPanel);
        foreach (var rb in NavGroup.Items(NavPanel))
        {
            rb.GroupName = "Nav";   // öğeler ayrı panellerde; tek seçim grubu olsunlar
            rb.Checked += (_, _) => { if (!_selecting) Show((string)rb.Tag); };
        }

        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
        ContentRendered += async (_, _) => await DefaultDataUi.OfferOnFirstRunAsync();
        ServerClient.MessageReceived += (title, text) => _ = Shell.Alert(title, text);
        ServerClient.Changed += OnServerChanged;
        Closed += (_, _) => ServerClient.Changed -= OnServerChanged;

        RefreshCompany();
        ApplyMenu();
        Select("dashboard");
    }

    private bool _selecting;
    private string? _notifiedVersion;

    /// <summary>Menüde o öğeyi işaretler (grubunu açarak) ve sayfayı her seferinde yeniden üretir.</summary>
    public void Select(string key)
    {
        var rb = NavGroup.Items(NavPanel).FirstOrDefault(r => (string)r.Tag == key);
        if (rb != null)
        {
            var group = _groups.FirstOrDefault(g => g.Contains(rb));
            if (group != null) group.IsExpanded = true;
            _selecting = true;
            rb.IsChecked = true;
            _selecting = false;
        }
        Show(key);
    }

    private void Show(string key) => Host.Content = Pages.Create(key);

    /// <summary>Ayarlar > Menü sekmesi için öğeler; "settings" gizlenemez, listede yok.</summary>
    public IEnumerable<(string Id, string Label, string Group)> MenuEntries()
        => NavGroup.Items(NavPanel).Where(r => (string)r.Tag != "settings")
            .Select(r => ((string)r.Tag, (string)r.Content, (string)(_groups.FirstOrDefault(g => g.Contains(r))?.Header.Content ?? "")));

    /// <summary>AppSettings.HiddenMenu'deki öğeleri (ve tüm öğeleri gizli grupları) gizler.</summary>
    public void ApplyMenu()
    {
        var hidden = AppSettings.HiddenMenu;
        foreach (var rb in NavGroup.Items(NavPanel))
            rb.Visibility = hidden.Contains((string)rb.Tag) ? Visibility.Collapsed : Visibility.Visible;
        foreach (var g in _groups)
            g.Header.Visibility = g.Body.Children.OfType<RadioButton>().All(r => r.Visibility != Visibility.Visible)
                ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Firma unvanını pencere başlığında ve menü başında gösterir.</summary>
    public void RefreshCompany()
    {
        var company = AppSettings.CompanyTitle;
        CompanyText.Text = company;
        Title = string.IsNullOrWhiteSpace(company) ? "BelvoRo · Ön Muhasebe" : "BelvoRo · " + company;
    }

    /// <summary>Sunucu daha yeni bir sürüm bildirince bir kez sorar ve indirme adresini açar.</summary>
    private async void OnServerChanged()
    {
        var latest = ServerClient.Latest;
        if (latest is null || !ServerClient.IsNewer(latest.Version) || latest.Version == _notifiedVersion || ServerClient.DownloadUrl is not { } url) return;
        _notifiedVersion = latest.Version;
        if (await Shell.Confirm("Yeni sürüm", $"BelvoRo {latest.Version} yayımlandı. İndirme sayfası açılsın mı?", "İndir", dangerous: false))
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
