/*
 * Builds a page with a title row, a row of radio-button tabs and a content host below them.
 * Checking a tab's button runs Show. Show creates that tab's view through its factory on first
 * use, caches it by key, places it in the host, stores the key in UserPrefs under "Tab." plus
 * prefKey and raises TabChanged. On construction the stored key is reselected if it still names a
 * tab, and otherwise the first tab is selected. Select works by checking the button, so every
 * switch goes through the Checked handler.
 */
using System.Windows;
using System.Windows.Controls;

namespace BelvoRo.UI;

/// <summary>
/// Bölüm içi yatay sekmeli sayfa: bir başlık + altında sekme çubuğu; sekmeye tıklayınca
/// görünüm değişir. Her sekme en fazla bir kez kurulur (önbelleklenir); seçili sekme
/// hatırlanır (<see cref="Services.UserPrefs"/>).
/// </summary>
public sealed class TabbedPage : UserControl
{
    /// <summary>
    /// Key identifies the tab in the cache, the button map and the stored preference; Create runs
    /// at most once per key for this page.
    /// </summary>
    public sealed record Tab(string Key, string Header, Func<FrameworkElement> Create);

    private readonly Dictionary<string, FrameworkElement> _cache = new();
    private readonly Dictionary<string, RadioButton> _buttons = new();
    private readonly ContentControl _host = new() { Focusable = false };
    private readonly Tab[] _tabs;
    private readonly string _prefKey;
    private readonly DockPanel _headerRight = new();

    public TabbedPage(string title, string? subtitle, string prefKey, params Tab[] tabs)
    {
        _tabs = tabs;
        _prefKey = prefKey;
        var outer = new DockPanel { Margin = new Thickness(28, 24, 28, 20) };

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(head, Dock.Top);
        // _headerRight is added to the row before the titles, because a DockPanel's last child
        // fills the remaining space, leaving the right slot for custom controls.
        DockPanel.SetDock(_headerRight, Dock.Right);
        _headerRight.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(_headerRight);
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = title, Style = Shell.Res<Style>("PageTitle") });
        if (subtitle != null)
            titles.Children.Add(Dialogs.Text(subtitle, 12.5, "TextMutedBrush"));
        head.Children.Add(titles);
        outer.Children.Add(head);

        var bar = new WrapPanel();
        // Appending this instance's hash code keeps two pages that share a prefKey from normally
        // landing in one radio group, where checking a tab on one page would uncheck the other
        // page's tab.
        var group = "Tabs." + prefKey + "." + GetHashCode();
        foreach (var t in tabs)
        {
            var rb = new RadioButton { Content = t.Header, Style = Shell.Res<Style>("PageTab"), GroupName = group };
            // Checked fires only when a button becomes checked, so unchecking the previous tab
            // triggers nothing.
            rb.Checked += (_, _) => Show(t);
            _buttons[t.Key] = rb;
            bar.Children.Add(rb);
        }
        var barBorder = new Border
        {
            Child = bar,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 0, 0, 4)
        };
        // A resource reference lets the border colour follow a palette swap without rebuilding the
        // page.
        barBorder.SetResourceReference(Border.BorderBrushProperty, "SubtleBrush");
        DockPanel.SetDock(barBorder, Dock.Top);
        outer.Children.Add(barBorder);

        // The host is added last so that it fills the space under the header and the tab bar.
        outer.Children.Add(_host);
        Content = outer;

        var last = Services.UserPrefs.Get("Tab." + prefKey);
        // This runs Show during construction, so the view is created and the preference written
        // before any TabChanged subscriber can attach.
        Select(tabs.Any(t => t.Key == last) ? last : tabs[0].Key);
    }

    /// <summary>Başlık satırının sağ ucundaki özel denetim; null verilince boş kalır.</summary>
    public FrameworkElement? HeaderRight
    {
        set
        {
            _headerRight.Children.Clear();
            if (value != null) _headerRight.Children.Add(value);
        }
    }

    /// <summary>Seçili sekmenin anahtarı.</summary>
    public string? Current { get; private set; }
    public event Action<string>? TabChanged;

    public void Select(string key)
    {
        if (_buttons.TryGetValue(key, out var rb))
        {
            // Setting IsChecked to true on an already checked button raises no Checked event, so
            // Show is called directly to still refresh the view and raise TabChanged. An unknown
            // key is ignored.
            if (rb.IsChecked == true)
                Show(_tabs.First(t => t.Key == key));
            else
                rb.IsChecked = true;
        }
    }

    private void Show(Tab t)
    {
        // The cache keeps each view alive after it is shown, so its state survives switching away
        // and back.
        if (!_cache.TryGetValue(t.Key, out var content))
            _cache[t.Key] = content = t.Create();
        _host.Content = content;
        Current = t.Key;
        Services.UserPrefs.Set("Tab." + _prefKey, t.Key);
        TabChanged?.Invoke(t.Key);
    }
}
