using System.Windows;
using System.Windows.Controls;

namespace BravoVel.Desktop.UI;

/// <summary>
/// Equal star columns filled left to right, row by row. Unlike UniformGrid, each row takes the
/// height of its own tallest cell, not of the tallest cell in the grid.
/// </summary>
public sealed class UniformColumnGrid
{
    private readonly int _columns;

    public Grid Panel { get; } = new();

    public UniformColumnGrid(int columns)
    {
        _columns = columns;
        for (int i = 0; i < columns; i++)
            Panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    }

    public void Add(UIElement child)
    {
        int n = Panel.Children.Count;
        if (n % _columns == 0) Panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(child, n / _columns);
        Grid.SetColumn(child, n % _columns);
        Panel.Children.Add(child);
    }
}
