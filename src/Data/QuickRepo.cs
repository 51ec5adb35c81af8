/*
 * Stores point-of-sale quick-button layouts with Dapper; a layout holds ordered groups, and a
 * group holds ordered product items. Each public method opens its own connection through Db.Open.
 * Multi-statement changes run inside one transaction, so a failure before Commit leaves no partial
 * copy, delete or rebuild. Display order comes from SortOrder, with Id as the tie-breaker. New
 * rows take the current maximum plus one, and Move renumbers a whole sibling list.
 */
using Dapper;

namespace BelvoRo.Data;

public static class QuickRepo
{
    public static List<QuickLayout> Layouts()
    {
        using var cn = Db.Open();
        // DeviceCount counts the devices assigned to each layout. The lowest-Id layout also counts
        // devices whose QuickLayoutId is null or points to no existing layout. For example, with
        // layouts 3 and 5, a device with null or 9 is counted under 3.
        return cn.Query<QuickLayout>(@"SELECT l.Id, l.Name,
       (SELECT COUNT(*) FROM Devices d WHERE d.QuickLayoutId=l.Id
           OR (l.Id=(SELECT MIN(Id) FROM PosQuickLayouts) AND (d.QuickLayoutId IS NULL OR d.QuickLayoutId NOT IN (SELECT Id FROM PosQuickLayouts)))) AS DeviceCount
FROM PosQuickLayouts l ORDER BY l.Id").ToList();
    }

    /// <summary>
    /// An id of 0 means insert and returns the new row id. Any other id is updated and returned
    /// unchanged, even if no row matched. The name is trimmed first, and a name that is blank after
    /// trimming is rejected.
    /// </summary>
    public static long SaveLayout(long id, string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Tasarım adı zorunludur.");
        using var cn = Db.Open();
        if (id != 0)
        {
            cn.Execute("UPDATE PosQuickLayouts SET Name=@name WHERE Id=@id", new { name, id });
            return id;
        }
        return cn.ExecuteScalar<long>("INSERT INTO PosQuickLayouts(Name) VALUES (@name); SELECT last_insert_rowid();", new { name });
    }

    /// <summary>
    /// Copies the layout's groups and then each group's items, giving the items the new group id.
    /// The new layout's name is trimmed but not checked for being empty.
    /// </summary>
    public static long CopyLayout(long id, string name)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        var nid = cn.ExecuteScalar<long>("INSERT INTO PosQuickLayouts(Name) VALUES (@name); SELECT last_insert_rowid();", new { name = name.Trim() }, tx);
        // ToList reads all source groups before any inserts run on the same connection and
        // transaction.
        foreach (var g in cn.Query<(long Id, string Name, int SortOrder)>("SELECT Id, Name, SortOrder FROM PosQuickGroups WHERE LayoutId=@id", new { id }, tx).ToList())
        {
            var gid = cn.ExecuteScalar<long>("INSERT INTO PosQuickGroups(LayoutId, Name, SortOrder) VALUES (@nid, @Name, @SortOrder); SELECT last_insert_rowid();", new { nid, g.Name, g.SortOrder }, tx);
            cn.Execute(@"INSERT INTO PosQuickItems(GroupId, ProductId, Label, Color, Display, Image, SortOrder)
SELECT @gid, ProductId, Label, Color, Display, Image, SortOrder FROM PosQuickItems WHERE GroupId=@old", new { gid, old = g.Id }, tx);
        }
        tx.Commit();
        return nid;
    }

    public static void DeleteLayout(long id)
    {
        using var cn = Db.Open();
        // The last remaining layout cannot be deleted, so Layouts always has a lowest-Id layout
        // for unassigned devices.
        if (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM PosQuickLayouts") <= 1)
            throw new InvalidOperationException("Son tasarım silinemez.");
        using var tx = cn.BeginTransaction();
        // Items are removed before their groups, because this subquery finds the items through the
        // groups still present.
        cn.Execute("DELETE FROM PosQuickItems WHERE GroupId IN (SELECT Id FROM PosQuickGroups WHERE LayoutId=@id)", new { id }, tx);
        cn.Execute("DELETE FROM PosQuickGroups WHERE LayoutId=@id", new { id }, tx);
        // Devices on the deleted layout become unassigned, and Layouts then counts them under the
        // lowest-Id layout.
        cn.Execute("UPDATE Devices SET QuickLayoutId=NULL WHERE QuickLayoutId=@id", new { id }, tx);
        cn.Execute("DELETE FROM PosQuickLayouts WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    public static List<QuickGroup> Groups(long layoutId)
    {
        using var cn = Db.Open();
        return cn.Query<QuickGroup>(@"SELECT g.*, (SELECT COUNT(*) FROM PosQuickItems i WHERE i.GroupId=g.Id) AS ItemCount
FROM PosQuickGroups g WHERE g.LayoutId=@layoutId ORDER BY g.SortOrder, g.Id", new { layoutId }).ToList();
    }

    public static long SaveGroup(long layoutId, long id, string name)
    {
        name = name.Trim();
        if (name.Length == 0) throw new InvalidOperationException("Grup adı zorunludur.");
        using var cn = Db.Open();
        if (id != 0)
        {
            cn.Execute("UPDATE PosQuickGroups SET Name=@name WHERE Id=@id", new { name, id });
            return id;
        }
        // The first group in a layout gets SortOrder 0. Otherwise it is the current maximum plus
        // one; for existing values 0, 1 and 4, the new group gets 5.
        return cn.ExecuteScalar<long>(@"INSERT INTO PosQuickGroups(LayoutId, Name, SortOrder)
VALUES (@layoutId, @name, COALESCE((SELECT MAX(SortOrder)+1 FROM PosQuickGroups WHERE LayoutId=@layoutId), 0));
SELECT last_insert_rowid();", new { layoutId, name });
    }

    public static void DeleteGroup(long id)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        cn.Execute("DELETE FROM PosQuickItems WHERE GroupId=@id", new { id }, tx);
        cn.Execute("DELETE FROM PosQuickGroups WHERE Id=@id", new { id }, tx);
        tx.Commit();
    }

    public static void MoveGroup(long layoutId, long id, int dir)
        => Move("PosQuickGroups", "LayoutId=@layoutId", new { layoutId }, id, dir);

    public static List<QuickItem> Items(long groupId)
    {
        using var cn = Db.Open();
        return cn.Query<QuickItem>(@"SELECT i.*, p.Name AS ProductName, p.Code AS ProductCode, p.SalePrice,
       (SELECT x.Data FROM ProductImages x WHERE x.ProductId=p.Id ORDER BY x.SortOrder, x.Id LIMIT 1) AS ProductImage
FROM PosQuickItems i JOIN Products p ON p.Id=i.ProductId
WHERE i.GroupId=@groupId ORDER BY i.SortOrder, i.Id", new { groupId }).ToList();
    }

    /// <summary>
    /// NOT EXISTS skips products already in the group, including repeats within productIds, because
    /// earlier inserts are visible inside the transaction. Given [7, 7, 8] with 7 already present,
    /// only 8 is added and the method returns 1.
    /// </summary>
    public static int AddItems(long groupId, IEnumerable<long> productIds)
    {
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        var n = 0;
        foreach (var pid in productIds)
            n += cn.Execute(@"INSERT INTO PosQuickItems(GroupId, ProductId, SortOrder)
SELECT @groupId, @pid, COALESCE((SELECT MAX(SortOrder)+1 FROM PosQuickItems WHERE GroupId=@groupId), 0)
WHERE NOT EXISTS (SELECT 1 FROM PosQuickItems WHERE GroupId=@groupId AND ProductId=@pid)",
                new { groupId, pid }, tx);
        tx.Commit();
        return n;
    }

    public static void SaveItem(QuickItem i)
    {
        using var cn = Db.Open();
        // Blank text fields and empty images are stored as NULL. Only Label is trimmed.
        cn.Execute("UPDATE PosQuickItems SET Label=@Label, Color=@Color, Display=@Display, Image=@Image WHERE Id=@Id", new
        {
            Label = string.IsNullOrWhiteSpace(i.Label) ? null : i.Label.Trim(),
            Color = string.IsNullOrWhiteSpace(i.Color) ? null : i.Color,
            Display = string.IsNullOrWhiteSpace(i.Display) ? null : i.Display,
            Image = i.Image is { Length: > 0 } ? i.Image : null,
            i.Id
        });
    }

    public static void DeleteItem(long id)
    {
        using var cn = Db.Open();
        cn.Execute("DELETE FROM PosQuickItems WHERE Id=@id", new { id });
    }

    public static void MoveItem(long id, long groupId, int dir)
        => Move("PosQuickItems", "GroupId=@groupId", new { groupId }, id, dir);

    /// <summary>
    /// Loads the sibling Ids in display order and swaps the target with the entry dir places away.
    /// It then rewrites every SortOrder as 0..n-1, which also closes any gaps. For example, for [4,
    /// 2, 9], moving 9 with dir -1 gives [4, 9, 2] with SortOrder 0, 1, 2. An unknown id, or a
    /// target outside the list, changes nothing.
    /// </summary>
    private static void Move(string table, string where, object args, long id, int dir)
    {
        using var cn = Db.Open();
        var ids = cn.Query<long>($"SELECT Id FROM {table} WHERE {where} ORDER BY SortOrder, Id", args).ToList();
        var idx = ids.IndexOf(id);
        var t = idx + dir;
        if (idx < 0 || t < 0 || t >= ids.Count) return;
        (ids[idx], ids[t]) = (ids[t], ids[idx]);
        using var tx = cn.BeginTransaction();
        for (var k = 0; k < ids.Count; k++)
            cn.Execute($"UPDATE {table} SET SortOrder=@k WHERE Id=@id", new { k, id = ids[k] }, tx);
        tx.Commit();
    }

    public static int BuildFromCategories(long layoutId)
    {
        using var cn = Db.Open();
        // When any active product is flagged PosQuick, only flagged products are used; otherwise
        // every active product is used.
        var quickOnly = cn.ExecuteScalar<long>("SELECT COUNT(*) FROM Products WHERE IsActive=1 AND PosQuick=1") > 0;
        // ROW_NUMBER keeps at most 24 products per category, picked alphabetically by name.
        // Products without a category are named 'Genel'.
        var rows = cn.Query<(long CategoryId, string CategoryName, long Id)>($@"SELECT CategoryId, CategoryName, Id FROM (
  SELECT p.CategoryId, COALESCE(c.Name, 'Genel') AS CategoryName, p.Id, p.Name,
         ROW_NUMBER() OVER (PARTITION BY p.CategoryId ORDER BY p.Name) AS rn
  FROM Products p LEFT JOIN Categories c ON c.Id=p.CategoryId
  WHERE p.IsActive=1 {(quickOnly ? "AND p.PosQuick=1" : "")})
WHERE rn <= 24 ORDER BY CategoryName, Name").ToList();

        using var tx = cn.BeginTransaction();
        // The layout's existing groups and items are wiped before the rebuild, inside the same
        // transaction.
        cn.Execute("DELETE FROM PosQuickItems WHERE GroupId IN (SELECT Id FROM PosQuickGroups WHERE LayoutId=@layoutId); DELETE FROM PosQuickGroups WHERE LayoutId=@layoutId;",
            new { layoutId }, tx);

        var g = 0;
        // GroupBy keeps the order in which keys first appear, so group SortOrder follows category
        // name. Two categories with the same name but different Ids become separate groups. The
        // method returns the number of groups created.
        foreach (var cat in rows.GroupBy(r => (r.CategoryId, r.CategoryName)))
        {
            var gid = cn.ExecuteScalar<long>("INSERT INTO PosQuickGroups(LayoutId, Name, SortOrder) VALUES (@layoutId, @n, @g); SELECT last_insert_rowid();",
                new { layoutId, n = cat.Key.CategoryName, g = g++ }, tx);
            var k = 0;
            foreach (var r in cat)
                cn.Execute("INSERT INTO PosQuickItems(GroupId, ProductId, SortOrder) VALUES (@gid, @pid, @k)", new { gid, pid = r.Id, k = k++ }, tx);
        }
        tx.Commit();
        return g;
    }
}
