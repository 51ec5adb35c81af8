/*
 * Starts the WPF application in a fixed order: Turkish culture, database choice and opening, an
 * optional headless self-test, theme, license check, and finally the main window and server
 * client. The static License property holds the most recently evaluated state. RefreshLicense
 * re-reads it and raises LicenseChanged for listeners. Before the main window exists, startup
 * switches ShutdownMode to OnExplicitShutdown around each dialog, because under the default mode
 * closing that lone dialog would end the application.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.Theming;
using BelvoRo.UI;
using LordeVio.Licensing;

namespace BelvoRo;

public partial class App : Application
{
    /// <summary>
    /// Until OnStartup evaluates the real state, License starts as a demo with the full DemoDays
    /// count and no payload or message.
    /// </summary>
    public static LicenseState License { get; private set; } = new(LicenseMode.Demo, LordeVioLicense.DemoDays, null, null);

    /// <summary>Lisans durumu yenilendiğinde tetiklenir.</summary>
    public static event Action? LicenseChanged;

    /// <summary>Lisans durumunu yeniden değerlendirir.</summary>
    public static void RefreshLicense()
    {
        License = LordeVioLicense.Evaluate("BelvoRo");
        LicenseChanged?.Invoke();
    }

    /// <summary>Lisans/etkinleştirme penceresini aç; aktivasyon olduysa true döner.</summary>
    public static bool ShowLicenseDialog()
    {
        // The dialog's result is returned unchanged, but the license is re-evaluated either way so
        // LicenseChanged listeners see anything changed inside the dialog.
        var ok = LicenseWindow.ShowFor(Current?.MainWindow, License);
        RefreshLicense();
        return ok;
    }

    /// <summary>Programı (ör. aktivasyon sonrası) baştan başlatır.</summary>
    public static void Restart()
    {
        // When ProcessPath is null no new instance is launched and the app simply shuts down.
        var path = Environment.ProcessPath;
        if (path is not null) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        Current.Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Kültür: Türkçe (tarih/saat/sayı biçimleri için)
        var tr = new CultureInfo("tr-TR");
        // The defaults cover threads created later, the next two lines cover the current UI
        // thread, and the LanguageProperty override makes WPF bindings format with tr-TR instead
        // of their en-US default.
        CultureInfo.DefaultThreadCurrentCulture = tr;
        CultureInfo.DefaultThreadCurrentUICulture = tr;
        Thread.CurrentThread.CurrentCulture = tr;
        Thread.CurrentThread.CurrentUICulture = tr;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(tr.IetfLanguageTag)));

        // Hooked before the database and license steps, so exceptions raised on the UI thread
        // after this point reach OnUnhandled.
        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);

        // The self-test skips the database picker and always uses the default path.
        bool selfTest = e.Args.Contains("--selftest");
        if (selfTest)
            Db.FilePath = Db.DefaultPath;
        else
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var path = DbStartupWindow.Resolve();
            // A null path means the picker was cancelled, so the app exits without an error.
            if (path is null) { Shutdown(); return; }   // kullanıcı vazgeçti
            Db.FilePath = path;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        // A failure opening the database or preparing the XSLT defaults shows the path and
        // message, then ends the process with exit code 1.
        try { Db.Initialize(); XsltService.EnsureDefaults(); }
        catch (Exception ex)
        {
            MessageBox.Show("Veritabanı açılamadı:\n" + Db.FilePath + "\n\n" + ex.Message, "BelvoRo",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        if (selfTest)
        {
            // The self-test result becomes the process exit code; no theme, license check or
            // window follows.
            Shutdown(SelfTest.Run()); // --selftest: UI'sız denetim; arka plan sunucusu başlatılmaz
            return;
        }

        // Any stored theme other than "Light" selects the dark theme.
        ThemeManager.Apply(AppSettings.Theme != "Light");
        License = LordeVioLicense.Evaluate("BelvoRo");

        // Deneme süresi (maks. 40 gün) dolduysa ve geçerli bir lisans yoksa → lisans/etkinleştirme ekranı.
        if (!License.CanRun)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // If the dialog reports no activation, or a fresh evaluation still does not allow
            // running, the app exits with code 0.
            if (!LicenseWindow.ShowFor(null, License)) { Shutdown(0); return; }
            License = LordeVioLicense.Evaluate("BelvoRo");
            if (!License.CanRun) { Shutdown(0); return; }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        var w = new MainWindow();
        MainWindow = w;
        w.Show();
        ServerClient.Start();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app alive; the message goes to the shell's error
        // display once a shell window exists, otherwise to a message box.
        e.Handled = true;
        if (Shell.Window is null)
            MessageBox.Show(e.Exception.Message, "BelvoRo", MessageBoxButton.OK, MessageBoxImage.Error);
        else
            Shell.Error(e.Exception.Message);
    }
}
