using System.Data;
using System.IO;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BelvoRo.Data;

/// <summary>
/// Static and shared by the whole process; the Dapper handlers registered here are global, so they
/// apply to every Dapper query, not only those on connections from Open.
/// </summary>
public static class Db
{
    // Veritabanı dosyası uygulama dizininde durur.
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "belvoro.db");

    /// <summary>
    /// ConnectionString reads this property each time it is built, so setting FilePath affects only
    /// connections opened afterwards.
    /// </summary>
    public static string FilePath { get; set; } = DefaultPath;

    /// <summary>
    /// Rebuilt on every read. ReadWriteCreate creates the file when it does not exist, and
    /// DefaultTimeout is the command timeout in seconds.
    /// </summary>
    private static string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = FilePath, Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Private,
        Pooling = false,       // her işlem kendi bağlantısını açar ve sonunda kapatır (dosya kilidi kalmaz)
        DefaultTimeout = 30
    }.ToString();

    public static SqliteConnection Open()
    {
        var c = new SqliteConnection(ConnectionString);
        c.Open();
        c.Execute("PRAGMA foreign_keys=ON; PRAGMA busy_timeout=15000; PRAGMA journal_mode=DELETE;");
        return c;
    }

    /// <summary>
    /// Runs once, before the first use of any Db member, so both type handlers are in place before
    /// the first query through Open.
    /// </summary>
    static Db()
    {
        SqlMapper.AddTypeHandler(new DecimalHandler());   // decimal değerler REAL olarak saklanır
        SqlMapper.AddTypeHandler(new DateTimeHandler());  // tarihler yyyy-MM-dd HH:mm:ss metni olarak saklanır
    }

    public static void Initialize()
    {
        using var cn = Open();
        // Every statement in the script is CREATE ... IF NOT EXISTS, so rerunning it leaves
        // existing tables as they are. Columns added later therefore have to come from Migrate.
        cn.Execute(Schema);
        Migrate(cn);
        Seed(cn);
    }

    /// <summary>
    /// Takes an open connection and is public, so it can run outside Initialize. Each AddColumn
    /// call does nothing when its table is missing or already has the column. On a new file,
    /// Origin, QuickLayoutId and LayoutId already exist from Schema and are skipped. PosQuick and
    /// the four Documents columns are created only here.
    /// </summary>
    public static void Migrate(SqliteConnection cn)
    {
        AddColumn(cn, "Products", "Origin", "TEXT DEFAULT 'TR'");
        AddColumn(cn, "Products", "PosQuick", "INTEGER NOT NULL DEFAULT 0");   // POS "Hızlı" ızgarasında gösterilsin mi (yalnız POS ekranı kullanır)
        AddColumn(cn, "Documents", "PosDeviceId", "INTEGER");   // POS belgesinin geldiği LordeVio terminali (genel raporlarda filtrelemek için)
        AddColumn(cn, "Documents", "PosCashierId", "INTEGER");  // POS satışını yapan kasiyer
        AddColumn(cn, "Documents", "PosShiftId2", "TEXT");      // POS Z vardiya kimliği (PosShifts.Id2)
        AddColumn(cn, "Documents", "ExternalId", "TEXT");       // POS terminalindeki yerel belge Id (UUID) — tekrarlı POST'u (idempotency) algılar
        AddColumn(cn, "Devices", "QuickLayoutId", "INTEGER");   // bu cihaz hangi hızlı satış tasarımını gösterir (boşsa ilk tasarım)
        AddColumn(cn, "PosQuickGroups", "LayoutId", "INTEGER"); // bu grup hangi tasarıma ait
        // The partial unique index lets any number of rows keep ExternalId NULL, but a second row
        // with the same non-null ExternalId fails with a constraint error. The POS upload path
        // relies on that error to detect a repeated post.
        if (HasTable(cn, "Documents"))
            cn.Execute("CREATE UNIQUE INDEX IF NOT EXISTS UX_Documents_ExternalId ON Documents(ExternalId) WHERE ExternalId IS NOT NULL");
    }

    public static bool HasColumn(SqliteConnection cn, string table, string column) =>
        cn.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table }).Any(n => string.Equals(n, column, StringComparison.OrdinalIgnoreCase));

    public static bool HasTable(SqliteConnection cn, string table) =>
        cn.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@table", new { table }) > 0;

    /// <summary>
    /// Table, column and definition are spliced into the SQL text because identifiers cannot be
    /// bound as parameters. The calls here pass only constants. SQLite rejects ADD COLUMN with NOT
    /// NULL unless a non-null DEFAULT is given, which is why PosQuick carries DEFAULT 0.
    /// </summary>
    private static void AddColumn(SqliteConnection cn, string table, string column, string definition)
    {
        if (HasTable(cn, table) && !HasColumn(cn, table, column))
            cn.Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
    }

    private static void Seed(SqliteConnection cn)
    {
        // Fixed Ids with INSERT OR IGNORE: row 1 is added once and, if renamed later, keeps its
        // new name. Products.CategoryId and Devices.WarehouseId both default to 1, and the demo
        // device below uses warehouse 1, so these rows must exist.
        cn.Execute("INSERT OR IGNORE INTO Categories(Id, Name, IsSystem) VALUES (1, 'Genel', 1)");
        cn.Execute("INSERT OR IGNORE INTO Warehouses(Id, Name, IsDefault) VALUES (1, 'Merkez Depo', 1)");
        cn.Execute("INSERT OR IGNORE INTO ExpenseCategories(Id, Name) VALUES (1,'Genel'),(2,'Kira'),(3,'Elektrik / Su / Doğalgaz'),(4,'Personel'),(5,'Yemek'),(6,'Ulaşım / Yakıt'),(7,'Kırtasiye'),(8,'Vergi / Harç')");
        // Units are seeded only when the table is empty. Deleting a few units leaves them gone,
        // but deleting all of them brings back the whole list of 22. Each row is inserted
        // separately, with IsSystem=1 and its code in UblCode.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Units") == 0)
        {
            foreach (var (name, code) in new[] { ("Adet","C62"), ("Kilogram","KGM"), ("Gram","GRM"), ("Ton","TNE"), ("Litre","LTR"), ("Mililitre","MLT"),
                                                 ("Metre","MTR"), ("Santimetre","CMT"), ("Metrekare","MTK"), ("Metreküp","MTQ"), ("Kutu","BX"), ("Paket","PA"),
                                                 ("Koli","CS"), ("Çift","PR"), ("Düzine","DZN"), ("Set","SET"), ("Rulo","RO"), ("Saat","HUR"), ("Gün","DAY"), ("Ay","MON"), ("Yıl","ANN"), ("Kilowatt Saat","KWH") })
                cn.Execute("INSERT INTO Units(Name, UblCode, IsSystem) VALUES (@Name, @Code, 1)", new { Name = name, Code = code });
        }
        // The K001 cash account is likewise added only when no cash account of any type exists.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM CashAccounts") == 0)
            cn.Execute("INSERT INTO CashAccounts(Type, Code, Name, Currency, IsActive) VALUES (0, 'K001', 'Merkez Kasa', 'TRY', 1)");

        // Banka kartı / POS için varsayılan bir Banka hesabı (Tür=1) — POS cihazı için KartHesabı seçilebilsin diye.
        // Kullanıcı isterse değiştirir/siler; "kurulumda bir kez" kalsın diye ekimi bayrakla takip ederiz.
        if (cn.ExecuteScalar<string?>("SELECT Value FROM Settings WHERE Key='Seed.BankB001'") == null)
        {
            // Two guards work together. The Settings flag stops B001 from coming back after the
            // user deletes it. NOT EXISTS on Code avoids a second B001 in a file that has the
            // account but not the flag.
            cn.Execute("""
                INSERT INTO CashAccounts(Type, Code, Name, Currency, IsActive)
                SELECT 1, 'B001', 'Banka', 'TRY', 1 WHERE NOT EXISTS (SELECT 1 FROM CashAccounts WHERE Code='B001')
                """);
            cn.Execute("INSERT OR REPLACE INTO Settings(Key, Value) VALUES ('Seed.BankB001', '1')");
        }

        // Perakende müşteri: POS'un kullandığı varsayılan cari. Ayar yoksa ya da gösterdiği kayıt silinmişse bulunur veya oluşturulur.
        bool hasWalkInParty = long.TryParse(cn.ExecuteScalar<string?>("SELECT Value FROM Settings WHERE Key='Pos.WalkInPartyId'"), out long previous) && cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Parties WHERE Id=@walkInId", new { walkInId = previous }) > 0;
        if (!hasWalkInParty)
        {   // aynı anda başlayan iki işlem çift kayıt açmasın diye
            // BEGIN IMMEDIATE takes the write lock before the lookup. A second process starting at
            // the same moment waits on busy_timeout, then finds the PERAKENDE row the first one
            // committed instead of inserting its own.
            cn.Execute("BEGIN IMMEDIATE");
            try
            {
                // The lowest-Id PERAKENDE party is reused when one exists. Only when the lookup
                // returns null does the insert run; its last_insert_rowid() is read on the same
                // connection, which gives the new Id.
                long id = cn.ExecuteScalar<long?>("SELECT Id FROM Parties WHERE Code='PERAKENDE' ORDER BY Id LIMIT 1")
                    ?? cn.ExecuteScalar<long>("INSERT INTO Parties(Kind, Code, Title, IsActive, CreatedAt) VALUES (0, 'PERAKENDE', 'Perakende Müşteri', 1, datetime('now','localtime')); SELECT last_insert_rowid();");
                cn.Execute("INSERT OR REPLACE INTO Settings(Key, Value) VALUES ('Pos.WalkInPartyId', @v)", new { v = id.ToString() });
                cn.Execute("COMMIT");
            }
            catch { cn.Execute("ROLLBACK"); throw; }
        }
        // The supplier party (Kind 1) is matched by its Code, so it is created once and left as is
        // afterwards, even if edited.
        cn.Execute("""
            INSERT INTO Parties(Kind, Code, Title, IsActive, CreatedAt)
            SELECT 1, 'TEDARIKCI', 'Tedarikçi', 1, datetime('now','localtime')
            WHERE NOT EXISTS (SELECT 1 FROM Parties WHERE Code='TEDARIKCI')
            """);

        // POS yönetici bayrakları için güvenli varsayılanlar.
        // INSERT OR IGNORE — yönetici değiştirdiyse kalsın.
        cn.Execute("""
            INSERT OR IGNORE INTO Settings(Key, Value) VALUES
              ('Pos.AllowZeroPriceSale', '0'), ('Pos.RequireApprovalForZeroPrice', '1'), ('Pos.RequirePriceForUnpricedProducts', '0')
            """);

        // POS hızlı satış tasarımı: en az bir tasarım ("Varsayılan") olsun, düzenleyebilmek için; mevcut kurulumların tüm grupları onun altına taşınır.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM PosQuickLayouts") == 0)
            cn.Execute("INSERT INTO PosQuickLayouts(Name) VALUES ('Varsayılan')");
        // Runs on every start and touches only groups whose LayoutId is NULL (as in files migrated
        // before LayoutId existed) or points to a missing layout. These are moved to the lowest-Id
        // layout. MIN(Id) is never NULL here because the step just above ensures at least one
        // layout.
        cn.Execute("UPDATE PosQuickGroups SET LayoutId=(SELECT MIN(Id) FROM PosQuickLayouts) WHERE LayoutId IS NULL OR LayoutId NOT IN (SELECT Id FROM PosQuickLayouts)");

        // Demo: yalnızca bir kez — hiç kasiyer yoksa yönetici yetkili 'Kasiyer' girişi (PIN'siz; PIN Kasiyerler ekranında verilir), ayrıca `demo` anahtarlı cihaz hazır gelir.
        // Kullanıcı bunları silerse bayrak sayesinde tekrar eklenmez.
        if (cn.ExecuteScalar<string?>("SELECT Value FROM Settings WHERE Key='Seed.PosDemo'") == null)
        {
            // The demo cashier is added only when there are no cashiers, with no PIN, so nobody can
            // sign in with it until a PIN is set on it; the demo device is still added, keyed by
            // DeviceKey 'demo', and the flag set afterwards stops both from coming back after deletion.
            if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Cashiers") == 0)
            {
                cn.Execute("""
                    INSERT INTO Cashiers(Name, PinHash, PinSalt, Role, CanApplyDiscount, MaxDiscountPercent, CanSwitchPartner, CanSellOnCredit, IsActive, CreatedAt)
                    VALUES ('Kasiyer', NULL, NULL, 'Yönetici', 1, 100, 1, 1, 1, datetime('now','localtime'))
                    """);
            }
            // The cash and card account subqueries pick the lowest-Id account of Type 0 and of
            // Type 1. Each yields NULL when no such account exists, and both columns allow NULL.
            // The NOT EXISTS guard matters because DeviceKey is UNIQUE: a file holding 'demo' but
            // lacking the flag would otherwise fail here and abort startup.
            cn.Execute("""
                INSERT INTO Devices(Name, DeviceKey, ReceiptPrefix, WarehouseId, CashAccountId, CardAccountId, FiscalMode, IsActive, Note, CreatedAt)
                SELECT 'Demo Kasa', 'demo', 'POS', 1,
                       (SELECT Id FROM CashAccounts WHERE Type=0 ORDER BY Id LIMIT 1),
                       (SELECT Id FROM CashAccounts WHERE Type=1 ORDER BY Id LIMIT 1),
                       'none', 1, 'Varsayılan cihaz — LordeVio anahtar girilmezse bunu kullanır.', datetime('now','localtime')
                WHERE NOT EXISTS (SELECT 1 FROM Devices WHERE DeviceKey='demo')
                """);
            // The flag is written only after both inserts succeed, so an exception before this
            // point leaves the demo seeding to run again on the next start.
            cn.Execute("INSERT OR REPLACE INTO Settings(Key, Value) VALUES ('Seed.PosDemo', '1')");
        }
    }

    /// <summary>
    /// Decimals go to SQLite as double, so they are held only to double precision. For example,
    /// 12.345m is stored as the REAL 12.345 and read back through Convert.ToDecimal. Convert also
    /// accepts the long that an integer-valued column returns.
    /// </summary>
    sealed class DecimalHandler : SqlMapper.TypeHandler<decimal>
    {
        public override void SetValue(IDbDataParameter p, decimal v) => p.Value = (double)v;
        public override decimal Parse(object v) => Convert.ToDecimal(v);
    }
    sealed class DateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        /// <summary>
        /// Fractional seconds and DateTimeKind are dropped on write. The text has the same shape as
        /// datetime('now','localtime') produces for the CreatedAt columns, so both kinds of value
        /// parse back through the invariant culture.
        /// </summary>
        public override void SetValue(IDbDataParameter p, DateTime v) => p.Value = v.ToString("yyyy-MM-dd HH:mm:ss");
        public override DateTime Parse(object v) => DateTime.Parse(v.ToString()!, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Foreign keys here take effect only because Open turns them on. Deleting a Document removes
    /// its lines and stock moves. Deleting a Product removes its barcodes, images and quick-sale
    /// items. Deleting a layout removes its groups and, through them, their items.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT);

        CREATE TABLE IF NOT EXISTS Categories (
            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, IsSystem INTEGER NOT NULL DEFAULT 0);

        CREATE TABLE IF NOT EXISTS Units (
            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, UblCode TEXT NOT NULL, IsSystem INTEGER NOT NULL DEFAULT 0);

        CREATE TABLE IF NOT EXISTS Warehouses (
            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, IsDefault INTEGER NOT NULL DEFAULT 0);

        CREATE TABLE IF NOT EXISTS Products (
            Id INTEGER PRIMARY KEY, Code TEXT, Name TEXT NOT NULL,
            CategoryId INTEGER NOT NULL DEFAULT 1 REFERENCES Categories(Id),
            UnitId INTEGER NOT NULL REFERENCES Units(Id),
            VatRate REAL NOT NULL DEFAULT 20, PurchasePrice REAL NOT NULL DEFAULT 0, SalePrice REAL NOT NULL DEFAULT 0,
            PriceIncludesVat INTEGER NOT NULL DEFAULT 0, CriticalLevel REAL NOT NULL DEFAULT 0,
            Gtip TEXT, Brand TEXT, Description TEXT, IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT, Origin TEXT DEFAULT 'TR');

        CREATE TABLE IF NOT EXISTS ProductBarcodes (
            Id INTEGER PRIMARY KEY, ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE,
            Barcode TEXT NOT NULL UNIQUE);

        CREATE TABLE IF NOT EXISTS ProductImages (
            Id INTEGER PRIMARY KEY, ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE,
            Data BLOB NOT NULL, SortOrder INTEGER NOT NULL DEFAULT 0);

        CREATE TABLE IF NOT EXISTS Parties (
            Id INTEGER PRIMARY KEY, Kind INTEGER NOT NULL DEFAULT 0, Code TEXT, Title TEXT NOT NULL,
            IsPerson INTEGER NOT NULL DEFAULT 0, FirstName TEXT, LastName TEXT,
            TaxNo TEXT, TaxOffice TEXT, Address TEXT, District TEXT, City TEXT, Country TEXT DEFAULT 'Türkiye', PostalCode TEXT,
            Phone TEXT, Email TEXT, Web TEXT, IsEInvoice INTEGER NOT NULL DEFAULT 0, EInvoiceAlias TEXT,
            Iban TEXT, Note TEXT, IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT);

        CREATE TABLE IF NOT EXISTS Documents (
            Id INTEGER PRIMARY KEY, DocType INTEGER NOT NULL, No TEXT NOT NULL, Date TEXT NOT NULL, DueDate TEXT,
            PartyId INTEGER REFERENCES Parties(Id), WarehouseId INTEGER REFERENCES Warehouses(Id), TargetWarehouseId INTEGER REFERENCES Warehouses(Id),
            Currency TEXT NOT NULL DEFAULT 'TRY', ExchangeRate REAL NOT NULL DEFAULT 1, AffectsStock INTEGER NOT NULL DEFAULT 1,
            Profile TEXT, InvoiceTypeCode TEXT, Ettn TEXT, EStatus INTEGER NOT NULL DEFAULT 0, EMessage TEXT,
            ExemptionCode TEXT, ExemptionReason TEXT, ExportRegNo TEXT, BuyerPassportNo TEXT, BuyerNationality TEXT,
            DespatchNo TEXT, DespatchDate TEXT, OrderNo TEXT, Note TEXT, XsltId INTEGER,
            SubTotal REAL NOT NULL DEFAULT 0, DiscountTotal REAL NOT NULL DEFAULT 0, VatTotal REAL NOT NULL DEFAULT 0, GrandTotal REAL NOT NULL DEFAULT 0,
            CreatedAt TEXT);
        CREATE INDEX IF NOT EXISTS IX_Documents_Type ON Documents(DocType, Date);

        CREATE TABLE IF NOT EXISTS DocumentLines (
            Id INTEGER PRIMARY KEY, DocumentId INTEGER NOT NULL REFERENCES Documents(Id) ON DELETE CASCADE,
            ProductId INTEGER REFERENCES Products(Id), Description TEXT, Quantity REAL NOT NULL DEFAULT 0, UnitId INTEGER REFERENCES Units(Id),
            UnitPrice REAL NOT NULL DEFAULT 0, DiscountRate REAL NOT NULL DEFAULT 0, VatRate REAL NOT NULL DEFAULT 0,
            NetAmount REAL NOT NULL DEFAULT 0, VatAmount REAL NOT NULL DEFAULT 0, SystemQty REAL, SortOrder INTEGER NOT NULL DEFAULT 0);

        -- Stok hareketleri: her belge kaydında yeniden üretilir (bkz. DocumentService). Stok miktarı = SUM(Qty).
        CREATE TABLE IF NOT EXISTS StockMoves (
            Id INTEGER PRIMARY KEY, DocumentId INTEGER NOT NULL REFERENCES Documents(Id) ON DELETE CASCADE,
            ProductId INTEGER NOT NULL REFERENCES Products(Id), WarehouseId INTEGER NOT NULL REFERENCES Warehouses(Id), Qty REAL NOT NULL);
        CREATE INDEX IF NOT EXISTS IX_StockMoves_Product ON StockMoves(ProductId, WarehouseId);

        CREATE TABLE IF NOT EXISTS CashAccounts (
            Id INTEGER PRIMARY KEY, Type INTEGER NOT NULL DEFAULT 0, Code TEXT, Name TEXT NOT NULL, Currency TEXT NOT NULL DEFAULT 'TRY',
            BankName TEXT, Branch TEXT, AccountNo TEXT, Iban TEXT, OpeningBalance REAL NOT NULL DEFAULT 0, Note TEXT, IsActive INTEGER NOT NULL DEFAULT 1);

        -- Kasa/banka hareketleri. Direction: +1 giriş, -1 çıkış. Virman iki satır üretir (LinkedId ile bağlı).
        CREATE TABLE IF NOT EXISTS CashMoves (
            Id INTEGER PRIMARY KEY, AccountId INTEGER NOT NULL REFERENCES CashAccounts(Id), Date TEXT NOT NULL, Kind INTEGER NOT NULL,
            Direction INTEGER NOT NULL, Amount REAL NOT NULL, PartyId INTEGER REFERENCES Parties(Id), Description TEXT, DocNo TEXT,
            DueDate TEXT, SerialNo TEXT, LinkedId INTEGER, ExpenseId INTEGER, CreatedAt TEXT);
        CREATE INDEX IF NOT EXISTS IX_CashMoves_Account ON CashMoves(AccountId, Date);

        CREATE TABLE IF NOT EXISTS ExpenseCategories (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS Expenses (
            Id INTEGER PRIMARY KEY, Date TEXT NOT NULL, CategoryId INTEGER NOT NULL REFERENCES ExpenseCategories(Id),
            AccountId INTEGER NOT NULL REFERENCES CashAccounts(Id), Amount REAL NOT NULL, VatRate REAL NOT NULL DEFAULT 0,
            Description TEXT, DocNo TEXT, CreatedAt TEXT);

        -- LordeVio ortak tabloları (bkz. shared/INTEGRATION.md)
        CREATE TABLE IF NOT EXISTS Cashiers (
            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL,
            PinHash TEXT, PinSalt TEXT,
            Role TEXT NOT NULL DEFAULT 'Kasiyer',
            WarehouseId INTEGER REFERENCES Warehouses(Id),
            CanApplyDiscount INTEGER NOT NULL DEFAULT 0, MaxDiscountPercent REAL NOT NULL DEFAULT 0,
            CanSwitchPartner INTEGER NOT NULL DEFAULT 0, CanSellOnCredit INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1, CreatedAt TEXT);

        CREATE TABLE IF NOT EXISTS Devices (
            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL,
            DeviceKey TEXT UNIQUE,
            ReceiptPrefix TEXT NOT NULL DEFAULT 'POS',
            WarehouseId INTEGER NOT NULL DEFAULT 1 REFERENCES Warehouses(Id),
            DefaultPartyId INTEGER REFERENCES Parties(Id),
            CashAccountId INTEGER REFERENCES CashAccounts(Id),
            CardAccountId INTEGER REFERENCES CashAccounts(Id),
            FiscalMode TEXT NOT NULL DEFAULT 'none',
            PavoSerialNumber TEXT, PavoIpAddress TEXT, PavoPort INTEGER NOT NULL DEFAULT 4567, PavoUseHttp INTEGER NOT NULL DEFAULT 0,
            MachineId TEXT, MachineName TEXT, AppVersion TEXT, LastSeen TEXT,
            IsActive INTEGER NOT NULL DEFAULT 1, Note TEXT, CreatedAt TEXT, QuickLayoutId INTEGER);

        CREATE TABLE IF NOT EXISTS PosShifts (
            Id INTEGER PRIMARY KEY, Id2 TEXT NOT NULL UNIQUE,
            DeviceId INTEGER REFERENCES Devices(Id), CashierId INTEGER, CashierName TEXT,
            OpenedAt TEXT NOT NULL, OpeningCash REAL NOT NULL DEFAULT 0,
            ClosedAt TEXT, ClosingCashCounted REAL, ClosingCashExpected REAL,
            Status TEXT NOT NULL DEFAULT 'OPEN',
            ReportJson TEXT);

        -- POS hızlı satış ekranı tasarımı (BelvoRo > Hızlı Satış Tasarımı). Boşsa POS, PosQuick işaretli ürünleri kategoriye göre gösterir.
        -- Birden fazla tasarım olabilir; her cihaz Devices.QuickLayoutId ile birini seçer (boşsa ilk tasarım).
        CREATE TABLE IF NOT EXISTS PosQuickLayouts (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS PosQuickGroups (
            Id INTEGER PRIMARY KEY, LayoutId INTEGER REFERENCES PosQuickLayouts(Id) ON DELETE CASCADE,
            Name TEXT NOT NULL, SortOrder INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS PosQuickItems (
            Id INTEGER PRIMARY KEY, GroupId INTEGER NOT NULL REFERENCES PosQuickGroups(Id) ON DELETE CASCADE,
            ProductId INTEGER NOT NULL REFERENCES Products(Id) ON DELETE CASCADE,
            Label TEXT, Color TEXT, Display TEXT, Image BLOB, SortOrder INTEGER NOT NULL DEFAULT 0);

        CREATE TABLE IF NOT EXISTS XsltTemplates (
            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Kind INTEGER NOT NULL DEFAULT 0, Content TEXT NOT NULL, IsDefault INTEGER NOT NULL DEFAULT 0);
        """;
}
