using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BelvoRo.Data;
using BelvoRo.UI;

namespace BelvoRo.Views;

/// <summary>Cari ekstresi: belgeler ve tahsilat/ödemeler, yürüyen bakiyeyle (salt okunur).</summary>
public static class StatementView
{
    public static Task Show(Party party)
    {
        var grid = new DataGrid { IsReadOnly = true, Height = 460, ItemsSource = Repo.Statement(party.Id) };
        foreach (var (h, p, w, fmt) in new (string, string, double, string?)[]
        {
            ("Tarih", "Date", 95, "dd.MM.yyyy"), ("Tür", "Type", 130, null), ("Belge No", "No", 130, null), ("Açıklama", "Description", 0, null),
            ("Borç", "Debit", 115, "N2"), ("Alacak", "Credit", 115, "N2"), ("Bakiye", "Balance", 125, "N2"),
        })
            grid.Columns.Add(new DataGridTextColumn { Header = h, Binding = new Binding(p) { StringFormat = fmt }, Width = w > 0 ? new DataGridLength(w) : new DataGridLength(1, DataGridLengthUnitType.Star), ElementStyle = fmt == "N2" ? Shell.Res<Style>("CellRight") : null });
        var root = new Border { Style = Shell.Res<Style>("CardBorder"), Padding = new Thickness(4), Margin = new Thickness(24, 0, 24, 22), Child = grid };
        return Shell.ShowAsync(root, party.Title, 960, subtitle: "Cari ekstresi");
    }
}
