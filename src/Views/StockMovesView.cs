/*
 * Shows a read-only dialog for one product. It has a grid of the product's stock moves from
 * Repo.StockMovesOf and, below the grid, the current stock summed over all warehouses from
 * Repo.StockOf. It returns the task from Shell.ShowAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BelvoRo.Data;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>Stok kartının hareketleri (giriş/çıkış) ve tüm depolardaki güncel stok (salt okunur).</summary>
public static class StockMovesView
{
    public static Task Show(Product product)
    {
        var grid = new DataGrid { IsReadOnly = true, Height = 420, ItemsSource = Repo.StockMovesOf(product.Id) };
        // Each tuple is header, bound property, width and format. Width 0 makes the Tür column
        // star-sized so it takes the leftover width, and only the N2 quantity columns get the
        // right-aligned CellRight style.
        foreach (var (h, p, w, fmt) in new (string, string, double, string?)[]
        {
            ("Tarih", "Date", 95, "dd.MM.yyyy"), ("Belge No", "No", 130, null), ("Tür", "TypeText", 0, null),
            ("Depo", "WarehouseName", 140, null), ("Giriş", "In", 100, "N2"), ("Çıkış", "Out", 100, "N2"),
        })
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(p) { StringFormat = fmt }, Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = fmt == "N2" ? Shell.Res<Style>("CellRight") : null });
        var root = new StackPanel { Margin = new Thickness(24, 0, 24, 22) };
        root.Children.Add(new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(4), Child = grid });
        var stock = Dialogs.Text($"Güncel stok (tüm depolar): {Repo.StockOf(product.Id):N2}", 13, "TextSecondaryBrush", FontWeights.SemiBold);
        stock.Margin = new Thickness(0, 10, 0, 0);
        root.Children.Add(stock);
        return Shell.ShowAsync(root, product.Name, 860, subtitle: "Stok hareketleri");
    }
}
