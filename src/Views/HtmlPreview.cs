/*
 * Shows an HTML document in an embedded WebBrowser inside a shell dialog, with buttons to open it
 * in the default browser or save a copy. The HTML is first written to a file under the temp
 * folder's BelvoRo directory, and both buttons work from that file. The embedded view renders the
 * string directly instead.
 */
using System.IO;
using System.Threading.Tasks;
using BelvoRo.UI;

namespace BelvoRo.Views;

public static class HtmlPreview
{
    /// <summary>HTML dokümanı (ör. e-Arşiv / e-Fatura önizleme) uygulama içi gömülü tarayıcıda gösterir.</summary>
    public static Task ShowAsync(string title, string html, string fileName)
    {
        // Calling again with the same fileName overwrites the earlier temp file, and the directory
        // is created on first use.
        var path = Path.Combine(Path.GetTempPath(), "BelvoRo", fileName + ".html");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, html);

        var browser = new System.Windows.Controls.WebBrowser();
        browser.NavigateToString(html);
        var frame = new System.Windows.Controls.Border
        {
            Margin = new System.Windows.Thickness(24, 0, 24, 0),
            CornerRadius = new System.Windows.CornerRadius(8),
            Background = System.Windows.Media.Brushes.White,
            Child = browser,
            ClipToBounds = true,
        };

        var print = new System.Windows.Controls.Button { Content = "Tarayıcıda Aç / Yazdır", Style = Shell.Res<System.Windows.Style>("PrimaryButton") };
        // Opens the temp file through the shell, so whatever program handles .html shows it and
        // can print it.
        print.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        var save = new System.Windows.Controls.Button { Content = "HTML Kaydet", Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        save.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { FileName = fileName + ".html", Filter = "HTML|*.html" };
            // Copies the temp file over any existing target and shows the toast only when the
            // dialog was confirmed.
            if (dlg.ShowDialog() == true) { File.Copy(path, dlg.FileName, true); Shell.Toast("Kaydedildi", Shell.Kind.Success); }
        };
        var bar = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(24, 14, 24, 18),
        };
        bar.Children.Add(save);
        bar.Children.Add(print);

        var panel = new System.Windows.Controls.DockPanel();
        // The bar is docked at the bottom and added first, so the frame, added last, fills the
        // remaining space.
        System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(bar);
        panel.Children.Add(frame);
        // The dialog is 980 wide, and its height is 60 less than the main window's current height.
        return Shell.ShowAsync(panel, title, 980, Shell.Window.ActualHeight - 60);
    }
}
