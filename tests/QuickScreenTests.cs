/*
 * Tests the quick-sale screen store: a layout holds ordered groups, and a group holds ordered
 * product items. Each test builds these through QuickRepo on the fresh database that TestDb
 * prepares, then reads them back to check order, skipped duplicates, copying, deletion and
 * building from categories. Products come from NewProduct, which saves a bare card through
 * Repo.Save. Some tests use QuickRepo.Layouts()[0], the layout a new database already has.
 */
using Xunit;
using BelvoRo.Data;

namespace BelvoRo.Tests;

public class QuickScreenTests : TestDb
{
    /// <summary>
    /// Saves a card with unit 1 and sale price 10 and returns the id that Repo.Save fills in;
    /// category 1 is the seeded "Genel" category, and posQuick and active are the flags
    /// BuildFromCategories selects on.
    /// </summary>
    private static long NewProduct(string name, long categoryId = 1, bool posQuick = false, bool active = true)
    {
        var p = new Product { Name = name, CategoryId = categoryId, UnitId = 1, SalePrice = 10, PosQuick = posQuick, IsActive = active };
        // Both lists are empty, so the card is saved with no barcodes and nothing in the second
        // list.
        Repo.Save(p, [], []);
        return p.Id;
    }

    private static long NewCategory(string name)
    {
        var c = new Category { Name = name };
        Repo.Save(c);
        return c.Id;
    }

    /// <summary>
    /// Both helpers keep the order the repository returns, so assertions on them check order as
    /// well as content.
    /// </summary>
    private static List<string> GroupNames(long layoutId) => QuickRepo.Groups(layoutId).Select(g => g.Name).ToList();
    private static List<long> ItemProducts(long groupId) => QuickRepo.Items(groupId).Select(i => i.ProductId).ToList();

    [Fact]
    public void QuickScreen_LayoutGroupsItemsKeptInOrder_MoveChangesIt()
    {
        // Id 0 creates a layout and returns its new id; saving again with that id renames it in
        // place and returns the same id.
        var layout = QuickRepo.SaveLayout(0, " Kafe ");
        Assert.Equal(layout, QuickRepo.SaveLayout(layout, "Kafe 2"));
        Assert.Contains(QuickRepo.Layouts(), l => l.Id == layout && l.Name == "Kafe 2");

        // Each new group is placed after the existing ones, so the order follows creation.
        var a = QuickRepo.SaveGroup(layout, 0, "Sıcak");
        var b = QuickRepo.SaveGroup(layout, 0, "Soğuk");
        var c = QuickRepo.SaveGroup(layout, 0, "Tatlı");
        Assert.Equal(["Sıcak", "Soğuk", "Tatlı"], GroupNames(layout));

        long p1 = NewProduct("Çay"), p2 = NewProduct("Kahve"), p3 = NewProduct("Salep");
        foreach (var p in new[] { p1, p2, p3 }) QuickRepo.AddItems(a, [p]);
        Assert.Equal([p1, p2, p3], ItemProducts(a));
        // ItemCount on the group row counts its items, here the three just added.
        Assert.Equal(3, QuickRepo.Groups(layout)[0].ItemCount);

        // A step of -1 swaps the group with the one above: Tatlı goes from index 2 to 1, giving
        // Sıcak, Tatlı, Soğuk.
        QuickRepo.MoveGroup(layout, c, -1);
        Assert.Equal(["Sıcak", "Tatlı", "Soğuk"], GroupNames(layout));
        // The first group cannot move up and the last (Soğuk) cannot move down, so both calls
        // leave the order as it was.
        QuickRepo.MoveGroup(layout, a, -1);
        QuickRepo.MoveGroup(layout, b, 1);
        Assert.Equal(["Sıcak", "Tatlı", "Soğuk"], GroupNames(layout));

        // Index 2 is Salep; one step up swaps it with Kahve.
        var salep = QuickRepo.Items(a)[2].Id;
        QuickRepo.MoveItem(salep, a, -1);
        Assert.Equal([p1, p3, p2], ItemProducts(a));
        // After the move the sort orders read 0, 1, 2, dense and zero-based.
        Assert.Equal([0, 1, 2], QuickRepo.Items(a).Select(i => i.SortOrder));
    }

    [Fact]
    public void QuickScreen_AddItemsSkipsProductAlreadyInGroup()
    {
        var layout = QuickRepo.Layouts()[0].Id;
        var g1 = QuickRepo.SaveGroup(layout, 0, "Sıcak");
        var g2 = QuickRepo.SaveGroup(layout, 0, "Soğuk");
        long p1 = NewProduct("Çay"), p2 = NewProduct("Kahve"), p3 = NewProduct("Salep");

        // AddItems returns how many items it actually added, so adding a product the group already
        // has returns 0.
        Assert.Equal(1, QuickRepo.AddItems(g1, [p1]));
        Assert.Equal(0, QuickRepo.AddItems(g1, [p1]));
        // Repeats inside one call are also skipped: of p2, p1, p3, p3 only p2 and p3 are added,
        // after p1.
        Assert.Equal(2, QuickRepo.AddItems(g1, [p2, p1, p3, p3]));
        Assert.Equal([p1, p2, p3], ItemProducts(g1));
        // Duplicates are judged per group, so p1 can still go into g2.
        Assert.Equal(1, QuickRepo.AddItems(g2, [p1]));
    }

    [Fact]
    public void QuickScreen_CopyLayoutCopiesGroupsAndItems()
    {
        var src = QuickRepo.SaveLayout(0, "Kafe");
        var g1 = QuickRepo.SaveGroup(src, 0, "Sıcak");
        var g2 = QuickRepo.SaveGroup(src, 0, "Soğuk");
        long p1 = NewProduct("Çay"), p2 = NewProduct("Kahve"), p3 = NewProduct("Ayran");
        QuickRepo.AddItems(g1, [p1, p2]);
        QuickRepo.AddItems(g2, [p3]);
        // Soğuk is moved first so the copy has to keep the sort order rather than creation order.
        QuickRepo.MoveGroup(src, g2, -1);
        var item = QuickRepo.Items(g1)[1];
        item.Label = "Türk Kahvesi";
        item.Color = "#FFAA00";
        // A label and colour on Kahve let the copy be checked for per-item fields.
        QuickRepo.SaveItem(item);

        var copy = QuickRepo.CopyLayout(src, " Kafe (kopya) ");

        // The copy's name comes back trimmed of the surrounding spaces.
        Assert.Contains(QuickRepo.Layouts(), l => l.Id == copy && l.Name == "Kafe (kopya)");
        var groups = QuickRepo.Groups(copy);
        Assert.Equal(["Soğuk", "Sıcak"], groups.Select(g => g.Name));
        // Copied groups get new ids, not the source ids.
        Assert.DoesNotContain(groups, g => g.Id == g1 || g.Id == g2);
        var items = QuickRepo.Items(groups[1].Id);
        Assert.Equal([p1, p2], items.Select(i => i.ProductId));
        Assert.Equal("Türk Kahvesi", items[1].Label);
        Assert.Equal("#FFAA00", items[1].Color);
        Assert.Equal([p3], ItemProducts(groups[0].Id));

        // Deleting a copied group leaves the source groups and items as they were, so the copy
        // shares no rows with the source.
        QuickRepo.DeleteGroup(groups[1].Id);
        Assert.Equal(["Soğuk", "Sıcak"], GroupNames(src));
        Assert.Equal([p1, p2], ItemProducts(g1));
    }

    [Fact]
    public void QuickScreen_LastLayoutCannotBeDeleted()
    {
        var first = Assert.Single(QuickRepo.Layouts()).Id;
        // With one layout left, deleting it throws this message.
        var ex = Assert.Throws<InvalidOperationException>(() => QuickRepo.DeleteLayout(first));
        Assert.Equal("Son tasarım silinemez.", ex.Message);

        var second = QuickRepo.SaveLayout(0, "Kafe");
        var g = QuickRepo.SaveGroup(second, 0, "Sıcak");
        QuickRepo.AddItems(g, [NewProduct("Çay")]);
        // The device points at the second layout so the delete can be checked against it.
        var d = new Device { Name = "Kasa 1", ReceiptPrefix = "KSA", QuickLayoutId = second };
        PosRepo.Save(d);

        // Deleting the layout removes its groups and items and clears the device's QuickLayoutId
        // to null rather than refusing.
        QuickRepo.DeleteLayout(second);
        Assert.Equal(first, Assert.Single(QuickRepo.Layouts()).Id);
        Assert.Empty(QuickRepo.Groups(second));
        Assert.Empty(QuickRepo.Items(g));
        Assert.Null(PosRepo.Device(d.Id)!.QuickLayoutId);
        Assert.Throws<InvalidOperationException>(() => QuickRepo.DeleteLayout(first));
    }

    [Fact]
    public void QuickScreen_BuildFromCategoriesUsesPosQuickProductsAndReplacesLayout()
    {
        // Kahveler gets two active quick products, one active product that is not quick and one
        // quick product that is inactive; Tatlılar gets one quick product.
        var drinks = NewCategory("Kahveler");
        var sweets = NewCategory("Tatlılar");
        var latte = NewProduct("Latte", drinks, posQuick: true);
        var espresso = NewProduct("Espresso", drinks, posQuick: true);
        NewProduct("Filtre", drinks);
        NewProduct("Mocha", drinks, posQuick: true, active: false);
        var baklava = NewProduct("Baklava", sweets, posQuick: true);

        var layout = QuickRepo.SaveLayout(0, "Kafe");
        var old = QuickRepo.SaveGroup(layout, 0, "Eski");
        QuickRepo.AddItems(old, [latte]);
        var other = QuickRepo.Layouts()[0].Id;
        var kept = QuickRepo.SaveGroup(other, 0, "Diğer");

        // The return value is the number of groups built, one per category, each named after its
        // category.
        Assert.Equal(2, QuickRepo.BuildFromCategories(layout));

        var groups = QuickRepo.Groups(layout);
        Assert.Equal(["Kahveler", "Tatlılar"], groups.Select(g => g.Name));
        // Espresso comes before Latte although Latte was saved first, so items follow product
        // name; Filtre is left out because the category has quick products, and Mocha because it
        // is inactive.
        Assert.Equal([espresso, latte], ItemProducts(groups[0].Id));
        Assert.Equal([baklava], ItemProducts(groups[1].Id));
        // The old group has no items left, so the build replaces what the layout held.
        Assert.Empty(QuickRepo.Items(old));
        // Only the target layout changes; the other layout keeps its single group.
        Assert.Equal(kept, Assert.Single(QuickRepo.Groups(other)).Id);
    }

    [Fact]
    public void QuickScreen_BuildWithoutPosQuickUsesAllActive_AtMost24PerCategory()
    {
        var drinks = NewCategory("Kahveler");
        // None of these is marked quick, so every active product of the category qualifies; D2
        // makes name order match number order.
        for (var i = 1; i <= 25; i++) NewProduct($"Kahve {i:D2}", drinks);
        NewProduct("Pasif", drinks, active: false);
        var layout = QuickRepo.Layouts()[0].Id;

        Assert.Equal(1, QuickRepo.BuildFromCategories(layout));

        var items = QuickRepo.Items(Assert.Single(QuickRepo.Groups(layout)).Id);
        // At most 24 items per category: sorted by name, Kahve 01 to Kahve 24 are kept and Kahve
        // 25 is dropped.
        Assert.Equal(24, items.Count);
        Assert.Equal("Kahve 01", items[0].ProductName);
        Assert.Equal("Kahve 24", items[^1].ProductName);
    }
}
