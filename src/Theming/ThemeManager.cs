using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BelvoRo.Theming;

public static class ThemeManager
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>Aktif tema koyu mu.</summary>
    public static bool IsDark { get; private set; } = true;

    public static void Apply(bool dark)
    {
        // Palet ResourceDictionary'si (Brushes.Dark/Light) birleştirilmiş sözlüklerin ilkidir.
        Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(dark ? "/Theming/Brushes.Dark.xaml" : "/Theming/Brushes.Light.xaml", UriKind.Relative)
        };
        // Set before the loop because ApplyTitleBar reads IsDark.
        IsDark = dark;
        foreach (Window w in Application.Current.Windows)
            ApplyTitleBar(w);
    }

    /// <summary>
    /// Pencere başlık çubuğunu aktif temaya göre boyar (DWM): koyu modda koyu zemin;
    /// açık modda beyaz zemin.
    /// </summary>
    public static void ApplyTitleBar(Window w)
    {
        var hwnd = new WindowInteropHelper(w).Handle;
        // Windows not yet shown have no handle; they need ApplyTitleBar again once their handle
        // exists.
        if (hwnd == IntPtr.Zero) return;
        // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE.
        var dark = IsDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));
        // 35 = DWMWA_CAPTION_COLOR (COLORREF, B<<16|G<<8|R).
        int caption = IsDark ? 0x1A0C0B : 0xFFFFFF;
        DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int));
    }
}
