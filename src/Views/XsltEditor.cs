/*
 * Builds the XSLT template editing dialog: a form header for name, kind and default flag, a code
 * box, and a live HTML preview rendered from built-in sample invoice data. A shared build action
 * checks the code text, transforms the sample UBL through it and reports the outcome on a status
 * line. It runs on load, on F5, on the preview button and after a file is loaded. The template's
 * Content is written back from the code box only in the dialog's save step, after both form and
 * XSLT validation have passed.
 */
namespace BelvoRo.Views;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.UI;
using Microsoft.Win32;

/// <summary>
/// Fatura görsel şablonu (XSLT) editörü: UBL-TR 1.2 fatura XML'i XSLT ile HTML'e dönüştürülür.
/// Solda XSL kod editörü, sağda canlı önizleme (örnek veri ile dönüştürüp WebBrowser'da gösterir).
/// </summary>
public static class XsltEditor
{
    public static Task<bool> ShowAsync(XsltTemplate t)
    {
        var f = new FormBuilder(t)
            .Text("Şablon adı", nameof(t.Name), 2, true)
            .Combo("Tür", nameof(t.Kind), new[] { new Option(0, "e-Fatura"), new Option(1, "e-Arşiv"), new Option(2, "e-İrsaliye") })
            .Switch("Bu tür için varsayılan", nameof(t.IsDefault), span: 1);
        var head = f.Build(4);

        // The code box is not bound to the template, so edits stay local until save copies them
        // into Content.
        var code = new TextBox { Text = t.Content, AcceptsReturn = true, AcceptsTab = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Top, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, TextWrapping = TextWrapping.NoWrap };
        var status = Dialogs.Text("", 12, "TextMutedBrush");
        status.TextWrapping = TextWrapping.Wrap;
        var browser = new WebBrowser();

        // On a validation error it returns before navigating, so the last good preview stays
        // visible. A transform exception is caught and only changes the status line.
        Action build = () =>
        {
            var err = XsltService.Validate(code.Text);
            if (err != null) { status.Text = "Hata: " + err; status.SetResourceReference(TextBlock.ForegroundProperty, "DestructiveTextBrush"); return; }
            try { browser.NavigateToString(XsltService.Transform(XsltService.SampleUbl(), code.Text)); status.Text = "Önizleme güncellendi (örnek fatura verisi)"; status.SetResourceReference(TextBlock.ForegroundProperty, "SuccessTextBrush"); }
            catch (Exception ex) { status.Text = "Dönüştürme hatası: " + ex.Message; status.SetResourceReference(TextBlock.ForegroundProperty, "DestructiveTextBrush"); }
        };

        var load = new Button { Content = "Dosyadan Yükle", Margin = new Thickness(0, 0, 8, 0) };
        load.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog { Filter = "XSLT|*.xslt;*.xsl|Tüm dosyalar|*.*" };
            // A cancelled dialog leaves the editor unchanged. A chosen file replaces the whole
            // text and rebuilds the preview.
            if (dlg.ShowDialog() == true) { code.Text = File.ReadAllText(dlg.FileName); build(); }
        };
        var save = new Button { Content = "Dışa Aktar", Margin = new Thickness(0, 0, 8, 0) };
        save.Click += (_, _) =>
        {
            // Exports the current editor text, which may differ from the saved Content.
            var dlg = new SaveFileDialog { FileName = t.Name + ".xslt", Filter = "XSLT|*.xslt" };
            if (dlg.ShowDialog() == true) { File.WriteAllText(dlg.FileName, code.Text); Shell.Toast("Dışa aktarıldı", Shell.Kind.Success); }
        };
        var preview = new Button { Content = "Önizle (F5)" };
        preview.Click += (_, _) => build();

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(load); bar.Children.Add(save); bar.Children.Add(preview);

        // The height follows the window with a floor of 360: a 900-pixel window gives 540, and a
        // 600-pixel window gives 360.
        var grid = new Grid { Height = Math.Max(360, Shell.Window.ActualHeight - 360) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(code);
        var previewBorder = new Border { CornerRadius = new CornerRadius(8), Background = System.Windows.Media.Brushes.White, ClipToBounds = true, Child = browser };
        Grid.SetColumn(previewBorder, 2);
        grid.Children.Add(previewBorder);

        var body = new StackPanel { Children = { head, bar, grid, status } };
        // PreviewKeyDown tunnels down from the panel, so F5 is caught even while the code box has
        // focus. Marking it handled stops the key from going further.
        body.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.F5) { build(); e.Handled = true; } };
        body.Loaded += (_, _) => build();

        // The title is "new template" while Id is 0. In validate, a form error takes precedence
        // over an XSLT error.
        return Dialogs.EditAsync(t.Id == 0 ? "Yeni XSLT Şablonu" : t.Name, body,
            validate: () => f.Validate() ?? XsltService.Validate(code.Text),
            save: () => { t.Content = code.Text; Repo.Save(t); Shell.Toast("Şablon kaydedildi", Shell.Kind.Success); },
            width: 1400, subtitle: "UBL-TR 1.2 fatura XML'ini HTML'e dönüştüren XSLT 1.0 şablonu");
    }
}
