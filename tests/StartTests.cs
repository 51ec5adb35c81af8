/*
 * Checks how the database starts: a new file seeded by Db.Initialize and
 * XsltService.EnsureDefaults, a repeat run that adds nothing and brings back nothing the user
 * removed, the migration of a Products table without Origin, and the ini and preferences files.
 * Row counts of SeededTables taken before and after a second run show that nothing is added twice.
 * Tests that change static paths or a file beside the application put them back in finally blocks.
 */
using BelvoRo.Data;
using BelvoRo.Services;
using Dapper;
using LordeVio.Licensing;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BelvoRo.Tests;

public class StartTests : TestDb
{
    /// <summary>
    /// Opens its own connection per call; the table name goes straight into the SQL text, and it is
    /// called only with the names in SeededTables.
    /// </summary>
    private static long Count(string table)
    {
        using var cn = Db.Open();
        return cn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}");
    }

    private static readonly string[] SeededTables =
        ["Units", "Categories", "Warehouses", "ExpenseCategories", "CashAccounts", "Parties", "Cashiers", "Devices", "PosQuickLayouts", "XsltTemplates", "Settings"];

    [Fact]
    public void Start_NewDatabaseIsSeeded_AndSecondInitializeAddsNothing()
    {
        var units = Repo.Units();
        // Twenty-two units are seeded, each with a UBL code, such as C62 for Adet and KGM for
        // Kilogram.
        Assert.Equal(22, units.Count);
        Assert.Equal("C62", units.Single(u => u.Name == "Adet").UblCode);
        Assert.Equal("KGM", units.Single(u => u.Name == "Kilogram").UblCode);
        Assert.All(units, u => Assert.False(string.IsNullOrWhiteSpace(u.UblCode)));

        Assert.Equal("Genel", Repo.Categories().Single(c => c.Id == 1).Name);
        Assert.Equal("Merkez Depo", Repo.Warehouses().Single(w => w.IsDefault).Name);

        var accounts = Repo.CashAccounts();
        var kasa = accounts.Single(a => a.Code == "K001");
        var banka = accounts.Single(a => a.Code == "B001");
        Assert.Equal(CashAccountType.Kasa, kasa.Type);
        Assert.Equal(CashAccountType.Banka, banka.Type);

        var walkIn = DocumentService.WalkInPartyId();
        Assert.NotNull(walkIn);
        Assert.Equal("PERAKENDE", Repo.Party(walkIn.Value)!.Code);

        var cashier = PosRepo.Cashier(Assert.Single(PosRepo.Cashiers()).Id)!;
        // The seeded cashier has no PIN, so any PIN, here "1234", is rejected.
        Assert.Equal(("Kasiyer", "Yönetici", false), (cashier.Name, cashier.Role, cashier.HasPin));
        Assert.False(PosRepo.VerifyPin(cashier, "1234"));

        var device = PosRepo.Devices().Single(d => d.DeviceKey == "demo");
        // The demo device is tied to the K001 cash account and the B001 bank account.
        Assert.Equal(kasa.Id, device.CashAccountId);
        Assert.Equal(banka.Id, device.CardAccountId);

        Assert.Equal("Varsayılan", Assert.Single(QuickRepo.Layouts()).Name);

        var xslts = Repo.Xslts();
        Assert.Equal([0, 1], xslts.Select(x => x.Kind).Order());
        Assert.All(xslts, x => Assert.True(x.IsDefault));

        var before = SeededTables.Select(Count).ToList();
        // Running both startup steps again must leave every seeded table's count unchanged.
        Db.Initialize();
        XsltService.EnsureDefaults();
        Assert.Equal(before, SeededTables.Select(Count).ToList());
    }

    [Fact]
    public void Start_ReinitializeDoesNotBringBackWhatTheUserRemoved()
    {
        var walkIn = DocumentService.WalkInPartyId();
        var device = PosRepo.Devices().Single(d => d.DeviceKey == "demo");
        // The demo device, the bank account and the walk-in setting are removed before
        // initializing again.
        PosRepo.DeleteDevice(device.Id);
        Repo.DeleteCashAccount(Repo.CashAccounts().Single(a => a.Code == "B001").Id);
        using (var cn = Db.Open()) cn.Execute("DELETE FROM Settings WHERE Key='Pos.WalkInPartyId'");

        Db.Initialize();

        Assert.DoesNotContain(PosRepo.Devices(), d => d.DeviceKey == "demo");
        Assert.DoesNotContain(Repo.CashAccounts(), a => a.Code == "B001");
        // The setting comes back pointing at the same walk-in party, and no second PERAKENDE party
        // is created.
        Assert.Equal(walkIn, DocumentService.WalkInPartyId());
        Assert.Single(Repo.Parties(), p => p.Code == "PERAKENDE");
    }

    [Fact]
    public void Start_MigrateGivesOldProductsTableItsOriginColumn()
    {
        var path = Path.Combine(Dir, "old.db");
        // Pooling is off so closing the connection releases the file, letting TestDb.Dispose
        // remove the directory.
        using (var cn = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            cn.Open();
            cn.Execute("CREATE TABLE Products (Id INTEGER PRIMARY KEY, Code TEXT, Name TEXT NOT NULL); INSERT INTO Products(Name) VALUES ('Eski');");
            Assert.False(Db.HasColumn(cn, "Products", "Origin"));

            // A second Migrate must not try to add the column again.
            Db.Migrate(cn);
            Db.Migrate(cn);

            Assert.True(Db.HasColumn(cn, "Products", "Origin"));
            // The existing row gets TR as its Origin, and Migrate creates no other tables such as
            // Documents.
            Assert.Equal("TR", cn.ExecuteScalar<string>("SELECT Origin FROM Products"));
            Assert.False(Db.HasTable(cn, "Documents"));
        }
    }

    [Fact]
    public void Start_DbConfigSaveThenLoadGivesThePathBack()
    {
        var ini = DbConfig.ConfigPath;
        // ConfigPath is a real file, so its bytes are kept and written back, or it is deleted, in
        // finally.
        var saved = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
        try
        {
            if (File.Exists(ini)) File.Delete(ini);
            var outside = Path.Combine(Dir, "ortak", "belvoro.db");
            DbConfig.Save(outside);
            Assert.Equal(outside, DbConfig.Load());

            var inside = Path.Combine(AppContext.BaseDirectory, "veri", "belvoro.db");
            DbConfig.Save(inside);
            // A path inside the application directory is stored relative to it, and Load turns it
            // back into the full path.
            Assert.Equal(Path.Combine("veri", "belvoro.db"), IniFile.Read(ini, "Database", "Path"));
            Assert.Equal(inside, DbConfig.Load());
            Assert.StartsWith("; BelvoRo yapılandırması", File.ReadAllText(ini));
        }
        finally
        {
            if (saved != null) File.WriteAllBytes(ini, saved);
            else File.Delete(ini);
        }
    }

    [Fact]
    public void UserPrefs_FileThatDoesNotParseIsRewrittenBySet()
    {
        var prev = UserPrefs.FilePath;
        try
        {
            UserPrefs.FilePath = Path.Combine(Dir, "bozuk", "prefs.json");
            Directory.CreateDirectory(Path.GetDirectoryName(UserPrefs.FilePath)!);
            File.WriteAllText(UserPrefs.FilePath, "{ bozuk json");
            // Reloading an unparseable file does not throw, and Set then writes a file that
            // reloads with the value.
            UserPrefs.Reload();

            UserPrefs.Set("Rapor", "RF1");
            UserPrefs.Reload();

            Assert.Equal("RF1", UserPrefs.Get("Rapor"));
        }
        finally
        {
            UserPrefs.FilePath = prev;
            UserPrefs.Reload();
        }
    }

    [Fact]
    public void Ini_WriteKeepsCommentsAndOtherSections()
    {
        var ini = Path.Combine(Dir, "test.ini");
        File.WriteAllText(ini, "; yorum\n[Database]\n; açıklama\n;Path=yorumdaki.db\nPath=eski.db\n\n[Device]\nDeviceKey=\n");

        // Write replaces an existing value, fills an empty key and adds a missing section at the
        // end.
        IniFile.Write(ini, "Database", "Path", "yeni.db");
        IniFile.Write(ini, "Device", "DeviceKey", "1.ABCDEF12");
        IniFile.Write(ini, "Server", "Url", "https://x.example");

        // Section and key lookups ignore case.
        Assert.Equal("yeni.db", IniFile.Read(ini, "database", "PATH"));
        Assert.Equal("1.ABCDEF12", IniFile.Read(ini, "Device", "DeviceKey"));
        Assert.Equal("https://x.example", IniFile.Read(ini, "Server", "Url"));
        var lines = File.ReadAllLines(ini);
        // Comments, including the commented-out Path line, and blank lines stay where they were;
        // the new section follows a blank line.
        Assert.Equal(["; yorum", "[Database]", "; açıklama", ";Path=yorumdaki.db", "Path=yeni.db", "", "[Device]", "DeviceKey=1.ABCDEF12", "", "[Server]", "Url=https://x.example"], lines);
    }
}
