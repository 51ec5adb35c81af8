using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BelvoRo.Services;

namespace BelvoRo.UI;

/// <summary>
/// Sol <c>NavPanel</c> üzerinde "akordeon" davranışı kuran yardımcı sınıf.
/// XAML'da <c>Uid="group:&lt;Key&gt;"</c> ile işaretli <c>ToggleButton</c> başlıklar
/// toplanır ve her başlığın hemen altındaki <c>Panel</c> (gövde) ScaleY+Opacity
/// animasyonuyla aç/kapa edilir. Kullanıcı tercihi <c>UserPrefs</c> üzerinden
/// kalıcılaştırılır — yeniden açılışta son durum korunur.
/// </summary>
public sealed class NavGroup
{
    private const string Prefix = "group:";
    private static readonly Duration AnimDuration = new(TimeSpan.FromMilliseconds(160));

    public ToggleButton Header { get; }
    public Panel Body { get; }
    public string Key { get; }

    private readonly ScaleTransform _scale = new(1, 1);

    private NavGroup(ToggleButton header, Panel body)
    {
        Header = header; Body = body;
        // Key is the Uid without the prefix, e.g. "group:Sales" gives "Sales", which is stored as
        // the preference "Nav.Group.Sales".
        Key = header.Uid[Prefix.Length..];
        // LayoutTransform olarak ScaleY uygula; ScaleTransform(1, 0) gövdenin
        // Y eksenini sıfırlar ve aç/kapa animasyonu yerleşime yansır.
        Body.LayoutTransform = _scale;

        // Groups with no saved preference start open.
        bool open = UserPrefs.GetBool("Nav.Group." + Key, true);
        // Header.IsChecked'ı olaylar bağlanmadan ÖNCE ayarla — böylece
        // başlangıç ataması tercih kaydını tetiklemez.
        Header.IsChecked = open;
        // The initial state is applied without animation so the panel does not animate at startup.
        Apply(open, animate: false);

        // ToggleButton olayları kullanıcı-tıklama + programatik değişim ikisini de yayar.
        Header.Checked   += (_, _) => { Apply(true,  animate: true); UserPrefs.SetBool("Nav.Group." + Key, true);  };
        Header.Unchecked += (_, _) => { Apply(false, animate: true); UserPrefs.SetBool("Nav.Group." + Key, false); };
    }

    public bool IsExpanded
    {
        get => Header.IsChecked == true;
        // Setting this raises Checked or Unchecked, so the change is animated and saved like a
        // click.
        set => Header.IsChecked = value;
    }

    /// <summary>
    /// NavPanel altındaki tüm child'ları tarar, <c>Uid="group:..."</c> ile
    /// işaretli <c>ToggleButton</c>'lar ile sıradaki <c>Panel</c>'i eşleştirip
    /// <see cref="NavGroup"/> nesneleri döndürür.
    /// </summary>
    public static List<NavGroup> WireAll(Panel navPanel)
    {
        var result = new List<NavGroup>();
        var children = navPanel.Children.Cast<UIElement>().ToList();
        // The loop stops one before the end because a header needs a following sibling. A header
        // as the last child is skipped, and an empty panel yields an empty list.
        for (int i = 0; i < children.Count - 1; i++)
        {
            if (children[i] is ToggleButton tb && tb.Uid.StartsWith(Prefix)
                && children[i + 1] is Panel body)
            {
                result.Add(new NavGroup(tb, body));
            }
        }
        return result;
    }

    /// <summary>
    /// Bir <c>NavPanel</c> altındaki tüm <c>RadioButton</c> öğelerini —
    /// hem doğrudan hem de grup gövdelerinde iç içe olanları — döndürür.
    /// </summary>
    public static IEnumerable<RadioButton> Items(Panel navPanel)
    {
        foreach (UIElement child in navPanel.Children)
        {
            // The method recurses into every nested Panel, not only group bodies, and returns
            // RadioButtons in visual order.
            if (child is RadioButton rb) yield return rb;
            else if (child is Panel p)
                foreach (var nested in Items(p)) yield return nested;
        }
    }

    /// <summary>
    /// Dar (rail) moda geçişte grubu düzenler: başlığı gizler ve gövdeyi
    /// her zaman açık tutar. Geniş mod tekrar geldiğinde kullanıcı
    /// tercihine göre <see cref="Apply"/> ile akordeon davranışı geri
    /// yüklenir.
    /// </summary>
    public void SetRail(bool rail)
    {
        Header.Visibility = rail ? Visibility.Collapsed : Visibility.Visible;
        if (rail)
        {
            // Running animations must be cleared with null first; otherwise the animated value
            // overrides the local value set next.
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _scale.ScaleY = 1;
            Body.BeginAnimation(UIElement.OpacityProperty, null);
            Body.Opacity  = 1;
            Body.Visibility = Visibility.Visible;
        }
        else
        {
            // Başlık tekrar görünür — kullanıcının tercih ettiği açık/kapalı
            // durumu otorite olarak al.
            Apply(IsExpanded, animate: false);
        }
    }

    /// <summary>
    /// Verilen RadioButton bu grubun Body panelinin doğrudan çocuğu mu?
    /// </summary>
    public bool Contains(RadioButton rb) => Body.Children.Contains(rb);

    // ---- private ------------------------------------------------------
    private void Apply(bool open, bool animate)
    {
        if (!animate)
        {
            // The in-flight animation is removed first so the local ScaleY and Opacity values take
            // effect.
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _scale.ScaleY = open ? 1 : 0;
            Body.BeginAnimation(UIElement.OpacityProperty, null);
            Body.Opacity    = open ? 1 : 0;
            Body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        // Açılırken ScaleY'yi 0→1 animasyonla büyüt; aynı anda Opacity 0→1.
        // Kapanırken ScaleY 1→0 (alttan yukarı toparlanma hissi) ve sonunda Visibility=Collapsed.
        Body.Visibility = Visibility.Visible;
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var sAnim  = new DoubleAnimation(open ? 1 : 0, AnimDuration) { EasingFunction = easing };
        // If the group is reopened before the close animation finishes, this check keeps the body
        // visible.
        if (!open)
            sAnim.Completed += (_, _) =>
            {
                // toggle hâlâ kapalıysa Visibility sustur
                if (Header.IsChecked != true) Body.Visibility = Visibility.Collapsed;
            };

        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, sAnim);
        Body.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(open ? 1 : 0, AnimDuration) { EasingFunction = easing });
    }
}
