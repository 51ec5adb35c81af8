/*
 * Data access over a SQLite database through Dapper. Every public method opens its own connection
 * with Db.Open and disposes it before returning, so calls share no connection state. Saves follow
 * one pattern: an Id of 0 means insert, and the new rowid is written back onto the object; any
 * other Id means update. Writes that touch several tables run in one transaction committed as the
 * last step, so an exception before Commit undoes all of them when the transaction is disposed.
 * Stock, cash and party balances are not stored. Each read computes them again from StockMoves,
 * Documents and CashMoves.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using BelvoRo.Services;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BelvoRo.Data;

/// <summary>Ortak sorgu/komut katmanı.</summary>
public static class Repo
{
    // ---------- Ayarlar ----------
    public static string? GetSetting(string key)
    {
        using var cn = Db.Open();
        // If the key has no row, the result is null, so an absent key looks the same as one stored
        // as NULL.
        return cn.ExecuteScalar<string?>("SELECT Value FROM Settings WHERE Key=@key", new { key });
    }
    public static void SetSetting(string key, string? value)
    {
        using var cn = Db.Open();
        // An upsert: excluded.Value is the value this INSERT proposed. ON CONFLICT(Key) needs Key
        // to carry a unique or primary-key constraint.
        cn.Execute("INSERT INTO Settings(Key, Value) VALUES (@key, @value) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value", new { key, value });
    }

    // ---------- Kategori ----------
    public static List<Category> Categories()
    {
        using var cn = Db.Open();
        // A correlated subquery counts each category's products. The ORDER BY lists system rows
        // first and then sorts by name.
        return cn.Query<Category>("SELECT c.*, (SELECT COUNT(*) FROM Products p WHERE p.CategoryId=c.Id) AS ProductCount FROM Categories c ORDER BY c.IsSystem DESC, c.Name").ToList();
    }
    /// <summary>
    /// Only Name is written, so this method never sets IsSystem.
    /// </summary>
    public static void Save(Category c)
    {
        using var cn = Db.Open();
        // INSERT and last_insert_rowid run as one command on the same connection, so the value
        // returned is this row's new Id. It is stored on c so a second save updates the row
        // instead of inserting it again.
        if (c.Id == 0) c.Id = cn.ExecuteScalar<long>("INSERT INTO Categories(Name) VALUES (@Name); SELECT last_insert_rowid();", c);
        else cn.Execute("UPDATE Categories SET Name=@Name WHERE Id=@Id", c);
    }
    public static void DeleteCategory(long id)
    {
        // Id 1 is fixed as the fallback category. The reassignment below moves orphaned products
        // onto it, so it cannot go.
        if (id == 1) throw new InvalidOperationException("“Genel” kategorisi sistem kaydıdır, silinemez.");
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Reassign first so no product is left pointing at a removed category; the IsSystem=0
        // guards leave system rows and their products in place.
        cn.Execute("UPDATE Products SET CategoryId=1 WHERE CategoryId=@id AND EXISTS (SELECT 1 FROM Categories WHERE Id=@id AND IsSystem=0)", new { id }, tx);
        cn.Execute("DELETE FROM Categories WHERE Id=@id AND IsSystem=0", new { id }, tx);
        tx.Commit();
    }

    // ---------- Birim ----------
    public static List<Unit> Units()
    {
        using var cn = Db.Open();
        // Ordered by Id, so units appear in the order they were created.
        return cn.Query<Unit>("SELECT * FROM Units ORDER BY Id").ToList();
    }
    public static void Save(Unit u)
    {
        using var cn = Db.Open();
        // The code is normalised before both insert and update, so " pcs" and "PCS" are stored
        // alike. A null UblCode throws here, before any SQL runs.
        u.UblCode = u.UblCode.Trim().ToUpperInvariant();
        if (u.Id == 0) u.Id = cn.ExecuteScalar<long>("INSERT INTO Units(Name, UblCode) VALUES (@Name, @UblCode); SELECT last_insert_rowid();", u);
        else cn.Execute("UPDATE Units SET Name=@Name, UblCode=@UblCode WHERE Id=@Id", u);
    }
    public static void DeleteUnit(long id)
    {
        using var cn = Db.Open();
        // The unit is refused while any product refers to it. Nothing is reassigned the way
        // DeleteCategory does.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Products WHERE UnitId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu birim stok kartlarında kullanılıyor, silinemez.");
        cn.Execute("DELETE FROM Units WHERE Id=@id", new { id });
    }

    // ---------- Depo ----------
    public static List<Warehouse> Warehouses()
    {
        using var cn = Db.Open();
        // The warehouse flagged IsDefault is listed first.
        return cn.Query<Warehouse>("SELECT * FROM Warehouses ORDER BY IsDefault DESC, Name").ToList();
    }
    public static void Save(Warehouse w)
    {
        using var cn = Db.Open();
        if (w.Id == 0) w.Id = cn.ExecuteScalar<long>("INSERT INTO Warehouses(Name) VALUES (@Name); SELECT last_insert_rowid();", w);
        else cn.Execute("UPDATE Warehouses SET Name=@Name WHERE Id=@Id", w);
    }
    public static void DeleteWarehouse(long id)
    {
        // Id 1 is refused whatever its IsDefault flag says. Any other warehouse is refused only if
        // stock moves point at it.
        if (id == 1) throw new InvalidOperationException("Varsayılan depo silinemez.");
        using var cn = Db.Open();
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM StockMoves WHERE WarehouseId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu depoda stok hareketi var, silinemez.");
        cn.Execute("DELETE FROM Warehouses WHERE Id=@id", new { id });
    }

    // ---------- Masraf türü ----------
    public static List<ExpenseCategory> ExpenseCategories()
    {
        using var cn = Db.Open();
        return cn.Query<ExpenseCategory>("SELECT * FROM ExpenseCategories ORDER BY Name").ToList();
    }
    public static void Save(ExpenseCategory c)
    {
        using var cn = Db.Open();
        if (c.Id == 0) c.Id = cn.ExecuteScalar<long>("INSERT INTO ExpenseCategories(Name) VALUES (@Name); SELECT last_insert_rowid();", c);
        else cn.Execute("UPDATE ExpenseCategories SET Name=@Name WHERE Id=@Id", c);
    }
    public static void DeleteExpenseCategory(long id)
    {
        using var cn = Db.Open();
        // The type is refused while any expense uses it, because Save(Expense) looks up its name
        // for the linked cash move text.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Expenses WHERE CategoryId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu masraf türüne ait kayıtlar var, silinemez.");
        cn.Execute("DELETE FROM ExpenseCategories WHERE Id=@id", new { id });
    }

    // ---------- Stok kartı ----------
    public static List<Product> Products(string? search = null, long? warehouseId = null)
    {
        using var cn = Db.Open();
        // Barcodes come back as one comma-separated string. Stock is the sum of signed Qty over
        // the product's moves, limited to one warehouse when @wh is set, and COALESCE gives 0 for
        // a product with no moves. The inner joins leave out any product whose category or unit
        // row is missing. The search matches name, code or any of the product's barcodes.
        const string sql = @"SELECT p.*, c.Name AS CategoryName, u.Name AS UnitName, u.UblCode AS UnitCode,
       (SELECT group_concat(Barcode, ', ') FROM ProductBarcodes b WHERE b.ProductId=p.Id) AS Barcodes,
       COALESCE((SELECT SUM(Qty) FROM StockMoves m WHERE m.ProductId=p.Id AND (@wh IS NULL OR m.WarehouseId=@wh)), 0) AS Stock
FROM Products p
JOIN Categories c ON c.Id=p.CategoryId
JOIN Units u ON u.Id=p.UnitId
WHERE (@s IS NULL OR p.Name LIKE @s OR p.Code LIKE @s OR EXISTS(SELECT 1 FROM ProductBarcodes b WHERE b.ProductId=p.Id AND b.Barcode LIKE @s))
ORDER BY p.Name";
        return cn.Query<Product>(sql, new
        {
            s = string.IsNullOrWhiteSpace(search) ? null : "%" + search!.Trim() + "%",
            wh = warehouseId
        }).ToList();
    }
    public static Product? ProductByBarcode(string barcode)
    {
        using var cn = Db.Open();
        // The code matches either a barcode row or the product's own Code. LIMIT 1 returns a
        // single row if one product has the barcode and another has it as its code; no ORDER BY
        // decides which.
        return cn.QueryFirstOrDefault<Product>(
            @"SELECT p.*, u.Name AS UnitName, u.UblCode AS UnitCode FROM Products p JOIN Units u ON u.Id=p.UnitId
WHERE p.Id = (SELECT ProductId FROM ProductBarcodes WHERE Barcode=@barcode) OR p.Code=@barcode LIMIT 1", new { barcode = barcode.Trim() });
    }
    public static Product? Product(long id)
    {
        using var cn = Db.Open();
        // Only the unit is joined here. Unlike Products(), no category name, barcode list or stock
        // column is selected.
        return cn.QueryFirstOrDefault<Product>(
            "SELECT p.*, u.Name AS UnitName, u.UblCode AS UnitCode FROM Products p JOIN Units u ON u.Id=p.UnitId WHERE p.Id=@id", new { id });
    }
    public static List<string> Barcodes(long productId)
    {
        using var cn = Db.Open();
        // Ordered by Id, so the list keeps the order Save inserted them in.
        return cn.Query<string>("SELECT Barcode FROM ProductBarcodes WHERE ProductId=@productId ORDER BY Id", new { productId }).ToList();
    }

    /// <summary>Kayıtlı ürünün resim kayıtları.</summary>
    public static List<(long Id, byte[] Data)> Images(long productId)
    {
        using var cn = Db.Open();
        // The tuple is filled by column position: Id first, then Data. SortOrder is the 0-based
        // index Save writes, and Id breaks ties.
        return cn.Query<(long, byte[])>("SELECT Id, Data FROM ProductImages WHERE ProductId=@productId ORDER BY SortOrder, Id", new { productId }).ToList();
    }
    /// <summary>Ürünün ilk resim verisi (yoksa null).</summary>
    public static byte[]? FirstImage(long productId)
    {
        using var cn = Db.Open();
        // Uses the same order as Images, so this is the first element Images would return.
        return cn.ExecuteScalar<byte[]?>("SELECT Data FROM ProductImages WHERE ProductId=@productId ORDER BY SortOrder, Id LIMIT 1", new { productId });
    }

    /// <summary>Başlangıç deseni basamakla bitiyorsa geçerlidir ("5", "1000001", "ABC001"...).</summary>
    public static bool IsValidCodeStart(string start) => start.Length > 0 && char.IsDigit(start[^1]);

    /// <summary>Başlangıç deseninden sonraki kullanılmamış kodu üretir.</summary>
    public static string? NextProductCode(IDbConnection? cn = null, IDbTransaction? tx = null)
    {
        // The start pattern comes from settings. A pattern that does not end in a digit yields
        // null, and Save then writes a null Code.
        var pattern = AppSettings.ProductCodeStart.Trim();
        if (!IsValidCodeStart(pattern)) return null;

        // Scans back over the trailing digits. For "ABC009", d ends at 3, giving prefix "ABC", a
        // width of 3 and a starting value of 9. A digit tail too long for long makes long.Parse
        // throw.
        var d = pattern.Length;
        while (d > 0 && char.IsDigit(pattern[d - 1])) d--;
        var prefix = pattern[..d];
        var width = pattern.Length - d;
        var next = long.Parse(pattern[d..]);

        // The connection is disposed only if this method opened it. A caller's connection and
        // transaction stay open, and passing tx lets the query see rows written earlier in that
        // same uncommitted transaction.
        var own = cn == null;
        cn ??= Db.Open();
        try
        {
            // A prefix match done with substr, so LIKE wildcards in the prefix have no effect. An
            // empty prefix (pattern of digits only) matches every non-null code.
            foreach (var code in cn.Query<string>(
                         "SELECT Code FROM Products WHERE Code IS NOT NULL AND substr(Code, 1, length(@p)) = @p",
                         new { p = prefix }, tx))
            {
                var tail = code[prefix.Length..];
                // Only tails that are all digits and at least as wide as the pattern count. With
                // pattern "ABC001" and codes ABC001, ABC014, ABC7 and ABCX1, the last two are
                // skipped and next becomes 15.
                if (tail.Length < width || !tail.All(char.IsDigit)) continue;
                // The result is one above the highest number in use, not the first gap. With no
                // matching codes the pattern itself, "ABC001", is returned.
                if (long.TryParse(tail, out var n) && n >= next) next = n + 1;
            }
        }
        finally
        {
            if (own) cn.Dispose();
        }
        // PadLeft only pads and never truncates, so after ABC999 the next code is "ABC1000".
        return prefix + next.ToString().PadLeft(width, '0');
    }

    /// <summary>
    /// Stok kartı + barkod(lar) + görseller. Kod boşsa otomatik üretilir.
    /// Barkod başka bir stok kartında kullanılıyorsa hata atar.
    /// </summary>
    public static void Save(Product p, IEnumerable<string> barcodes, IEnumerable<byte[]> images)
    {
        // The barcodes are materialised once, so ResolveOrigin and the insert loop below see the
        // same items, and a lazy source is enumerated only here.
        barcodes = barcodes.ToList();
        p.Origin = BelvoRo.Data.Product.ResolveOrigin(p.Origin, barcodes);

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();

        // Kept because the insert below overwrites p.Id, and a barcode clash must be able to reset
        // it.
        var isNew = p.Id == 0;
        if (p.Id == 0)
        {
            // A code is generated when none was entered. It is also regenerated when the code is
            // still AutoCode and that code is already taken, for example by another card saved
            // after the editor proposed it. NextProductCode runs inside this transaction on the
            // same connection.
            if (string.IsNullOrWhiteSpace(p.Code) || (p.Code == p.AutoCode
                && cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Products WHERE Code=@Code", p, tx) > 0))
                p.Code = NextProductCode(cn, tx);

            // CreatedAt is set only on insert, in SQLite local time. The UPDATE branch leaves it
            // alone.
            p.Id = cn.ExecuteScalar<long>(@"INSERT INTO Products(Code, Name, CategoryId, UnitId, VatRate, PurchasePrice, SalePrice, PriceIncludesVat, CriticalLevel, Gtip, Brand, Description, IsActive, Origin, PosQuick, CreatedAt)
VALUES (@Code, @Name, @CategoryId, @UnitId, @VatRate, @PurchasePrice, @SalePrice, @PriceIncludesVat, @CriticalLevel, @Gtip, @Brand, @Description, @IsActive, @Origin, @PosQuick, datetime('now','localtime'));
SELECT last_insert_rowid();", p, tx);
        }
        else cn.Execute(
            @"UPDATE Products SET Code=@Code, Name=@Name, CategoryId=@CategoryId, UnitId=@UnitId, VatRate=@VatRate, PurchasePrice=@PurchasePrice,
    SalePrice=@SalePrice, PriceIncludesVat=@PriceIncludesVat, CriticalLevel=@CriticalLevel, Gtip=@Gtip, Brand=@Brand,
    Description=@Description, IsActive=@IsActive, Origin=@Origin, PosQuick=@PosQuick WHERE Id=@Id", p, tx);

        // The barcodes are replaced as a whole. Because this card's old rows are deleted first,
        // the clash check below finds only other products' barcodes.
        cn.Execute("DELETE FROM ProductBarcodes WHERE ProductId=@Id", p, tx);
        // Entries are trimmed, blanks are dropped and exact duplicates are collapsed. [" 86901 ",
        // "86901", ""] inserts the single barcode "86901".
        foreach (var b in barcodes
                     .Select(b => b.Trim())
                     .Where(b => b.Length > 0)
                     .Distinct())
        {
            var other = cn.ExecuteScalar<string?>(
                "SELECT p.Name FROM ProductBarcodes b JOIN Products p ON p.Id=b.ProductId WHERE b.Barcode=@b",
                new { b }, tx);
            // A clash throws before Commit, so disposing the transaction rolls back the whole
            // save, including the product row; a new card's Id is cleared again so a retry from
            // the still-open editor inserts it instead of updating a row that does not exist.
            if (other != null)
            {
                if (isNew) p.Id = 0;
                throw new InvalidOperationException($"“{b}” barkodu zaten “{other}” stok kartında kullanılıyor.");
            }
            // The anonymous object names the column parameter Id, taken from p.Id, which is the
            // fresh rowid for a new card.
            cn.Execute("INSERT INTO ProductBarcodes(ProductId, Barcode) VALUES (@Id, @b)", new { p.Id, b }, tx);
        }

        // Images are also replaced as a whole. i++ is a post-increment, so the first image gets
        // SortOrder 0, then 1, and so on.
        cn.Execute("DELETE FROM ProductImages WHERE ProductId=@Id", p, tx);
        var i = 0;
        foreach (var img in images)
            cn.Execute("INSERT INTO ProductImages(ProductId, Data, SortOrder) VALUES (@Id, @img, @i)", new { p.Id, img, i = i++ }, tx);

        // The card, its barcodes and its images become visible together only at this point.
        tx.Commit();
    }

    public static void DeleteProduct(long id)
    {
        using var cn = Db.Open();
        // Only document lines block deletion. A card used in documents can only be made inactive.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM DocumentLines WHERE ProductId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu stok kartı belgelerde kullanılmış. Silmek yerine pasif yapabilirsiniz.");
        cn.Execute("DELETE FROM Products WHERE Id=@id", new { id });
    }

    /// <summary>Depo bazında stok miktarı.</summary>
    public static decimal StockOf(long productId, long? warehouseId = null)
    {
        using var cn = Db.Open();
        // A null warehouse sums across all warehouses. Qty is signed, inflow positive and outflow
        // negative, and a product with no moves returns 0.
        return cn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Qty),0) FROM StockMoves WHERE ProductId=@productId AND (@warehouseId IS NULL OR WarehouseId=@warehouseId)", new { productId, warehouseId });
    }
    public static List<StockMoveRow> StockMovesOf(long productId)
    {
        using var cn = Db.Open();
        // Document moves are ordered by document date, with document Id breaking ties. No running
        // total is computed here.
        return cn.Query<StockMoveRow>(
            @"SELECT d.Date, d.No, d.DocType, w.Name AS WarehouseName, m.Qty FROM StockMoves m
JOIN Documents d ON d.Id=m.DocumentId JOIN Warehouses w ON w.Id=m.WarehouseId
WHERE m.ProductId=@productId ORDER BY d.Date, d.Id", new { productId }).ToList();
    }

    // ---------- Cari ----------
    /// <summary>Cari bakiyesine hareket tutarını yansıtan katkı (satış/alış belgeleri + kasa hareketleri).</summary>
    private const string PartyBalanceSql = @"COALESCE((SELECT SUM(d.GrandTotal * d.ExchangeRate * CASE d.DocType WHEN 1 THEN 1 WHEN 20 THEN 1 WHEN 4 THEN 1 WHEN 2 THEN -1 WHEN 3 THEN -1 ELSE 0 END)
          FROM Documents d WHERE d.PartyId = p.Id), 0)
+ COALESCE((SELECT SUM(-c.Direction * c.Amount) FROM CashMoves c WHERE c.PartyId = p.Id), 0)";

    public static List<Party> Parties(PartyKind? kind = null, string? search = null)
    {
        using var cn = Db.Open();
        // PartyBalanceSql adds document totals converted with ExchangeRate: types 1, 4 and 20 add,
        // 2 and 3 subtract, others count 0. It then subtracts Direction×Amount of the party's cash
        // moves. A sale of 1000 at rate 1 plus a cash move of 400 with Direction 1 gives 600. Rows
        // of Kind 2 pass every kind filter.
        const string sql = @"SELECT p.*, " + PartyBalanceSql + @" AS Balance FROM Parties p
WHERE (@kind IS NULL OR p.Kind=@kind OR p.Kind=2)
  AND (@s IS NULL OR p.Title LIKE @s OR p.Code LIKE @s OR p.TaxNo LIKE @s OR p.Phone LIKE @s)
ORDER BY p.Title";
        return cn.Query<Party>(sql, new
        {
            kind = (int?)kind,
            s = string.IsNullOrWhiteSpace(search) ? null : "%" + search!.Trim() + "%"
        }).ToList();
    }
    public static Party? Party(long id)
    {
        using var cn = Db.Open();
        // Uses the same balance expression as the list, so a single party shows the same Balance
        // it has in Parties().
        return cn.QueryFirstOrDefault<Party>(
            "SELECT p.*, " + PartyBalanceSql + " AS Balance FROM Parties p WHERE p.Id=@id", new { id });
    }
    public static void Save(Party p)
    {
        // Kişinin Adı/Soyadı girilmiş ama Ünvanı boşsa, Ünvan boş kalmasın.
        if (p.IsPerson && string.IsNullOrWhiteSpace(p.Title))
            p.Title = (p.FirstName + " " + p.LastName).Trim();
        using var cn = Db.Open();
        // CreatedAt is written only on insert. The UPDATE keeps the original value.
        if (p.Id == 0)
        {
            p.Id = cn.ExecuteScalar<long>(
                @"INSERT INTO Parties(Kind, Code, Title, IsPerson, FirstName, LastName, TaxNo, TaxOffice, Address, District, City, Country, PostalCode,
    Phone, Email, Web, IsEInvoice, EInvoiceAlias, Iban, Note, IsActive, CreatedAt)
VALUES (@Kind, @Code, @Title, @IsPerson, @FirstName, @LastName, @TaxNo, @TaxOffice, @Address, @District, @City, @Country, @PostalCode,
    @Phone, @Email, @Web, @IsEInvoice, @EInvoiceAlias, @Iban, @Note, @IsActive, datetime('now','localtime'));
SELECT last_insert_rowid();", p);
        }
        else
            cn.Execute(
                @"UPDATE Parties SET Kind=@Kind, Code=@Code, Title=@Title, IsPerson=@IsPerson, FirstName=@FirstName, LastName=@LastName, TaxNo=@TaxNo,
    TaxOffice=@TaxOffice, Address=@Address, District=@District, City=@City, Country=@Country, PostalCode=@PostalCode, Phone=@Phone,
    Email=@Email, Web=@Web, IsEInvoice=@IsEInvoice, EInvoiceAlias=@EInvoiceAlias, Iban=@Iban, Note=@Note, IsActive=@IsActive WHERE Id=@Id", p);
    }
    public static void DeleteParty(long id)
    {
        using var cn = Db.Open();
        // One round trip adds the document count and the cash-move count. Any non-zero total
        // refuses the delete.
        if (cn.ExecuteScalar<long>("SELECT (SELECT COUNT(*) FROM Documents WHERE PartyId=@id) + (SELECT COUNT(*) FROM CashMoves WHERE PartyId=@id)", new { id }) > 0)
            throw new InvalidOperationException("Bu cariye ait belge veya kasa hareketi var, silinemez.");
        cn.Execute("DELETE FROM Parties WHERE Id=@id", new { id });
    }

    /// <summary>Cari hesap ekstresi: hareketler (belgeler ve kasa hareketleri) ve yürüyen bakiye.</summary>
    public static List<StatementRow> Statement(long partyId)
    {
        using var cn = Db.Open();
        // Documents and cash moves are merged into one timeline with the same signs as
        // PartyBalanceSql: types 1, 4 and 20 and cash with Direction < 0 are debits, types 2 and 3
        // and Direction > 0 are credits. Document rows get an empty Type to be filled below.
        // Within one date, rows sort by the Id of their own table.
        var rows = cn.Query<StatementRow>(
            @"SELECT Date, Type, No, Description, Debit, Credit FROM (
  SELECT d.Date AS Date, d.DocType AS T, '' AS Type, d.No AS No, d.Note AS Description,
         CASE WHEN d.DocType IN (1,4,20) THEN d.GrandTotal*d.ExchangeRate ELSE 0 END AS Debit,
         CASE WHEN d.DocType IN (2,3) THEN d.GrandTotal*d.ExchangeRate ELSE 0 END AS Credit, d.Id AS Ord
  FROM Documents d WHERE d.PartyId=@partyId AND d.DocType IN (1,2,3,4,20)
  UNION ALL
  SELECT c.Date, -1, CASE c.Kind WHEN 0 THEN 'Tahsilat' WHEN 1 THEN 'Ödeme' ELSE 'Kasa' END, c.DocNo, c.Description,
         CASE WHEN c.Direction < 0 THEN c.Amount ELSE 0 END, CASE WHEN c.Direction > 0 THEN c.Amount ELSE 0 END, c.Id
  FROM CashMoves c WHERE c.PartyId=@partyId
) ORDER BY Date, Ord", new { partyId }).ToList();
        // The outer SELECT drops the inner T column, so document types are fetched again here and
        // keyed by No. If several documents share a No, the first type returned is used for all of
        // them.
        var docTypes = cn.Query<(string No, int DocType)>("SELECT No, DocType FROM Documents WHERE PartyId=@partyId", new { partyId })
            .GroupBy(x => x.No).ToDictionary(g => g.Key, g => g.First().DocType);
        decimal balance = 0;
        foreach (var r in rows)
        {
            if (string.IsNullOrEmpty(r.Type) && r.No != null && docTypes.TryGetValue(r.No, out int dt))
                r.Type = Lookups.DocTypeName((DocType)dt);
            // A running sum of debit minus credit in timeline order. Rows of debit 1000 then
            // credit 400 get balances of 1000 and 600.
            balance += r.Debit - r.Credit;
            r.Balance = balance;
        }
        return rows;
    }

    // ---------- Kasa ----------
    public static List<CashAccount> CashAccounts(bool onlyActive = false)
    {
        using var cn = Db.Open();
        // The balance is the opening balance plus every signed move. onlyActive=false passes 0,
        // which turns off the IsActive filter.
        return cn.Query<CashAccount>(
            @"SELECT a.*, a.OpeningBalance + COALESCE((SELECT SUM(Direction*Amount) FROM CashMoves m WHERE m.AccountId=a.Id), 0) AS Balance
FROM CashAccounts a WHERE (@onlyActive=0 OR a.IsActive=1) ORDER BY a.Type, a.Name", new { onlyActive }).ToList();
    }

    public static void Save(CashAccount a)
    {
        using var cn = Db.Open();
        if (a.Id == 0)
            a.Id = cn.ExecuteScalar<long>(
                @"INSERT INTO CashAccounts(Type, Code, Name, Currency, BankName, Branch, AccountNo, Iban, OpeningBalance, Note, IsActive)
VALUES (@Type, @Code, @Name, @Currency, @BankName, @Branch, @AccountNo, @Iban, @OpeningBalance, @Note, @IsActive);
SELECT last_insert_rowid();", a);
        else
            cn.Execute(
                @"UPDATE CashAccounts SET Type=@Type, Code=@Code, Name=@Name, Currency=@Currency, BankName=@BankName, Branch=@Branch, AccountNo=@AccountNo,
    Iban=@Iban, OpeningBalance=@OpeningBalance, Note=@Note, IsActive=@IsActive WHERE Id=@Id", a);
    }
    public static void DeleteCashAccount(long id)
    {
        using var cn = Db.Open();
        // An account with moves cannot be deleted, only made inactive, because its balance depends
        // on those moves.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM CashMoves WHERE AccountId=@id", new { id }) > 0)
            throw new InvalidOperationException("Bu hesapta hareket var, silinemez. Pasif yapabilirsiniz.");
        cn.Execute("DELETE FROM CashAccounts WHERE Id=@id", new { id });
    }

    /// <summary>Kasa hareket listesi (filtreli) + devir bakiyesi.</summary>
    public static List<CashMove> CashMoves(long? accountId, DateTime from, DateTime to)
    {
        using var cn = Db.Open();
        // date() drops the time of day, and BETWEEN includes both ends. The LEFT JOIN keeps moves
        // that have no party.
        var rows = cn.Query<CashMove>(
            @"SELECT m.*, a.Name AS AccountName, p.Title AS PartyTitle FROM CashMoves m
JOIN CashAccounts a ON a.Id=m.AccountId LEFT JOIN Parties p ON p.Id=m.PartyId
WHERE (@accountId IS NULL OR m.AccountId=@accountId) AND date(m.Date) BETWEEN date(@from) AND date(@to)
ORDER BY m.Date, m.Id", new { accountId, from, to }).ToList();

        // A carried-forward balance only makes sense for one account, so with accountId null the
        // rows come back without RunningBalance.
        if (accountId != null)
        {
            // This is the balance before the period: opening 500 plus a net +200 before from gives
            // 700. Moves of +100 and −50 in the period then run to 800 and 750.
            decimal balance = cn.ExecuteScalar<decimal>(
                @"SELECT a.OpeningBalance + COALESCE((SELECT SUM(Direction*Amount) FROM CashMoves m WHERE m.AccountId=a.Id AND date(m.Date) < date(@from)),0)
FROM CashAccounts a WHERE a.Id=@accountId", new { accountId, from });
            var devreden = balance;
            foreach (var r in rows)
            {
                balance += r.Direction * r.Amount;
                r.RunningBalance = balance;
            }
            // A row that is never stored, placed first and dated from, carrying the 700 brought
            // forward. Its Amount of 0 keeps any sum of the list unchanged.
            rows.Insert(0, new CashMove { Date = from, Description = "Devreden bakiye", Kind = CashMoveKind.Acilis, Amount = 0, RunningBalance = devreden });
        }
        return rows;
    }

    public static void Save(CashMove m)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();

        // A transfer's target is checked before anything is deleted or inserted, so a refused save
        // leaves the caller's move (its Id and link) as it was for a corrected retry.
        if (m.Kind == CashMoveKind.Virman && (m.TargetAccountId == null || m.TargetAccountId == m.AccountId))
            throw new InvalidOperationException("Virman için farklı bir hedef hesap seçin.");
        // Düzenlemede mevcut satır(lar) silinip yeniden ekleniyor; eski virman bağı da düşer
        if (m.Id != 0) { cn.Execute("DELETE FROM CashMoves WHERE Id=@Id OR Id=@LinkedId OR LinkedId=@Id", m, tx); m.Id = 0; m.LinkedId = null; }

        // The sign is forced from the kind. Only kinds outside both lists, such as an opening
        // entry, keep the Direction the caller supplied. A transfer's first leg is always an
        // outflow.
        m.Direction = m.Kind switch
        {
            CashMoveKind.Tahsilat or CashMoveKind.Gelir => 1,
            CashMoveKind.Odeme or CashMoveKind.Gider or CashMoveKind.Virman or CashMoveKind.Masraf => -1,
            _ => m.Direction
        };

        const string ins = @"INSERT INTO CashMoves(AccountId, Date, Kind, Direction, Amount, PartyId, Description, DocNo, DueDate, SerialNo, LinkedId, ExpenseId, CreatedAt)
VALUES (@AccountId, @Date, @Kind, @Direction, @Amount, @PartyId, @Description, @DocNo, @DueDate, @SerialNo, @LinkedId, @ExpenseId, datetime('now','localtime'));
SELECT last_insert_rowid();";
        // Inserts the outgoing leg. For an edit, LinkedId was nulled above, so no link to a
        // deleted row is carried over.
        m.Id = cn.ExecuteScalar<long>(ins, m, tx);

        if (m.Kind == CashMoveKind.Virman)
        {
            // The incoming leg goes into the target account with Direction +1 and points back at
            // the outgoing leg. PartyId and ExpenseId are not copied to it.
            var karsi = new CashMove
            {
                AccountId = m.TargetAccountId.Value,
                Date = m.Date,
                Kind = CashMoveKind.Virman,
                Direction = 1,
                Amount = m.Amount,
                Description = m.Description,
                DocNo = m.DocNo,
                DueDate = m.DueDate,
                SerialNo = m.SerialNo,
                LinkedId = m.Id
            };
            var targetId = cn.ExecuteScalar<long>(ins, karsi, tx);
            // Links the outgoing leg forward, so each leg points at the other, for example 40 to
            // 41 and 41 to 40. The delete by Id, LinkedId or pointing LinkedId in Save and
            // DeleteCashMove relies on this pair.
            cn.Execute("UPDATE CashMoves SET LinkedId=@tid WHERE Id=@Id", new { tid = targetId, m.Id }, tx);
        }
        tx.Commit();
    }
    public static CashMove? CashMove(long id)
    {
        using var cn = Db.Open();
        // Returns null when the Id does not exist.
        var m = cn.QueryFirstOrDefault<CashMove>("SELECT * FROM CashMoves WHERE Id=@id", new { id });
        if (m?.Kind == CashMoveKind.Virman && m.LinkedId != null)
        {
            // Hareket hangi taraftan seçilmiş olursa olsun düzenleme formuna çıkış hesabı + hedef hesap olarak gitsin
            if (m.Direction > 0) m = cn.QueryFirst<CashMove>("SELECT * FROM CashMoves WHERE Id=@LinkedId", m);
            m.TargetAccountId = cn.ExecuteScalar<long?>("SELECT AccountId FROM CashMoves WHERE Id=@LinkedId", m);
        }
        // Moves other than transfers come back as loaded, with TargetAccountId left untouched.
        return m;
    }
    public static void DeleteCashMove(long id)
    {
        using var cn = Db.Open();
        var m = cn.QueryFirstOrDefault<CashMove>("SELECT * FROM CashMoves WHERE Id=@id", new { id });
        // An unknown Id is ignored instead of raising an error.
        if (m == null) return;
        if (m.ExpenseId != null)
            throw new InvalidOperationException("Bu hareket bir masraf kaydına bağlı. Masraflar ekranından silin.");
        // Removes the move, the leg it links to, and any row linking to it, so deleting either
        // side of a transfer removes both.
        cn.Execute("DELETE FROM CashMoves WHERE Id=@Id OR Id=@LinkedId OR LinkedId=@Id", m);
    }

    // ---------- Masraflar ----------
    public static List<Expense> Expenses(DateTime from, DateTime to)
    {
        using var cn = Db.Open();
        // Newest first. The inner joins leave out expenses whose category or account row is
        // missing.
        return cn.Query<Expense>(
            @"SELECT e.*, c.Name AS CategoryName, a.Name AS AccountName FROM Expenses e
JOIN ExpenseCategories c ON c.Id=e.CategoryId JOIN CashAccounts a ON a.Id=e.AccountId
WHERE date(e.Date) BETWEEN date(@from) AND date(@to) ORDER BY e.Date DESC, e.Id DESC", new { from, to }).ToList();
    }
    public static void Save(Expense e)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        if (e.Id == 0)
            e.Id = cn.ExecuteScalar<long>(
                @"INSERT INTO Expenses(Date, CategoryId, AccountId, Amount, VatRate, Description, DocNo, CreatedAt)
VALUES (@Date, @CategoryId, @AccountId, @Amount, @VatRate, @Description, @DocNo, datetime('now','localtime')); SELECT last_insert_rowid();", e, tx);
        else
            cn.Execute("UPDATE Expenses SET Date=@Date, CategoryId=@CategoryId, AccountId=@AccountId, Amount=@Amount, VatRate=@VatRate, Description=@Description, DocNo=@DocNo WHERE Id=@Id", e, tx);

        // Masrafa bağlı kasa hareketini güncelle (eskisi silinip yeniden oluşturulur)
        var catName = cn.ExecuteScalar<string>("SELECT Name FROM ExpenseCategories WHERE Id=@CategoryId", e, tx);
        // Each expense keeps one cash move: any earlier one is deleted, and a fresh one with a new
        // Id is inserted as an outflow (Direction −1) with Kind written as the literal 5. The move
        // follows the expense's current account, date and amount.
        cn.Execute("DELETE FROM CashMoves WHERE ExpenseId=@Id", e, tx);
        cn.Execute(
            @"INSERT INTO CashMoves(AccountId, Date, Kind, Direction, Amount, Description, DocNo, ExpenseId, CreatedAt)
VALUES (@AccountId, @Date, 5, -1, @Amount, @desc, @DocNo, @Id, datetime('now','localtime'))",
            new { e.AccountId, e.Date, e.Amount, desc = (catName + ": " + e.Description).TrimEnd(':', ' '), e.DocNo, e.Id }, tx);
        tx.Commit();
    }
    public static void DeleteExpense(long id)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // The linked cash move and the expense are deleted in one transaction, so neither is
        // removed without the other.
        cn.Execute("DELETE FROM CashMoves WHERE ExpenseId=@id", new { id }, tx);
        cn.Execute("DELETE FROM Expenses WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    // ---------- Şablonlar ----------
    public static List<XsltTemplate> Xslts()
    {
        using var cn = Db.Open();
        return cn.Query<XsltTemplate>("SELECT * FROM XsltTemplates ORDER BY Kind, Name").ToList();
    }
    public static XsltTemplate? DefaultXslt(int kind)
    {
        using var cn = Db.Open();
        // The flagged default comes first. If none is flagged, the lowest Id of that kind is used,
        // and null is returned when the kind has no template.
        return cn.QueryFirstOrDefault<XsltTemplate>("SELECT * FROM XsltTemplates WHERE Kind=@kind ORDER BY IsDefault DESC, Id LIMIT 1", new { kind });
    }
    public static XsltTemplate? Xslt(long id)
    {
        using var cn = Db.Open();
        return cn.QueryFirstOrDefault<XsltTemplate>("SELECT * FROM XsltTemplates WHERE Id=@id", new { id });
    }
    public static void Save(XsltTemplate t)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Clears the flag on every template of this Kind, including this row, before the write
        // below sets it again. Saving a default this way leaves one flagged template per Kind.
        if (t.IsDefault) cn.Execute("UPDATE XsltTemplates SET IsDefault=0 WHERE Kind=@Kind", t, tx);
        if (t.Id == 0)
            t.Id = cn.ExecuteScalar<long>("INSERT INTO XsltTemplates(Name, Kind, Content, IsDefault) VALUES (@Name, @Kind, @Content, @IsDefault); SELECT last_insert_rowid();", t, tx);
        else cn.Execute("UPDATE XsltTemplates SET Name=@Name, Kind=@Kind, Content=@Content, IsDefault=@IsDefault WHERE Id=@Id", t, tx);
        tx.Commit();
    }
    public static void DeleteXslt(long id)
    {
        using var cn = Db.Open();
        // Documents are detached from the template first, then the template is deleted. Both
        // statements run in one Execute call.
        cn.Execute("UPDATE Documents SET XsltId=NULL WHERE XsltId=@id; DELETE FROM XsltTemplates WHERE Id=@id", new { id });
    }

    // ---------- Genel görünüm ----------
    /// <summary>Dönem büyüklüğüne göre grafik parçalama: 31 güne kadar gün, 186 güne kadar hafta, daha uzunsa ay.</summary>
    public static ChartBucket BucketFor(DateTime from, DateTime to)
    {
        // Counts days inclusively: a one-day range gives 1. Thirty-one days is daily, 181 is
        // weekly, 365 is monthly. A reversed range gives a count of 0 or less and so picks daily,
        // which is why Dashboard swaps the dates first.
        var days = (to.Date - from.Date).TotalDays + 1;
        return days <= 31 ? ChartBucket.Gunluk : days <= 186 ? ChartBucket.Haftalik : ChartBucket.Aylik;
    }

    public static DashboardData Dashboard(DateTime from, DateTime to)
    {
        using var cn = Db.Open();
        from = from.Date;
        to = to.Date;
        // A reversed range is swapped rather than rejected, so everything below can assume from ≤
        // to.
        if (to < from) (from, to) = (to, from);
        var bugun = DateTime.Today;
        var p = new { from, to };
        // SUM over no rows is NULL, which is mapped to 0 here. p is the default parameter object,
        // holding from and to.
        decimal Scalar(string sql, object? param = null) => cn.ExecuteScalar<decimal?>(sql, param ?? p) ?? 0;

        // Net sales are types 1 and 20 minus returns of type 3. Net purchases on the next line are
        // type 2 minus returns of type 4. Both are converted with ExchangeRate.
        var satis = Scalar("SELECT SUM(GrandTotal*ExchangeRate) FROM Documents WHERE DocType IN (1,20) AND date(Date) BETWEEN date(@from) AND date(@to)") - Scalar("SELECT SUM(GrandTotal*ExchangeRate) FROM Documents WHERE DocType=3 AND date(Date) BETWEEN date(@from) AND date(@to)");
        var alis = Scalar("SELECT SUM(GrandTotal*ExchangeRate) FROM Documents WHERE DocType=2 AND date(Date) BETWEEN date(@from) AND date(@to)") - Scalar("SELECT SUM(GrandTotal*ExchangeRate) FROM Documents WHERE DocType=4 AND date(Date) BETWEEN date(@from) AND date(@to)");
        // Expenses are summed from the Expenses table, not from their linked cash moves.
        var gider = Scalar("SELECT SUM(Amount) FROM Expenses WHERE date(Date) BETWEEN date(@from) AND date(@to)");
        var belgeSayisi = cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Documents WHERE DocType IN (1,2,3,4,20) AND date(Date) BETWEEN date(@from) AND date(@to)", p);

        // Only active accounts count. Credit-card accounts are added to the bank total, and types
        // outside these groups are left out of both.
        var hesaplar = CashAccounts(true);
        var kasa = hesaplar.Where(a => a.Type == CashAccountType.Kasa).Sum(a => a.Balance);
        var banka = hesaplar.Where(a => a.Type is CashAccountType.Banka or CashAccountType.KrediKarti).Sum(a => a.Balance);

        // Balances are computed for all parties across all time, not just the period. Balances of
        // +600, −250 and +100 give receivables of 700 and payables of 250.
        var tumBakiyeler = cn.Query<decimal>("SELECT " + PartyBalanceSql + " FROM Parties p", null).ToList();
        var alacak = tumBakiyeler.Where(b => b > 0).Sum();
        var borc = -tumBakiyeler.Where(b => b < 0).Sum();

        // Unfiltered, so stock here sums all warehouses. Critical products are sorted by lowest
        // stock first, and the full count is kept beside the first six.
        var urunler = Products();
        var kritik = urunler.Where(p => p.IsActive && p.IsCritical).OrderBy(p => p.Stock).ToList();
        var urunSayisi = urunler.Count;

        // Satış iadesi (3) ve 20 satışa, alış iadesi (4) alışa katılır; iadeler eksi tutarla
        var ham = cn.Query<(string Tarih, int Tur, decimal Toplam)>(
            @"SELECT date(Date), DocType, SUM(GrandTotal*ExchangeRate) FROM Documents WHERE DocType IN (1,2,3,4,20) AND date(Date) BETWEEN date(@from) AND date(@to) GROUP BY date(Date), DocType", p)
            .Select(x =>
            {
                // date() returns text in yyyy-MM-dd form, so it is parsed exactly with the
                // invariant culture.
                var tarih = DateTime.ParseExact(x.Tarih, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // Types 1, 3 and 20 go to series 1 (sales), and 2 and 4 to series 2 (purchases). A
                // day with a type 1 total of 1000 and a type 3 total of 150 adds +1000 and −150 to
                // that day's sales bucket, giving 850.
                var etki = x.Tur is 3 or 20 ? 1 : x.Tur == 4 ? 2 : x.Tur;
                return (Tarih: tarih, Tur: etki, Toplam: x.Tur is 3 or 4 ? -x.Toplam : x.Toplam);
            }).ToList();

        var akis = BucketFor(from, to);
        var seri = new List<(DateTime dt0, DateTime dt1, decimal Satis, decimal Alis)>();
        // Weekly buckets start on a Monday: ((int)DayOfWeek + 6) % 7 is the number of days since
        // Monday, 2 for a Wednesday and 6 for a Sunday. Monthly buckets start on the first of the
        // month.
        var basla = akis switch
        {
            ChartBucket.Haftalik => from.AddDays(-(((int)from.DayOfWeek + 6) % 7)),
            ChartBucket.Aylik => new DateTime(from.Year, from.Month, 1),
            _ => from
        };
        for (var t = basla; t <= to; t = akis switch
        {
            ChartBucket.Haftalik => t.AddDays(7),
            ChartBucket.Aylik => t.AddMonths(1),
            _ => t.AddDays(1)
        })
        {
            // The first bucket is clipped to from, so a week that starts on Monday but a period
            // that starts Wednesday runs from Wednesday to Sunday.
            var t0 = t < from ? from : t;
            var t1 = (akis switch
            {
                ChartBucket.Haftalik => t.AddDays(7),
                ChartBucket.Aylik => t.AddMonths(1),
                _ => t.AddDays(1)
            }).AddDays(-1);
            // Each bucket ends the day before the next one starts, clipped to to, so the buckets
            // cover the period with no overlap.
            t1 = t1 > to ? to : t1;
            var gruplar = ham.Where(x => x.Tarih >= t0 && x.Tarih <= t1);
            // A bucket with no documents still gets an entry with zero sums, so the series has no
            // gaps.
            seri.Add((t0, t1, gruplar.Where(x => x.Tur == 1).Sum(x => x.Toplam), gruplar.Where(x => x.Tur == 2).Sum(x => x.Toplam)));
        }

        // The eight most recent documents by Id, of any type, regardless of the period. The LEFT
        // JOIN keeps documents without a party.
        var son = cn.Query<Document>(
            @"SELECT d.*, p.Title AS PartyTitle FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId ORDER BY d.Id DESC LIMIT 8").ToList();

        // Upcoming due items from today on, limited to accounts whose Type value is 3 or higher.
        // At most six are returned, earliest due first, regardless of the period.
        var vadesYaklasan = cn.Query<CashMove>(
            @"SELECT m.*, a.Name AS AccountName, p.Title AS PartyTitle FROM CashMoves m JOIN CashAccounts a ON a.Id=m.AccountId LEFT JOIN Parties p ON p.Id=m.PartyId
WHERE m.DueDate IS NOT NULL AND date(m.DueDate) >= date(@today) AND a.Type >= 3 ORDER BY m.DueDate LIMIT 6", new { today = bugun }).ToList();

        // The arguments are positional, so their order must match the parameter list of
        // DashboardData.
        return new DashboardData(
            from, to, satis, alis, gider, belgeSayisi, kasa, banka, alacak, borc, kritik.Count, urunSayisi, akis, seri, son,
            kritik.Take(6).ToList(), vadesYaklasan);
    }

    /// <summary>Grafik parçalama düzeyi.</summary>
    public enum ChartBucket { Gunluk, Haftalik, Aylik }

    /// <summary>
    /// The series tuples built in Dashboard have different element names. Tuple conversion goes by
    /// position, so only the order From, To, Sales, Purchases matters.
    /// </summary>
    public record DashboardData(
        DateTime From, DateTime To, decimal Sales, decimal Purchases, decimal Expenses,
        long DocCount, decimal CashTotal, decimal BankTotal, decimal Receivables, decimal Payables,
        long CriticalCount, long ProductCount,
        ChartBucket Bucket,
        List<(DateTime From, DateTime To, decimal Sales, decimal Purchases)> Series,
        List<Document> Recent, List<Product> Critical, List<CashMove> UpcomingDue);

    /// <summary>Stok kartı detayı: hareket listesi.</summary>
    public class StockMoveRow
    {
        public DateTime Date { get; set; }
        public string No { get; set; } = "";
        public int DocType { get; set; }
        /// <summary>
        /// A display label computed from the numeric DocType on each read; it is never stored.
        /// </summary>
        public string TypeText => Lookups.DocTypeName((DocType)DocType);
        public string WarehouseName { get; set; } = "";
        public decimal Qty { get; set; }
        /// <summary>
        /// Splits the signed quantity into two columns: Qty −3 gives In 0 and Out 3, and Qty 5
        /// gives In 5 and Out 0.
        /// </summary>
        public decimal In => Qty > 0 ? Qty : 0;
        public decimal Out => Qty < 0 ? -Qty : 0;
    }

    /// <summary>
    /// One line of a party statement. Balance is filled by the running sum in Statement, not by its
    /// query.
    /// </summary>
    public class StatementRow
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// Empty for document rows until Statement looks up the type by document number. It stays
        /// empty if no match is found.
        /// </summary>
        public string Type { get; set; } = "";
        public string? No { get; set; }
        public string? Description { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Balance { get; set; }
    }
}
