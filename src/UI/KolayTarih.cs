/*
 * A WPF control for picking a date range. A trigger button opens a popup with a list of preset
 * ranges and an optional side panel of two date boxes for a custom range. The chosen preset, plus
 * the custom start and end dates, is the only state. Every change goes through SetPreset or
 * SetCustom, which refresh the trigger text and raise RangeChanged unless told not to. Preset
 * ranges are recomputed from today's date each time From or To is read. While the popup is open,
 * handlers on the host window close it on an outside click, on deactivation, or when the window
 * moves or is resized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using static BelvoRo.UI.Dialogs;
using static BelvoRo.UI.Shell;

namespace BelvoRo.UI;

/// <summary>
/// Kolay Tarih — tarih aralığı seçici. Tetikleyici bir düğme (tıklama, F4, Aşağı ok veya Alt+Aşağı ok)
/// ile açılan Popup olarak çalışır:
///   Seviye 1: Bugün, Dün, Bu hafta, Geçen hafta, Bu ay, Geçen ay, Son 1 ay, Son 3 ay, Son 6 ay,
///             Bu yıl, Son 1 yıl, Özel.
///   Seviye 2: Özel seçilince yandan tarih kutuları açılır — «Uygula» aralığı kurar.
///
/// <see cref="RangeChanged"/> seçim her değiştiğinde yansır; <see cref="From"/> / <see cref="To"/>
/// seçili aralığı verir.
/// </summary>
public sealed class KolayTarih : UserControl
{
    private const string CalendarIcon = "M19,19H5V8H19M16,1V3H8V1H6V3H5C3.89,3 3,3.89 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V5C21,3.89 20.1,3 19,3H18V1M17,12H12V17H17V12Z";
    private const string ChevronIcon = "M7.41,8.58L12,13.17L16.59,8.58L18,10L12,16L6,10L7.41,8.58Z";
    private static readonly CultureInfo Tr = new CultureInfo("tr-TR");

    private readonly Button _box;
    private readonly TextBlock _name;
    private readonly TextBlock _range;
    private readonly Popup _popup;
    private readonly StackPanel _list = new StackPanel { Width = 168 };
    private readonly Border _customPanel;
    private readonly DatePicker _customFrom = new DatePicker { Width = 170 };
    private readonly DatePicker _customTo = new DatePicker { Width = 170 };
    private readonly Dictionary<KolayTarihPreset, Button> _items = new();
    private DateTime _from = DateTime.Today;
    private DateTime _to = DateTime.Today;
    private Window? _hookedWindow;

    /// <summary>
    /// The initial preset is assigned directly rather than through SetPreset, so construction never
    /// raises RangeChanged. If Ozel is passed here, the custom range stays at today to today from
    /// the field initialisers.
    /// </summary>
    public KolayTarih(KolayTarihPreset preset = KolayTarihPreset.BuAy)
    {
        // tetikleyici: ikon · ad · ayraç · aralık · ok
        _name = Text("", 13, "TextPrimaryBrush", FontWeights.SemiBold);
        _range = Text("", 13, "TextMutedBrush");
        var calIcon = Icon(CalendarIcon, 14, "TextMutedBrush");
        calIcon.Margin = new Thickness(0, 0, 8, 0);
        var chevron = Icon(ChevronIcon, 12, "TextMutedBrush");
        chevron.Margin = new Thickness(10, 0, 0, 0);
        var sep = Text("·", 13, "TextFaintBrush");
        sep.Margin = new Thickness(6, 0, 6, 0);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { calIcon, _name, sep, _range, chevron },
        };
        // The cast holds because every child added above is a FrameworkElement, either a TextBlock
        // or the element returned by Icon.
        foreach (FrameworkElement el in content.Children) el.VerticalAlignment = VerticalAlignment.Center;

        _box = new Button
        {
            Style = Res<Style>("KolayTarihBox"),
            Content = content,
            ToolTip = "Tarih aralığı (Alt+↓)",
        };
        AutomationProperties.SetName(_box, "Kolay Tarih");
        // One click handler toggles the popup. A second click on the trigger closes the popup
        // instead of calling Open, which would return early.
        _box.Click += (_, _) =>
        {
            if (_popup.IsOpen) { Close(); return; }
            Open();
        };
        _box.PreviewKeyDown += (_, e) =>
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            // Without this step Alt+Down would never match.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Down opens the popup with Alt or with no modifier at all. Ctrl+Down and Shift+Down
            // fall through unhandled.
            if (key == Key.F4 || (key == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
                || (key == Key.Down && Keyboard.Modifiers == ModifierKeys.None))
            {
                Open();
                e.Handled = true;
            }
        };

        // seviye 1: kısayollar
        foreach (var p in Enum.GetValues<KolayTarihPreset>())
        {
            var btn = new Button
            {
                Content = PresetName(p),
                Style = Res<Style>("KolayTarihItem"),
            };
            AutomationProperties.SetName(btn, PresetName(p));
            btn.Click += (_, _) =>
            {
                // Clicking Özel does not change the selection. It only reveals the date boxes, and
                // the range is set later by the Apply button.
                if (p == KolayTarihPreset.Ozel) { ShowCustom(); return; }
                SetPreset(p);
                Close();
            };
            _items[p] = btn;
            // The separator is added just before the Özel button, wherever that value falls in the
            // enum order, so it always divides Özel from the presets.
            if (p == KolayTarihPreset.Ozel)
            {
                // kısayollar ile özel aralık arasına ince çizgi
                var line = new Border
                {
                    Height = 1,
                    Margin = new Thickness(6, 4, 6, 4),
                };
                line.SetResourceReference(Border.BackgroundProperty, "SubtleBrush");
                _list.Children.Add(line);
            }
            _list.Children.Add(btn);
        }

        // seviye 2: özel aralık kutuları
        var custom = new StackPanel { Margin = new Thickness(14, 6, 8, 6) };
        custom.Children.Add(new TextBlock
        {
            Text = "Özel aralık",
            Style = Res<Style>("SectionTitle"),
        });
        custom.Children.Add(new TextBlock { Text = "Başlangıç", Style = Res<Style>("FieldLabel") });
        custom.Children.Add(_customFrom);
        custom.Children.Add(new TextBlock
        {
            Text = "Bitiş",
            Style = Res<Style>("FieldLabel"),
            Margin = new Thickness(2, 10, 0, 4),
        });
        custom.Children.Add(_customTo);
        var apply = new Button
        {
            Content = "Uygula",
            Style = Res<Style>("PrimaryButton"),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        apply.Click += (_, _) =>
        {
            // Both boxes must hold a date. The pattern binds the non-null values, and if either is
            // missing the popup stays open after the warning.
            if (_customFrom.SelectedDate is not { } from || _customTo.SelectedDate is not { } to)
            {
                Toast("Başlangıç ve bitiş tarihini seçin", Kind.Warning);
                return;
            }
            // The dates can be entered in either order, because SetCustom swaps them when the end
            // comes first.
            SetCustom(from.Date, to.Date);
            Close();
        };
        custom.Children.Add(apply);

        _customPanel = new Border
        {
            BorderThickness = new Thickness(1, 0, 0, 0),
            Margin = new Thickness(6, 0, 0, 0),
            Child = custom,
            Visibility = Visibility.Collapsed,
        };
        _customPanel.SetResourceReference(Border.BorderBrushProperty, "SubtleBrush");

        // The list is docked left and the custom panel fills the rest. While that panel is
        // collapsed, the popup is only as wide as the list.
        var panels = new DockPanel();
        DockPanel.SetDock(_list, Dock.Left);
        panels.Children.Add(_list);
        panels.Children.Add(_customPanel);

        var popupChild = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Margin = new Thickness(0, 4, 0, 0),
            Child = panels,
        };
        popupChild.SetResourceReference(Border.BackgroundProperty, "SurfaceSolidBrush");
        popupChild.SetResourceReference(Border.BorderBrushProperty, "SubtleStrongBrush");
        popupChild.PreviewKeyDown += OnPopupKeyDown;

        // StaysOpen is true, so the popup never closes by itself. All closing goes through Close,
        // which is driven by Escape, the trigger, item clicks and the window handlers attached in
        // Hook.
        _popup = new Popup
        {
            Child = popupChild,
            PlacementTarget = _box,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
        };
        // Closed fires however the popup was shut. That makes it the one place where the trigger's
        // "open" marker is cleared and the window handlers are detached.
        _popup.Closed += (_, _) =>
        {
            _box.Tag = null;
            Unhook();
        };

        Content = new Grid { Children = { _box, _popup } };
        Focusable = false;
        // Closing on unload also runs Unhook through the Closed handler, so the window no longer
        // holds handlers of a control that has left it.
        Unloaded += (_, _) => Close();

        Preset = preset;
        UpdateText();
    }

    /// <summary>Seçili kısayol — "Bu ay", "Bu hafta" … ( <see cref="KolayTarihPreset.Ozel"/> özel aralık).</summary>
    public KolayTarihPreset Preset { get; private set; }

    /// <summary>Başlangıç (dahil). Seçime verilmiş geçerli aralığı verir; özel aralıkta seçilen.</summary>
    public DateTime From => Preset == KolayTarihPreset.Ozel ? _from : Resolve(Preset, DateTime.Today).From;

    /// <summary>Bitiş (dahil).</summary>
    public DateTime To => Preset == KolayTarihPreset.Ozel ? _to : Resolve(Preset, DateTime.Today).To;

    /// <summary>Her seçim değiştiğinde — kısayol veya özel aralık — akar.</summary>
    public event EventHandler? RangeChanged;

    /// <summary>
    /// Reflects the popup's own IsOpen flag, which only Open and Close set in this class.
    /// </summary>
    public bool IsOpen => _popup.IsOpen;

    /// <summary>Açık metin — "Bu ay · 01.04 – 30.04.2026".</summary>
    public string DisplayText => PresetName(Preset) + " · " + FormatRange(From, To);

    /// <summary>Kısayolu kurar; özel seçilirse geçerli aralık özel aralık olur.</summary>
    public void SetPreset(KolayTarihPreset preset, bool raise = true)
    {
        // The Ozel branch reads From and To while the old preset is still in force. This freezes
        // the currently resolved range into the custom dates, so switching to Ozel changes only
        // the label.
        if (preset == KolayTarihPreset.Ozel) { SetCustom(From, To, raise); return; }
        Preset = preset;
        UpdateText();
        if (raise) RangeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Özel aralık kurar — sıra kendiliğinden düzeltilir (bitiş başlangıçtan önceyse).</summary>
    public void SetCustom(DateTime from, DateTime to, bool raise = true)
    {
        from = from.Date;
        to = to.Date;
        // Dates are reduced to midnight before comparing. A reversed pair is swapped with a tuple,
        // so _from is never after _to.
        if (to < from) (from, to) = (to, from);
        Preset = KolayTarihPreset.Ozel;
        _from = from;
        _to = to;
        UpdateText();
        if (raise) RangeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Kısayol, veya özele <c>Ozel|yyyy-MM-dd|yyyy-MM-dd</c>.</summary>
    public string ToPref() =>
        Preset == KolayTarihPreset.Ozel ? $"Ozel|{_from:yyyy-MM-dd}|{_to:yyyy-MM-dd}" : Preset.ToString();

    /// <summary>Kaydedilmiş tercihi geri kurar.</summary>
    public bool FromPref(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var p = value.Split('|');
        // Enum.TryParse also accepts numeric text and comma-joined names. IsDefined rejects values
        // that are not single defined members, such as "99".
        if (!Enum.TryParse<KolayTarihPreset>(p[0], out var preset) || !Enum.IsDefined(preset)) return false;
        // Preferences are restored with raise: false, so loading a saved value does not fire
        // RangeChanged.
        if (preset != KolayTarihPreset.Ozel) { SetPreset(preset, raise: false); return true; }
        // A custom preference needs exactly three parts with both dates in yyyy-MM-dd. Anything
        // else returns false and leaves the current selection untouched.
        if (p.Length == 3 && DateTime.TryParseExact(p[1], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            && DateTime.TryParseExact(p[2], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
        {
            SetCustom(from, to, raise: false);
            return true;
        }
        return false;
    }

    /// <summary>Kısayolun tarih aralığı (her ikisi de dahil) — <c>today</c> parametre olarak verilir.</summary>
    public static (DateTime From, DateTime To) Resolve(KolayTarihPreset preset, DateTime today)
    {
        today = today.Date;
        // This maps DayOfWeek, where Sunday is 0, onto a Monday-first index. On a Sunday it gives
        // (0 + 6) % 7 = 6, so monday is six days back. On a Monday it gives (1 + 6) % 7 = 0, so
        // monday is today.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));          // Pzt = 0 … Paz = 6
        var monthStart = new DateTime(today.Year, today.Month, 1);
        // AddMonths clamps to the shorter month. On the 31st after a 30-day month, Son1Ay goes
        // back to the 30th and adds a day, so the range starts on the 1st of the current month.
        // BuAy ends one day before the next month's first day, which is always the month's last
        // day.
        return preset switch
        {
            KolayTarihPreset.Bugun => (today, today),
            KolayTarihPreset.Dun => (today.AddDays(-1), today.AddDays(-1)),
            KolayTarihPreset.BuHafta => (monday, monday.AddDays(6)),
            KolayTarihPreset.GecenHafta => (monday.AddDays(-7), monday.AddDays(-1)),
            KolayTarihPreset.BuAy => (monthStart, monthStart.AddMonths(1).AddDays(-1)),
            KolayTarihPreset.GecenAy => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            KolayTarihPreset.Son1Ay => (today.AddMonths(-1).AddDays(1), today),
            KolayTarihPreset.Son3Ay => (today.AddMonths(-3).AddDays(1), today),
            KolayTarihPreset.Son6Ay => (today.AddMonths(-6).AddDays(1), today),
            KolayTarihPreset.BuYil => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
            KolayTarihPreset.Son1Yil => (today.AddYears(-1).AddDays(1), today),
            _ => (today, today),
        };
    }

    /// <summary>
    /// The fallback name "Özel" covers Ozel and any undefined value alike.
    /// </summary>
    public static string PresetName(KolayTarihPreset preset) => preset switch
    {
        KolayTarihPreset.Bugun => "Bugün",
        KolayTarihPreset.Dun => "Dün",
        KolayTarihPreset.BuHafta => "Bu hafta",
        KolayTarihPreset.GecenHafta => "Geçen hafta",
        KolayTarihPreset.BuAy => "Bu ay",
        KolayTarihPreset.GecenAy => "Geçen ay",
        KolayTarihPreset.Son1Ay => "Son 1 ay",
        KolayTarihPreset.Son3Ay => "Son 3 ay",
        KolayTarihPreset.Son6Ay => "Son 6 ay",
        KolayTarihPreset.BuYil => "Bu yıl",
        KolayTarihPreset.Son1Yil => "Son 1 yıl",
        _ => "Özel",
    };

    /// <summary>
    /// A one-day range shows a single full date. A range spanning two years shows both years.
    /// Otherwise the start is written without its year, since the year on the end date already
    /// shows it.
    /// </summary>
    public static string FormatRange(DateTime from, DateTime to) =>
        from.Date == to.Date ? from.ToString("dd.MM.yyyy", Tr)
        : from.Year != to.Year ? from.ToString("dd.MM.yyyy", Tr) + " – " + to.ToString("dd.MM.yyyy", Tr)
        : from.ToString("dd.MM", Tr) + " – " + to.ToString("dd.MM.yyyy", Tr);

    public void Open()
    {
        if (_popup.IsOpen) return;
        // seçili kısayolu her açılışta yeniden işaretler
        foreach (var (p, btn) in _items) btn.Tag = p == Preset ? "sel" : null;
        _customPanel.Visibility = Preset == KolayTarihPreset.Ozel ? Visibility.Visible : Visibility.Collapsed;
        // The date boxes are pre-filled with the current range, so Özel starts from whatever the
        // selection resolves to now.
        _customFrom.SelectedDate = From;
        _customTo.SelectedDate = To;
        _box.Tag = "open";
        _popup.IsOpen = true;
        Hook();
        // klavyeyle seçim Popup açılınca odağı doğru taşımıyor — elle et ki
        // ok tuşları kısayollar arasında gitsin
        Dispatcher.BeginInvoke(() => _items[Preset].Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus is checked before closing because it cannot be read from the popup once it is shut.
    /// Focus returns to the trigger only when it was inside the popup, so a close caused by
    /// clicking elsewhere does not pull focus back.
    /// </summary>
    public void Close()
    {
        if (!_popup.IsOpen) return;
        var hadFocus = _popup.Child.IsKeyboardFocusWithin;
        _popup.IsOpen = false;
        if (hadFocus) _box.Focus();
    }

    /// <summary>
    /// The selection marker moves to Özel only visually. Preset stays unchanged until Apply, and
    /// the next Open restores the real marker.
    /// </summary>
    private void ShowCustom()
    {
        foreach (var (p, btn) in _items) btn.Tag = p == KolayTarihPreset.Ozel ? "sel" : null;
        _customPanel.Visibility = Visibility.Visible;
        // Focus is deferred to input priority so that it lands after the newly visible panel has
        // been laid out.
        Dispatcher.BeginInvoke(() => _customFrom.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void OnPopupKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }
        // Arrow keys are intercepted only when one of the list's buttons has focus, so the date
        // boxes keep their own arrow handling.
        if (Keyboard.FocusedElement is Button focused && _list.Children.Contains(focused) &&
            (e.Key == Key.Up || e.Key == Key.Down))
        {
            // OfType skips the separator Border, so arrow keys move from button to button. At
            // either end the index falls outside the list and focus stays put, but the key is
            // still marked handled.
            var buttons = _list.Children.OfType<Button>().ToList();
            var idx = buttons.IndexOf(focused) + (e.Key == Key.Down ? 1 : -1);
            if (idx >= 0 && idx < buttons.Count) buttons[idx].Focus();
            e.Handled = true;
        }
    }

    // ─── Pencere olayları ──────────────────────────────────────────────
    private void Hook()
    {
        // If the control is not hosted in a window, nothing is hooked. The popup then closes only
        // through the trigger, Escape or a selection.
        _hookedWindow = System.Windows.Window.GetWindow(this);
        if (_hookedWindow == null) return;
        _hookedWindow.PreviewMouseDown += OnWindowMouseDown;
        _hookedWindow.Deactivated += OnWindowDeactivated;
        // Moving or resizing the window goes to the same handler as deactivation, so any of these
        // closes the popup.
        _hookedWindow.LocationChanged += OnWindowDeactivated;
        _hookedWindow.SizeChanged += OnWindowDeactivated;
    }

    private void Unhook()
    {
        if (_hookedWindow == null) return;
        _hookedWindow.PreviewMouseDown -= OnWindowMouseDown;
        _hookedWindow.Deactivated -= OnWindowDeactivated;
        _hookedWindow.LocationChanged -= OnWindowDeactivated;
        _hookedWindow.SizeChanged -= OnWindowDeactivated;
        _hookedWindow = null;
    }

    /// <summary>Pencerede tetikleyici dışında bir yere tıklanınca Popup kapanır.</summary>
    private void OnWindowMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // A click on the trigger is left to its own Click handler, which toggles the popup. If
        // this handler closed it first, that click would open it again at once. A click inside
        // the popup (or a date box's calendar opened from it) reaches the window too, and is left
        // to the popup's own controls.
        if (_popup.Child.IsMouseOver || e.OriginalSource is DependencyObject src && IsInside(src, _box)) return;
        Close();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e) => Close();

    private static bool IsInside(DependencyObject d, DependencyObject ancestor)
    {
        // Visuals are walked through their visual parent. Other elements, such as text content
        // elements that can be the original source of a click, are walked through their logical
        // parent, so a click on such an element inside the trigger still counts as inside.
        for (var cur = d; cur != null;
             cur = cur is Visual || cur is System.Windows.Media.Media3D.Visual3D
                 ? VisualTreeHelper.GetParent(cur)
                 : LogicalTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// The trigger text is computed when this runs. A preset range is refreshed only on the next
    /// SetPreset, SetCustom or FromPref, even though From and To follow today's date on every read.
    /// </summary>
    private void UpdateText()
    {
        _name.Text = PresetName(Preset);
        _range.Text = FormatRange(From, To);
    }
}
