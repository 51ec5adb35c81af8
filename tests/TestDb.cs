using System.Globalization;
using BelvoRo.Data;
using BelvoRo.Services;
using BelvoRo.Stubs;
using Microsoft.AspNetCore.Builder;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoRo.Tests;

/// <summary>
/// A fresh database joined the way App.OnStartup joins it: Db.FilePath on a new temporary file,
/// Db.Initialize, XsltService.EnsureDefaults, user preferences in a temporary file, tr-TR culture.
/// Db.FilePath is static, so the tests run one at a time.
/// </summary>
public abstract class TestDb : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("belvoro-test-").FullName;

    protected TestDb()
    {
        var tr = new CultureInfo("tr-TR");
        CultureInfo.CurrentCulture = tr;
        CultureInfo.CurrentUICulture = tr;
        Db.FilePath = Path.Combine(Dir, "belvoro.db");
        UserPrefs.FilePath = Path.Combine(Dir, "prefs.json");
        Db.Initialize();
        XsltService.EnsureDefaults();
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The stand-ins of stubs/ started once for a test class, on a free port of 127.0.0.1.</summary>
public sealed class StubFixture : Xunit.IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public async Task InitializeAsync() => App = await StubServer.StartAsync();
    public async Task DisposeAsync() { await App.StopAsync(); await App.DisposeAsync(); }
}
