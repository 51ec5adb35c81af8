/*
 * Declares WPF attached properties for styles and templates to read: placeholder text, a hover
 * brush, a corner radius, and active and empty flags. Each property is registered on Ux and paired
 * with static Get and Set accessors named as XAML expects, so any element can set it as Ux.Name.
 * The class only stores the values; any visual effect comes from styles or triggers that read
 * them.
 */
using System.Windows;
using System.Windows.Media;

namespace BelvoRo.UI;

/// <summary>
/// Arayüz ekleri — eklenti özellikleri: placeholder metni, öğelerin hover rengi,
/// köşe yuvarlaklığı, etkin ve boş durum işaretleri.
/// </summary>
public static class Ux
{
    // ---------- Placeholder ----------
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Ux),
            new FrameworkPropertyMetadata(string.Empty));
    /// <summary>
    /// The default is string.Empty, so an unset element returns "" rather than null.
    /// </summary>
    public static string GetPlaceholder(DependencyObject d) => (string)d.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject d, string value) => d.SetValue(PlaceholderProperty, value);

    // ---------- Hover (öğe üzerindeyken zemin tonu) ----------
    public static readonly DependencyProperty HoverBrushProperty =
        DependencyProperty.RegisterAttached("HoverBrush", typeof(Brush), typeof(Ux), new FrameworkPropertyMetadata(null));
    /// <summary>
    /// The default is null, meaning no hover tint until a brush is set.
    /// </summary>
    public static Brush? GetHoverBrush(DependencyObject d) => (Brush?)d.GetValue(HoverBrushProperty);
    public static void SetHoverBrush(DependencyObject d, Brush? value) => d.SetValue(HoverBrushProperty, value);

    // ---------- Köşe yuvarlaklığı ----------
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(Ux),
            new FrameworkPropertyMetadata(new CornerRadius(14)));
    /// <summary>
    /// The default CornerRadius(14) rounds all four corners by 14 unless an element overrides it.
    /// </summary>
    public static CornerRadius GetCornerRadius(DependencyObject d) => (CornerRadius)d.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject d, CornerRadius value) => d.SetValue(CornerRadiusProperty, value);

    // ---------- Etkin durum ----------
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.RegisterAttached("IsActive", typeof(bool), typeof(Ux), new FrameworkPropertyMetadata(false));
    /// <summary>
    /// The default is false, so an element is inactive until this is set.
    /// </summary>
    public static bool GetIsActive(DependencyObject d) => (bool)d.GetValue(IsActiveProperty);
    public static void SetIsActive(DependencyObject d, bool value) => d.SetValue(IsActiveProperty, value);

    // ---------- Boş durum ----------
    public static readonly DependencyProperty IsEmptyProperty =
        DependencyProperty.RegisterAttached("IsEmpty", typeof(bool), typeof(Ux), new FrameworkPropertyMetadata(true));
    /// <summary>
    /// The default is true, so an element counts as empty until its code sets this to false.
    /// </summary>
    public static bool GetIsEmpty(DependencyObject d) => (bool)d.GetValue(IsEmptyProperty);
    public static void SetIsEmpty(DependencyObject d, bool value) => d.SetValue(IsEmptyProperty, value);
}
