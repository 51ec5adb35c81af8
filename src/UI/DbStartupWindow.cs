/*
 * Decides which database file the program opens at start-up and, when none is usable, shows a
 * frameless modal dialog to retry, browse for an existing file, create a new one at Db.DefaultPath
 * or quit. Resolve loops: it reads the configured path, returns it or Db.DefaultPath when that
 * file exists, and otherwise shows the window and reads back its Retry and ChosenPath. The
 * constructor builds the whole visual tree in code and switches text, colours and the default
 * option on whether a configured path was missing. AddCard and Glyph are shared builders whose
 * colours come from theme resource keys. Every handler that closes the window first sets at most
 * one of the two result properties.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using BelvoRo.Data;
using Path = System.Windows.Shapes.Path;

namespace BelvoRo.UI;

/// <summary>
/// Shown at start-up when the configured / default database can't be opened - the usual
/// causes are a network share that's down, no network at all, or no database created yet.
/// Rather than crash out we offer the way out: retry, point at another database
/// on the network, or start a fresh one here. Frameless, drawn by code, with rounded corners.
/// </summary>
public sealed class DbStartupWindow : Window
{
    /// <summary>
    /// Path-markup strings handed to Geometry.Parse in Glyph; Stretch.Uniform scales each one to
    /// whatever square size the caller asks for.
    /// </summary>
    const string DbIcon = "M12,3C7.58,3 4,4.79 4,7C4,9.21 7.58,11 12,11C16.42,11 20,9.21 20,7C20,4.79 16.42,3 12,3M4,9V12C4,14.21 7.58,16 12,16C16.42,16 20,14.21 20,12V9C20,11.21 16.42,13 12,13C7.58,13 4,11.21 4,9M4,14V17C4,19.21 7.58,21 12,21C16.42,21 20,19.21 20,17V14C20,16.21 16.42,18 12,18C7.58,18 4,16.21 4,14Z",
        RetryIcon = "M17.65,6.35C16.2,4.9 14.21,4 12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20C15.73,20 18.84,17.45 19.73,14H17.65C16.83,16.33 14.61,18 12,18A6,6 0 0,1 6,12A6,6 0 0,1 12,6C13.66,6 15.14,6.69 16.22,7.78L13,11H20V4L17.65,6.35Z",
        FolderIcon = "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z",
        PlusIcon = "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z",
        ChevronIcon = "M8.59,16.58L13.17,12L8.59,7.41L10,6L16,12L10,18L8.59,16.58Z",
        CloseIcon = "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z",
        AlertIcon = "M13,14H11V9H13M13,18H11V16H13M1,21H23L12,2L1,21Z";

    /// <summary>null = quit the app</summary>
    public string? ChosenPath { get; private set; }

    /// <summary>true = the user asked us to try the original path again</summary>
    public bool Retry { get; private set; }

    /// <summary>
    /// Resolve the database before anything else gets a chance to open one. Null means the
    /// user chose to exit. A configured path is used only while it's reachable; there's no
    /// silent fallback to the default.
    /// </summary>
    public static string? Resolve()
    {
        // Loops until it gets a usable path, a chosen path or a quit. Each pass re-reads the
        // config, so a Retry also picks up a share that has come back.
        for (;;)
        {
            var configured = DbConfig.Load();
            // A configured path shuts out the default. If it is set but missing, the default is
            // never checked and the dialog opens in its unreachable mode.
            if (configured is not null && File.Exists(configured)) return configured;
            // With nothing configured, an existing file at Db.DefaultPath is used as it is and
            // nothing is written to the config.
            if (configured is null && File.Exists(Db.DefaultPath)) return Db.DefaultPath;

            // The configured value picks the window's mode: non-null (set but missing) means
            // unreachable, null means first run.
            var win = new DbStartupWindow(configured);
            // ShowDialog blocks until the window closes. Closing by another route, such as Alt+F4,
            // leaves Retry false and ChosenPath null, which counts as quit.
            win.ShowDialog();
            // Retry is checked before anything else, so a retry never saves to the config.
            if (win.Retry) continue;
            if (win.ChosenPath is null) return null;

            // the INI is a convenience, never the reason to give up on an existing database
            try { DbConfig.Save(win.ChosenPath); } catch { }
            // Returned without an existence check. For the create option this is Db.DefaultPath,
            // which in the first-run case was missing when the dialog opened.
            return win.ChosenPath;
        }
    }

    // One reusable glyph element: a Path stretched to the given square size with the given fill.

    static Path Glyph(string data, double size, Brush fill)
        => new() { Data = Geometry.Parse(data), Width = size, Height = size, Stretch = Stretch.Uniform, Fill = fill };

    /// <summary>
    /// Theme-aware overload: the fill starts transparent and is then bound by resource key, so it
    /// follows the brush's current value instead of a copy taken now.
    /// </summary>
    static Path Glyph(string data, double size, string brushKey)
    {
        var g = Glyph(data, size, Brushes.Transparent);
        g.SetResourceReference(Path.FillProperty, brushKey);
        return g;
    }

    /// <summary>
    /// Translucent white from an alpha byte: 51 gives about 20% opacity, 204 about 80%, 30 about
    /// 12%.
    /// </summary>
    static SolidColorBrush White(byte alpha) => new(Color.FromArgb(alpha, 255, 255, 255));

    DbStartupWindow(string? missingPath)
    {
        // Drives every mode difference below: the colours, the texts, the path shown, the extra
        // Retry card and what Enter does.
        var unreachable = missingPath is not null;   // a path was configured but isn't there any more

        Title = "BelvoRo";
        Width = 620;
        // Width is fixed at 620 while height follows the content, so longer wrapped texts make the
        // window taller.
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        // WPF allows AllowsTransparency only with WindowStyle.None. Together with the transparent
        // background, this leaves the rounded, shadowed card as the only visible shape.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(Control.FontFamilyProperty, "UiFont");
        ShowInTaskbar = true;
        // If the icon resource can't be loaded, the error is ignored and the window keeps the
        // default icon.
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico")); }
        catch { }

        // banner gradient - amber/orange when the shared database is unreachable, green/teal otherwise
        var (bLight, bDark) = unreachable
            ? (Color.FromRgb(245, 158, 11), Color.FromRgb(234, 88, 12))
            : (Color.FromRgb(16, 185, 129), Color.FromRgb(13, 148, 136));

        // Root of the card: banner, body and footer stacked from top to bottom.
        var stack = new StackPanel();

        // Banner (fixed brand gradient - white text/icon sit on it regardless of theme)
        var banner = new Grid { Background = new LinearGradientBrush(bLight, bDark, 20) };
        // Keeps the two decorative circles inside the banner; their margins push them partly
        // outside it, the first starting 90 px above the top.
        banner.ClipToBounds = true;
        banner.Children.Add(new Ellipse { Width = 220, Height = 220, Fill = White(30), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(420, -90, 0, 0) });
        banner.Children.Add(new Ellipse { Width = 140, Height = 140, Fill = White(30), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(490, 70, 0, 0) });

        // The 44 px right margin keeps the titles clear of the close button, which is 32 px wide
        // with a 12 px right margin.
        var bannerRow = new DockPanel { Margin = new Thickness(30, 28, 44, 26) };
        var icon = new Grid { Width = 64, Height = 64, Margin = new Thickness(0, 0, 18, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.Children.Add(new Ellipse { Fill = White(51) });
        icon.Children.Add(Glyph(DbIcon, 30, Brushes.White));
        if (unreachable)
        {
            // Warning badge that overlaps the icon's bottom-right corner by 2 px. Its glyph uses
            // the banner's darker colour so it matches the gradient.
            var burst = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -2, -2),
                Child = Glyph(AlertIcon, 13, new SolidColorBrush(bDark)) };
            icon.Children.Add(burst);
        }
        DockPanel.SetDock(icon, Dock.Left);
        bannerRow.Children.Add(icon);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "BELVORO · ÖN MUHASEBE", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = White(204), Margin = new Thickness(0, 0, 0, 4) });
        titles.Children.Add(new TextBlock { Text = unreachable ? "Veritabanına ulaşılamıyor" : "Veritabanı bulunamadı", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
        titles.Children.Add(new TextBlock
        {
            Text = unreachable ? "Ağ paylaşımı kapalı ya da bağlantı kopmuş olabilir." : "Başlamak için yeni bir veritabanı oluşturun veya mevcut olanı seçin.",
            FontSize = 13, Foreground = White(230), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap
        });
        bannerRow.Children.Add(titles);
        banner.Children.Add(bannerRow);

        // close button
        var close = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(16),
            Background = Brushes.Transparent, Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 12, 0), ToolTip = "Çıkış",
            Child = Glyph(CloseIcon, 12, Brushes.White)
        };
        close.MouseEnter += (_, _) => close.Background = White(51);
        close.MouseLeave += (_, _) => close.Background = Brushes.Transparent;
        // Closes on release rather than press, because the press is marked handled on the next
        // line.
        close.MouseLeftButtonUp += (_, _) => Quit();
        close.MouseLeftButtonDown += (_, e) => e.Handled = true;     // don't let the banner-drag grab it
        // DragMove throws when the left button isn't down, hence the state check and the swallowed
        // exception.
        banner.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
        banner.Children.Add(close);

        stack.Children.Add(banner);

        // Body
        var body = new StackPanel { Margin = new Thickness(30, 22, 30, 8) };

        // This label and the path box below show the missing configured path in unreachable mode
        // and the program folder otherwise.
        body.Children.Add(Dialogs.Text(unreachable ? "AYARLANMIŞ VERİTABANI" : "PROGRAM KLASÖRÜ", 11, "TextFaintBrush", FontWeights.SemiBold));

        // Current database path, in a read-only box so it can be copied
        var pathBox = new TextBox
        {
            Text = unreachable ? missingPath : AppContext.BaseDirectory,
            IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        pathBox.SetResourceReference(Control.ForegroundProperty, "TextSecondaryBrush");
        var pathRow = new DockPanel();
        var pathGlyph = Glyph(unreachable ? DbIcon : FolderIcon, 16, unreachable ? "WarningBrush" : "TextMutedBrush");
        pathGlyph.Margin = new Thickness(0, 0, 10, 0);
        pathGlyph.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(pathGlyph, Dock.Left);
        pathRow.Children.Add(pathGlyph);
        pathRow.Children.Add(pathBox);
        var pathCard = new Border
        {
            Child = pathRow, CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 6, 0, 20), BorderThickness = new Thickness(1)
        };
        pathCard.SetResourceReference(Border.BackgroundProperty, "SurfaceWellBrush");
        pathCard.SetResourceReference(Border.BorderBrushProperty, "SubtleBrush");
        body.Children.Add(pathCard);

        body.Children.Add(Dialogs.Text("NE YAPMAK İSTERSİNİZ?", 11, "TextFaintBrush", FontWeights.SemiBold));

        var options = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };

        // Try the original path once more.
        if (unreachable)
            AddCard(options, RetryIcon, "WarningBgBrush", "WarningBrush",
                "Tekrar dene", "Bağlantıyı kontrol ettikten sonra aynı veritabanına yeniden bağlanın.",
                () => { Retry = true; Close(); }, primary: true);

        // Cancelling the file dialog sets nothing and leaves this window open. Only a confirmed,
        // existing file closes it.
        AddCard(options, FolderIcon, "InfoBgBrush", "InfoTextBrush", "Mevcut veritabanını seç…",
            "Bu bilgisayardaki veya ağ paylaşımındaki (\\\\sunucu\\klasör) bir belvoro.db dosyası.",
            () =>
            {
                var dlg = new OpenFileDialog { Filter = "BelvoRo veritabanı|*.db|Tüm dosyalar|*.*", Title = "Veritabanı seçin", CheckFileExists = true };
                if (dlg.ShowDialog(this) == true) { ChosenPath = dlg.FileName; Close(); }
            });

        // primary flips with the mode. In first run this card is the default, matching Enter; in
        // unreachable mode the Retry card holds that role, so exactly one card is highlighted.
        AddCard(options, PlusIcon, "SuccessBgBrush", "SuccessTextBrush", "Yeni veritabanı oluştur",
            "Program klasöründe boş bir veritabanı oluşturulur ve hemen kullanılır.",
            () => { ChosenPath = Db.DefaultPath; Close(); }, primary: !unreachable);

        body.Children.Add(options);

        var foot = new DockPanel { Margin = new Thickness(30, 4, 30, 22) };
        // IsCancel makes Esc click this button, so Esc, this button and the banner's close glyph
        // all end in Quit.
        var btnClose = new Button { Content = "Çıkış", MinWidth = 96, IsCancel = true, Margin = new Thickness(16, 0, 0, 0) };
        btnClose.Click += (_, _) => Quit();
        DockPanel.SetDock(btnClose, Dock.Right);
        foot.Children.Add(btnClose);
        // The Enter wording in this hint must stay in step with the PreviewKeyDown handler below.
        var hint = Dialogs.Text("Seçiminiz program klasöründeki belvoro.ini dosyasına kaydedilir.  Enter: " +
            (unreachable ? "tekrar dene" : "oluştur") + " · Esc: çıkış", 11.5, "TextFaintBrush");
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.TextWrapping = TextWrapping.Wrap;
        foot.Children.Add(hint);

        stack.Children.Add(body);
        stack.Children.Add(foot);

        // the banner paints past the stack's rectangular bounds - without this clip its gradient
        // corners poke out outside the card's own rounded corners
        stack.SizeChanged += (_, _) => stack.Clip = new RectangleGeometry(new Rect(0, 0, stack.ActualWidth, stack.ActualHeight), 15, 15);

        // Margin 28 leaves transparent room inside the window for the 40 px-blurred shadow. The
        // stack's clip radius of 15 is the card's 16 minus its 1 px border, so the content's
        // corners sit just inside the frame.
        var card = new Border
        {
            Child = stack, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Margin = new Thickness(28),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 10, Direction = 270, Opacity = 0.5, Color = Colors.Black }
        };
        card.SetResourceReference(Border.BackgroundProperty, "WindowBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "GlassBorderBrush");

        // The preview event sees Enter before any focused child and marks it handled, so Enter
        // always takes the mode's default action, retry or create.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                if (unreachable) { Retry = true; Close(); }
                else { ChosenPath = Db.DefaultPath; Close(); }
            }
        };
        Content = card;
    }

    void Quit()
    {
        // The explicit null makes this exit mean quit to Resolve, whatever was set before.
        ChosenPath = null;
        Close();
    }

    /// <summary>
    /// Builds one clickable option tile and appends it to target. Colours are resource keys, so
    /// tiles follow the theme. primary switches to accent brushes and a 1.5 px frame.
    /// </summary>
    void AddCard(StackPanel target, string icon, string iconBg, string iconFg, string title, string desc, Action click, bool primary = false)
    {
        var row = new DockPanel();
        var iconBox = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 0), Child = Glyph(icon, 18, iconFg) };
        iconBox.SetResourceReference(Border.BackgroundProperty, iconBg);
        DockPanel.SetDock(iconBox, Dock.Left);
        row.Children.Add(iconBox);
        var chev = Glyph(ChevronIcon, 14, primary ? "AccentBrush" : "TextFaintBrush");
        chev.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(chev, Dock.Right);
        row.Children.Add(chev);
        // Added last, so the DockPanel gives the text stack the width left between the icon and
        // the chevron, and the description wraps within it.
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Dialogs.Text(title, 14, "TextPrimaryBrush", FontWeights.SemiBold));
        var d = Dialogs.Text(desc, 12, "TextMutedBrush");
        d.TextWrapping = TextWrapping.Wrap;
        d.Margin = new Thickness(0, 2, 0, 0);
        texts.Children.Add(d);
        row.Children.Add(texts);

        // Primary option gets a selected-accent frame so it is unmistakably the default.
        var bg = primary ? "AccentSelectedBgBrush" : "SurfaceSolidBrush";
        var border = primary ? "AccentBrush" : "SubtleBrush";
        var tile = new Border
        {
            Child = row, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10), BorderThickness = new Thickness(primary ? 1.5 : 1),
            Cursor = Cursors.Hand
        };
        tile.SetResourceReference(Border.BackgroundProperty, bg);
        tile.SetResourceReference(Border.BorderBrushProperty, border);
        // Non-primary tiles switch to hover brushes. The primary tile re-applies its own brushes,
        // so it looks the same hovered or not.
        tile.MouseEnter += (_, _) => { tile.SetResourceReference(Border.BackgroundProperty, primary ? bg : "SurfaceHoverBrush"); tile.SetResourceReference(Border.BorderBrushProperty, primary ? border : "SubtleStrongBrush"); };
        tile.MouseLeave += (_, _) => { tile.SetResourceReference(Border.BackgroundProperty, bg); tile.SetResourceReference(Border.BorderBrushProperty, border); };
        // The card's action runs on left-button release anywhere on the tile.
        tile.MouseLeftButtonUp += (_, _) => click();
        target.Children.Add(tile);
    }
}
