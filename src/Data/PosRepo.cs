/*
 * Reads and writes POS cashiers, devices, shifts and sales in SQLite through Dapper, and defines
 * the row types for the quick-sale grid. Each method opens its own connection with Db.Open and
 * disposes it before returning. The two Save overloads trim and check their input, then insert
 * when Id is 0 and update otherwise. Cashier PINs are stored as a random salt plus a SHA-256 hex
 * hash, and VerifyPin recomputes that hash to compare. The delete methods refuse when a row in
 * Documents still references the cashier or device.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BelvoRo.Data;

/// <summary>POS kasiyerleri, cihazlar (kasa istemcileri), hızlı satış izgara ürünleri ve vardiya/satış özetleri.</summary>
public static class PosRepo
{
    // ---------- PIN ----------

    public static bool IsValidPin(string pin) =>
        pin != null && pin.Length is >= 4 and <= 8 && pin.All(char.IsAsciiDigit);

    /// <summary>
    /// Makes a new salt from 16 random bytes, giving 32 uppercase hex characters. Each call draws a
    /// fresh salt, so the same PIN gives a different hash every time it is set.
    /// </summary>
    public static (string hash, string salt) HashPin(string pin)
    {
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        return (PinHashOf(salt, pin), salt);
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of salt + ":" + pin and returns 64 uppercase hex characters. Stored
    /// hashes only verify while the separator and encoding stay exactly as they are here.
    /// </summary>
    public static string PinHashOf(string salt, string pin) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + pin)));

    /// <summary>
    /// Returns false when the salt or hash is missing, so a cashier without a PIN never verifies.
    /// Ordinal comparison works because both sides come from Convert.ToHexString.
    /// </summary>
    public static bool VerifyPin(Cashier c, string pin) =>
        c.PinSalt != null && c.PinHash != null && string.Equals(PinHashOf(c.PinSalt, pin), c.PinHash, StringComparison.Ordinal);

    // ---------- Kasiyerler ----------

    public static List<Cashier> Cashiers(string? search = null)
    {
        using var conn = Db.Open();
        // Active cashiers come first. The LEFT JOIN keeps cashiers that have no warehouse, with a
        // null WarehouseName. A blank search becomes null and turns the filter off; otherwise the
        // trimmed text is wrapped in % to match substrings.
        return conn.Query<Cashier>(@"SELECT c.*, w.Name AS WarehouseName FROM Cashiers c LEFT JOIN Warehouses w ON w.Id=c.WarehouseId
WHERE (@s IS NULL OR c.Name LIKE @s) ORDER BY c.IsActive DESC, c.Name",
            new { s = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%" }).ToList();
    }

    public static Cashier? Cashier(long id)
    {
        using var conn = Db.Open();
        // Returns null when no row has this Id. WarehouseName is not joined here.
        return conn.QueryFirstOrDefault<Cashier>("SELECT * FROM Cashiers WHERE Id=@id", new { id });
    }

    public static void Save(Cashier c)
    {
        c.Name = c.Name.Trim();
        if (c.Name.Length == 0) throw new InvalidOperationException("Kasiyer adı zorunludur.");
        // Any role other than the two allowed values is quietly set to "Kasiyer".
        if (c.Role is not ("Kasiyer" or "Yönetici")) c.Role = "Kasiyer";
        // An empty NewPin keeps the existing PinHash and PinSalt, so an update can change other
        // fields without touching the PIN.
        if (!string.IsNullOrEmpty(c.NewPin))
        {
            if (!IsValidPin(c.NewPin)) throw new InvalidOperationException("PIN 4–8 haneli rakamlardan oluşmalıdır.");
            (c.PinHash, c.PinSalt) = HashPin(c.NewPin);
        }
        // This checks PinHash rather than NewPin, so a new cashier must end up with a hash from
        // some source.
        if (c.Id == 0 && string.IsNullOrEmpty(c.PinHash))
            throw new InvalidOperationException("Yeni kasiyer için PIN girin.");
        // For example, 150 becomes 100 and -5 becomes 0. The limit is then forced to 0 when
        // discounts are not allowed.
        c.MaxDiscountPercent = Math.Clamp(c.MaxDiscountPercent, 0m, 100m);
        if (!c.CanApplyDiscount) c.MaxDiscountPercent = 0m;
        using var conn = Db.Open();
        if (c.Id == 0)
        {
            // The INSERT and last_insert_rowid() run in one command. The new Id is written back,
            // so a later Save of the same object updates instead of inserting.
            c.Id = conn.ExecuteScalar<long>(@"INSERT INTO Cashiers(Name, PinHash, PinSalt, Role, WarehouseId, CanApplyDiscount, MaxDiscountPercent, CanSwitchPartner, CanSellOnCredit, IsActive, CreatedAt)
VALUES (@Name, @PinHash, @PinSalt, @Role, @WarehouseId, @CanApplyDiscount, @MaxDiscountPercent, @CanSwitchPartner, @CanSellOnCredit, @IsActive, datetime('now','localtime'));
SELECT last_insert_rowid();", c);
        }
        else
        {
            // PinHash and PinSalt are written from the object as they are. The object must
            // therefore be loaded with its current values, as Cashier(id) does with SELECT *, or
            // the stored PIN is replaced.
            conn.Execute(@"UPDATE Cashiers SET Name=@Name, PinHash=@PinHash, PinSalt=@PinSalt, Role=@Role, WarehouseId=@WarehouseId, CanApplyDiscount=@CanApplyDiscount,
    MaxDiscountPercent=@MaxDiscountPercent, CanSwitchPartner=@CanSwitchPartner, CanSellOnCredit=@CanSellOnCredit, IsActive=@IsActive WHERE Id=@Id", c);
        }
        // Cleared so that saving again does not hash the PIN a second time with a new salt.
        c.NewPin = null;
    }

    public static void DeleteCashier(long id)
    {
        using var conn = Db.Open();
        // A cashier referenced by any POS document cannot be deleted; the message suggests setting
        // it inactive.
        if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM Documents WHERE PosCashierId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu kasiyerin POS satışları var, silinemez. Pasif yapabilirsiniz.");
        conn.Execute("DELETE FROM Cashiers WHERE Id=@id", new { id });
    }

    // ---------- Cihazlar ----------

    public static List<Device> Devices(string? search = null)
    {
        using var conn = Db.Open();
        // QuickLayoutName falls back to the name of the lowest-Id layout in parentheses when the
        // device has no matching layout, e.g. "(Ana)". CashAccounts is joined twice under separate
        // aliases, once for the cash account and once for the card account. The search matches the
        // device name, its key or its machine name.
        return conn.Query<Device>(@"SELECT d.*, w.Name AS WarehouseName, p.Title AS DefaultPartyTitle, ca.Name AS CashAccountName, cc.Name AS CardAccountName,
       COALESCE(ql.Name, '(' || (SELECT Name FROM PosQuickLayouts ORDER BY Id LIMIT 1) || ')') AS QuickLayoutName
FROM Devices d LEFT JOIN Warehouses w ON w.Id=d.WarehouseId LEFT JOIN Parties p ON p.Id=d.DefaultPartyId
LEFT JOIN PosQuickLayouts ql ON ql.Id=d.QuickLayoutId
LEFT JOIN CashAccounts ca ON ca.Id=d.CashAccountId LEFT JOIN CashAccounts cc ON cc.Id=d.CardAccountId
WHERE (@s IS NULL OR d.Name LIKE @s OR d.DeviceKey LIKE @s OR d.MachineName LIKE @s) ORDER BY d.IsActive DESC, d.Name",
            new { s = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%" }).ToList();
    }

    public static Device? Device(long id)
    {
        using var conn = Db.Open();
        return conn.QueryFirstOrDefault<Device>("SELECT * FROM Devices WHERE Id=@id", new { id });
    }

    /// <summary>Anahtar cihaz Id'si + rastgele elde edilir.</summary>
    public static string NewDeviceKey(long id) => $"{id}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(4))}";

    public static void Save(Device d)
    {
        d.Name = d.Name.Trim();
        if (d.Name.Length == 0) throw new InvalidOperationException("Cihaz adı zorunludur.");
        // For example, " pos " becomes "POS". A null prefix becomes "" and fails the three-letter
        // check below.
        d.ReceiptPrefix = (d.ReceiptPrefix ?? "").Trim().ToUpperInvariant();
        if (d.ReceiptPrefix.Length != 3 || !d.ReceiptPrefix.All(char.IsAsciiLetter))
            throw new InvalidOperationException("Fiş öneki tam 3 harf olmalıdır (ör. POS).");
        // Any fiscal mode other than "none" or "pavo" is set to "none".
        d.FiscalMode = d.FiscalMode is "none" or "pavo" ? d.FiscalMode : "none";
        // A port outside 1–65535 is replaced with 4567.
        if (d.PavoPort <= 0 || d.PavoPort > 65535) d.PavoPort = 4567;
        using var conn = Db.Open();
        // The transaction makes the insert and the key write commit together. The key is built
        // from the Id, which exists only after the insert.
        using var tx = conn.BeginTransaction();
        if (d.Id == 0)
        {
            d.Id = conn.ExecuteScalar<long>(@"INSERT INTO Devices(Name, ReceiptPrefix, WarehouseId, DefaultPartyId, CashAccountId, CardAccountId, FiscalMode, PavoSerialNumber, PavoIpAddress,
    PavoPort, PavoUseHttp, IsActive, Note, QuickLayoutId, CreatedAt)
VALUES (@Name, @ReceiptPrefix, @WarehouseId, @DefaultPartyId, @CashAccountId, @CardAccountId, @FiscalMode, @PavoSerialNumber, @PavoIpAddress,
    @PavoPort, @PavoUseHttp, @IsActive, @Note, @QuickLayoutId, datetime('now','localtime'));
SELECT last_insert_rowid();", d, tx);
        }
        else
        {
            conn.Execute(@"UPDATE Devices SET Name=@Name, ReceiptPrefix=@ReceiptPrefix, WarehouseId=@WarehouseId, DefaultPartyId=@DefaultPartyId, CashAccountId=@CashAccountId,
    CardAccountId=@CardAccountId, FiscalMode=@FiscalMode, PavoSerialNumber=@PavoSerialNumber, PavoIpAddress=@PavoIpAddress, PavoPort=@PavoPort,
    PavoUseHttp=@PavoUseHttp, IsActive=@IsActive, Note=@Note, QuickLayoutId=@QuickLayoutId WHERE Id=@Id", d, tx);
        }
        // An existing key is kept, so devices already set up with it go on matching. A key is only
        // generated when none is set, e.g. Id 12 gives "12." followed by 8 hex characters.
        if (string.IsNullOrEmpty(d.DeviceKey))
        {
            d.DeviceKey = NewDeviceKey(d.Id);
            conn.Execute("UPDATE Devices SET DeviceKey=@DeviceKey WHERE Id=@Id", d, tx);
        }
        tx.Commit();
    }

    /// <summary>
    /// The old key is overwritten and the new one is returned to the caller. If no row has this Id,
    /// nothing is updated but a key is still returned.
    /// </summary>
    public static string RegenerateKey(long id)
    {
        var key = NewDeviceKey(id);
        using var conn = Db.Open();
        conn.Execute("UPDATE Devices SET DeviceKey=@key WHERE Id=@id", new { key, id });
        return key;
    }

    public static void DeleteDevice(long id)
    {
        using var conn = Db.Open();
        // Shifts that point at the device are detached by setting DeviceId to NULL, and the device
        // is then deleted in the same transaction. This keeps the shift history.
        if (conn.ExecuteScalar<long>("SELECT COUNT(*) FROM Documents WHERE PosDeviceId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu cihazın POS satışları var, silinemez. Pasif yapabilirsiniz.");
        using var tx = conn.BeginTransaction();
        conn.Execute("UPDATE PosShifts SET DeviceId=NULL WHERE DeviceId=@id", new { id }, tx);
        conn.Execute("DELETE FROM Devices WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    // ---------- Vardiyalar & satışlar (masaüstü özet) ----------

    public static List<PosShift> Shifts(DateTime from, DateTime to, string? search = null)
    {
        using var conn = Db.Open();
        // date() compares calendar days only, so both ends of the range include the whole day
        // whatever time parts from and to carry. The search covers the cashier name, the device
        // name and Id2.
        return conn.Query<PosShift>(@"SELECT s.*, d.Name AS DeviceName FROM PosShifts s LEFT JOIN Devices d ON d.Id=s.DeviceId
WHERE date(s.OpenedAt) BETWEEN date(@from) AND date(@to)
  AND (@s IS NULL OR s.CashierName LIKE @s OR d.Name LIKE @s OR s.Id2 LIKE @s)
ORDER BY s.OpenedAt DESC",
            new { from, to, s = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%" }).ToList();
    }

    /// <summary>
    /// One row of the desktop sales list, filled by Sales through column aliases that match these
    /// property names.
    /// </summary>
    public sealed class PosSale
    {
        public long Id { get; set; }
        public string No { get; set; } = "";
        public DateTime Date { get; set; }
        public string? PartyTitle { get; set; }
        public string? DeviceName { get; set; }
        public string? CashierName { get; set; }
        public string? WarehouseName { get; set; }
        public decimal VatTotal { get; set; }
        public decimal GrandTotal { get; set; }
        public decimal Paid { get; set; }
        /// <summary>
        /// For example, GrandTotal 150 and Paid 100 give 50. The value is negative when more than
        /// the total has been paid.
        /// </summary>
        public decimal Remaining => GrandTotal - Paid;
        public string? Note { get; set; }
    }

    public static List<PosSale> Sales(DateTime from, DateTime to, string? search = null)
    {
        using var conn = Db.Open();
        // Paid adds the CashMoves amounts with Kind 0 whose DocNo and party match the document. IS
        // lets a null PartyId match a null PartyId. The result is 0 when there are no such moves.
        // Only DocType 20 is listed, newest first, with Id breaking ties.
        return conn.Query<PosSale>(@"SELECT d.Id, d.No, d.Date, p.Title AS PartyTitle, dv.Name AS DeviceName, cs.Name AS CashierName, w.Name AS WarehouseName,
       d.VatTotal, d.GrandTotal, d.Note,
       COALESCE((SELECT SUM(c.Amount) FROM CashMoves c WHERE c.Kind=0 AND c.DocNo=d.No AND c.PartyId IS d.PartyId), 0) AS Paid
FROM Documents d
LEFT JOIN Parties p ON p.Id=d.PartyId LEFT JOIN Devices dv ON dv.Id=d.PosDeviceId
LEFT JOIN Cashiers cs ON cs.Id=d.PosCashierId LEFT JOIN Warehouses w ON w.Id=d.WarehouseId
WHERE d.DocType=20 AND date(d.Date) BETWEEN date(@from) AND date(@to)
  AND (@s IS NULL OR d.No LIKE @s OR p.Title LIKE @s OR dv.Name LIKE @s OR cs.Name LIKE @s)
ORDER BY d.Date DESC, d.Id DESC",
            new { from, to, s = string.IsNullOrWhiteSpace(search) ? null : $"%{search.Trim()}%" }).ToList();
    }
}

/// <summary>Hızlı satış bölmesi: ızgara düzenleri, gruplar (butonlar) ve grup ürünleri.</summary>
public sealed class QuickLayout
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Bu düzeni kullanan cihaz sayısı (yönetimde gösterilir).</summary>
    public long DeviceCount { get; set; }
    /// <summary>
    /// For example, "Ana  ·  3 cihaz". The count is left out when no device uses the layout.
    /// </summary>
    public string Display => DeviceCount > 0 ? $"{Name}  ·  {DeviceCount} cihaz" : Name;
}

public sealed class QuickGroup
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public long ItemCount { get; set; }
}

public sealed class QuickItem
{
    public long Id { get; set; }
    public long GroupId { get; set; }
    public long ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? ProductCode { get; set; }
    public decimal SalePrice { get; set; }            // KDV dahil birim fiyat
    public string? Label { get; set; }                 // buton üzerindeki görünen ad
    public string? Color { get; set; }                 // buton arka plan rengi (#RRGGBB)
    public string? Display { get; set; }               // null/'text' = adı yaz · 'image' = resmi tam göster
    public byte[]? Image { get; set; }                 // özel resim (boyutlandırılmış PNG/JPEG)
    public byte[]? ProductImage { get; set; }          // stok kartı resmi (yedek)
    public int SortOrder { get; set; }
    /// <summary>
    /// Falls back to the product name when the label is null or whitespace.
    /// </summary>
    public string Caption => string.IsNullOrWhiteSpace(Label) ? ProductName : Label!;
    /// <summary>
    /// An empty custom image counts as missing, so the stock card image is used instead.
    /// </summary>
    public byte[]? EffectiveImage => (Image != null && Image.Length > 0) ? Image : ProductImage;
}
