/*
 * Checks the licence class's trial and key handling against real files under the common
 * application data folder. Each instance uses a product name made unique by a Guid, so every test
 * gets its own data directory. State lines and key files are written directly in the class's own
 * formats to set up a trial start, a last-seen date or a stored key, and Dispose removes what the
 * test created. Evaluate is the entry point; its Mode, DemoDaysLeft, CanRun, License and Message
 * are what the tests assert.
 */
using System.Security.Cryptography;
using System.Text;
using LordeVio.Licensing;
using Xunit;

namespace BelvoRo.Tests;

public class LicenceTests : TestDb
{
    private readonly string _product = "BelvoRoTest-" + Guid.NewGuid().ToString("N");
    private readonly string _root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LordeVio");
    /// <summary>
    /// Recorded at construction, so Dispose deletes the shared root only if it did not exist before
    /// and is empty by then; a root that existed beforehand is never removed.
    /// </summary>
    private readonly bool _rootExisted;

    public LicenceTests() => _rootExisted = Directory.Exists(_root);

    /// <summary>
    /// Deletes this product's directory recursively, then the root under the rule above, and
    /// finally lets the base class dispose.
    /// </summary>
    public override void Dispose()
    {
        var dir = Path.Combine(_root, _product);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        if (!_rootExisted && Directory.Exists(_root) && !Directory.EnumerateFileSystemEntries(_root).Any()) Directory.Delete(_root);
        base.Dispose();
    }

    /// <summary>A state.dat line in the store's own format: base64("yyyyMMdd:" + tag bound to the machine id).</summary>
    private static string StateLine(string name, DateTime date)
    {
        // The invariant culture keeps the date digits independent of the current culture.
        var ds = date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
        // The tag is the first 8 hex characters of a SHA-256 hash over the date and the machine
        // id, which ties the date to this machine.
        var tag = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lordevio|" + ds + "|" + LordeVioLicense.MachineId)))[..8];
        return name + "=" + Convert.ToBase64String(Encoding.ASCII.GetBytes(ds + ":" + tag));
    }

    private void WriteState(params string[] lines) =>
        File.WriteAllLines(Path.Combine(LordeVioLicense.DataDir(_product), "state.dat"), lines);

    /// <summary>
    /// Base64url without padding: '+' and '/' become '-' and '_', and trailing '=' are dropped.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// A key in the three-part NK1 shape whose payload names this product. The tests expect its
    /// signature segment to fail verification, so it passes the format and decoding checks and only
    /// the signature check stops it.
    /// </summary>
    private string UnsignedKey() =>
        "NK1." + B64Url(Encoding.UTF8.GetBytes($$"""{"v":1,"id":"x","p":"{{_product}}","c":"1","n":"Test"}""")) + "." + B64Url(new byte[64]);

    [Fact]
    public void Licence_FreshProductIsDemoWith40Days()
    {
        // With no state file yet, the trial starts now with 40 days.
        var state = LordeVioLicense.Evaluate(_product);

        Assert.Equal(LicenseMode.Demo, state.Mode);
        Assert.Equal(40, state.DemoDaysLeft);
        Assert.True(state.CanRun);
        Assert.Null(state.License);
    }

    [Fact]
    public void Licence_TrialStarted40DaysAgoIsExpired()
    {
        // A trial started exactly 40 days ago has no days left and blocks running.
        WriteState(StateLine("FirstRun", DateTime.Today.AddDays(-40)));

        var state = LordeVioLicense.Evaluate(_product);

        Assert.Equal(LicenseMode.DemoExpired, state.Mode);
        Assert.Equal(0, state.DemoDaysLeft);
        Assert.False(state.CanRun);
    }

    [Fact]
    public void Licence_ClockSetBackDoesNotGiveDaysBack()
    {
        // FirstRun is 10 days back and LastSeen 5 days ahead. Days are counted up to the later
        // LastSeen, so 15 are used and 40 − 15 = 25, not the 30 that today's date would give.
        WriteState(StateLine("FirstRun", DateTime.Today.AddDays(-10)), StateLine("LastSeen", DateTime.Today.AddDays(5)));

        Assert.Equal(25, LordeVioLicense.Evaluate(_product).DemoDaysLeft);
        Assert.Equal(25, LordeVioLicense.DemoDaysLeft(_product));
    }

    [Fact]
    public void Licence_TryVerifyRefusesEmptyMalformedAndUnsignedKeys()
    {
        // Each case is meant to fail a different check: blank input, wrong shape, a prefix other
        // than NK1, an undecodable payload and a bad signature. On every failure the payload is
        // null and the reason is set.
        foreach (var (key, error) in new[]
                 {
                     ("  \r\n ", "Lisans anahtarı boş."),
                     ("MK-ABCD-EF23-4567-WXYZ", "Lisans anahtarı biçimi geçersiz."),
                     ("NK2.e30.AAAA", "Lisans anahtarı biçimi geçersiz."),
                     ("NK1.abcde.AAAA", "Lisans anahtarı bozuk."),
                     (UnsignedKey(), "Lisans anahtarının imzası geçersiz."),
                 })
        {
            Assert.False(LordeVioLicense.TryVerify(key, _product, out var payload, out var why));
            Assert.Null(payload);
            Assert.Equal(error, why);
        }
    }

    [Fact]
    public void Licence_ActivateWithRefusedKeyStoresNothing()
    {
        // Activation with a refused key returns the refusal reason and the unchanged demo state,
        // and writes no license.key.
        Assert.False(LordeVioLicense.Activate(_product, UnsignedKey(), out var state, out var error));

        Assert.Equal("Lisans anahtarının imzası geçersiz.", error);
        Assert.Equal(LicenseMode.Demo, state.Mode);
        Assert.Null(LordeVioLicense.LoadKey(_product));
        Assert.False(File.Exists(Path.Combine(LordeVioLicense.DataDir(_product), "license.key")));
    }

    [Fact]
    public void Licence_ForgedStoredKeyFallsBackToTrial()
    {
        // A key file placed directly in the store is still verified by Evaluate; when verification
        // fails, the state falls back to the trial and carries the verification message.
        File.WriteAllText(Path.Combine(LordeVioLicense.DataDir(_product), "license.key"), UnsignedKey());

        var state = LordeVioLicense.Evaluate(_product);

        Assert.Equal(LicenseMode.Demo, state.Mode);
        Assert.False(state.IsLicensed);
        Assert.Null(state.License);
        Assert.Equal("Lisans anahtarının imzası geçersiz.", state.Message);
    }
}
