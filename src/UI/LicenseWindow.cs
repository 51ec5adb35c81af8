/*
 * Builds a borderless, modal license dialog in code and reports whether activation succeeded.
 * ShowFor creates the window, shows it modally and then checks ActivatedState. The constructor
 * reads state.CanRun to choose between expired and demo wording and colours. It displays the
 * machine id with a copy button, takes a pasted key and passes it to LordeVioLicense.Activate. The
 * window closes when activation succeeds or when the user exits.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LordeVio.Licensing;

namespace BelvoRo.UI;

public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Only the activate handler sets this. It stays null when the dialog is closed any other way,
    /// and ShowFor relies on that to tell success from cancellation.
    /// </summary>
    public LicenseState? ActivatedState { get; private set; }

    /// <summary>
    /// Returns true only if a key was activated before the dialog closed. A null or hidden owner is
    /// skipped, and the constructor's CenterScreen placement is used instead.
    /// </summary>
    public static bool ShowFor(Window owner, LicenseState state)
    {
        var win = new LicenseWindow(state);
        if (owner is not null && owner.IsVisible)
        {
            win.Owner = owner;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // ShowDialog blocks until one of the handlers calls Close, or the user presses Escape.
        win.ShowDialog();
        return win.ActivatedState is not null;
    }

    private LicenseWindow(LicenseState state)
    {
        // This flag drives the badge colours, the heading, the info text and the label of the exit
        // button.
        bool expired = !state.CanRun;
        Title = "BelvoRo · Lisans";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        // borderless luxury shell
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None. With a transparent background, only
        // the rounded card and its drop shadow are drawn, and the card's 24-unit margin leaves
        // room for the shadow.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(Control.FontFamilyProperty, "UiFont");
        ShowInTaskbar = true;
        // If the icon resource fails to load, the error is swallowed and the window opens without
        // a custom icon.
        try { Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico")); } catch { }

        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 22) };

        // rozet (ikon daire + metin)
        var badge = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var iconCircle = new Border
        {
            Width = 42, Height = 42, CornerRadius = new CornerRadius(21),
            Margin = new Thickness(0, 0, 14, 0)
        };
        // SetResourceReference binds to the named brush dynamically, so the badge follows later
        // changes to that resource.
        iconCircle.SetResourceReference(Border.BackgroundProperty, expired ? "WarningBgBrush" : "InfoBgBrush");
        var glyph = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M7,14A2,2 0 0,1 5,12A2,2 0 0,1 7,10A2,2 0 0,1 9,12A2,2 0 0,1 7,14M12.65,10C11.83,7.67 9.61,6 7,6A6,6 0 0,0 1,12A6,6 0 0,0 7,18C9.61,18 11.83,16.33 12.65,14H17V18H21V14H23V10H12.65Z"),
            Width = 20, Height = 20, Stretch = Stretch.Uniform
        };
        glyph.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            expired ? "WarningBrush" : "InfoTextBrush");
        iconCircle.Child = glyph;
        DockPanel.SetDock(iconCircle, Dock.Left);
        badge.Children.Add(iconCircle);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(Dialogs.Text(expired ? "Demo süresi doldu" : "Lisans Gir", 17, "TextPrimaryBrush", FontWeights.Bold));
        titles.Children.Add(Dialogs.Text("BelvoRo · Ön Muhasebe", 12, "TextMutedBrush"));
        badge.Children.Add(titles);
        root.Children.Add(badge);

        // Demo wording includes state.DemoDaysLeft. Expired wording tells the user that keys begin
        // with NK1.
        string info = expired
            ? $"{40} günlük deneme süreniz sona erdi. Programı kullanmaya devam etmek için lisans anahtarınızı girin.\n\nLisans almak için aşağıdaki makine kimliğini satıcınıza iletin; size bu bilgisayara özel bir lisans anahtarı (NK1. ile başlar) gönderilecektir."
            : $"Program şu anda demo sürümde çalışıyor ({state.DemoDaysLeft} gün kaldı). Lisans anahtarınızı aşağıya yapıştırıp \"Etkinleştir\" düğmesine basın.\n\nLisans almak için aşağıdaki makine kimliğini satıcınıza iletin.";
        // The state message is appended as a note only when it contains non-whitespace text.
        if (!string.IsNullOrWhiteSpace(state.Message)) info += "\n\nNot: " + state.Message;
        var infoText = Dialogs.Text(info, 13, "TextSecondaryBrush");
        infoText.TextWrapping = TextWrapping.Wrap;
        root.Children.Add(infoText);

        root.Children.Add(new TextBlock { Text = "Makine kimliği", Style = Shell.Res<Style>("FieldLabel"), Margin = new Thickness(0, 16, 0, 4) });
        var idRow = new DockPanel();
        var copyBtn = new Button { Content = "Kopyala", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(copyBtn, Dock.Right);
        idRow.Children.Add(copyBtn);
        // The id is shown upper-cased, and the copy button copies exactly this text. Being
        // read-only, it can still be selected but not edited.
        var mid = new TextBox { Text = LordeVioLicense.MachineId.ToUpperInvariant(), IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 14 };
        idRow.Children.Add(mid);
        root.Children.Add(idRow);
        var status = Dialogs.Text("", 12, "TextMutedBrush");
        status.Margin = new Thickness(0, 4, 0, 0);
        root.Children.Add(status);
        copyBtn.Click += (_, _) =>
        {
            // Any exception from the clipboard is caught and its message is shown in the status
            // line, so the click handler never throws.
            try { Clipboard.SetText(mid.Text); status.Text = "Makine kimliği panoya kopyalandı."; }
            catch (Exception ex) { status.Text = "Kopyalanamadı: " + ex.Message; }
        };

        root.Children.Add(new TextBlock { Text = "Lisans anahtarı", Style = Shell.Res<Style>("FieldLabel"), Margin = new Thickness(0, 12, 0, 4) });
        var key = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"), FontSize = 12, Tag = "NK1.…" };
        root.Children.Add(key);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(0, 8, 0, 0) };
        error.SetResourceReference(TextBlock.ForegroundProperty, "DestructiveTextBrush");
        root.Children.Add(error);

        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // IsCancel makes Escape trigger this button as well, which also closes the dialog without
        // activation.
        var exitBtn = new Button { Content = expired ? "Çıkış" : "Kapat", MinWidth = 100, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        exitBtn.Click += (_, _) => Close();
        var ok = new Button { Content = "Etkinleştir", MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), Style = Shell.Res<Style>("PrimaryButton") };
        ok.Click += (_, _) =>
        {
            // An empty or whitespace key is rejected before Activate is called, and the dialog
            // stays open.
            if (string.IsNullOrWhiteSpace(key.Text)) { error.Text = "Lisans anahtarını yapıştırın."; return; }
            // The product name and the raw key text are passed in. On failure, the returned
            // message is shown in the red error block and the user can try again.
            if (LordeVioLicense.Activate("BelvoRo", key.Text, out var newState, out var msg))
            {
                ActivatedState = newState;
                // A blank customer title is shown as "-", and a missing expiry as "Süresiz". An
                // expiry is converted to local time and formatted as dd.MM.yyyy.
                MessageBox.Show(this,
                    "Lisans etkinleştirildi.\n\nLisans sahibi: " + (string.IsNullOrWhiteSpace(newState.License?.CustomerTitle) ? "-" : newState.License!.CustomerTitle) +
                    "\nBitiş: " + (newState.License?.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy") ?? "Süresiz"),
                    "BelvoRo", MessageBoxButton.OK, MessageBoxImage.Information);
                // ActivatedState is already set at this point, so ShowFor returns true once
                // ShowDialog returns.
                Close();
            }
            else error.Text = msg;
        };
        actions.Children.Add(exitBtn);
        actions.Children.Add(ok);
        root.Children.Add(actions);

        // gölgeli kart
        var card = new Border
        {
            Child = root,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(24),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = 0.45, Color = Colors.Black
            }
        };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceSolidBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "GlassBorderBrush");
        card.MouseLeftButtonDown += (_, e) =>
        {
            // Lets the borderless window be dragged from the card. Presses whose original source
            // is a TextBox are skipped so that text selection keeps working.
            if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not TextBox) DragMove();
        };
        Content = card;
        // The key box gets focus once the window has loaded, so a key can be pasted straight away.
        Loaded += (_, _) => key.Focus();
    }
}
