using System.Windows;
using System.Windows.Controls;

namespace BravoVel.Desktop.UI;

/// <summary>
/// WrapPanel analogue: children are packed into rows left-to-right, and every
/// row is then stretched to the full available width by growing its children
/// (DesiredSize + extra/count), so the tiles line up on both edges.
/// </summary>
public sealed class JustifiedWrapPanel : WrapPanel
{
    public double Gap { get; set; } = 8;

    private List<List<UIElement>> Rows(double width)
    {
        var rows = new List<List<UIElement>>();
        var row = new List<UIElement>();
        double used = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed) continue;
            double w = child.DesiredSize.Width;
            // The row.Count check always places the first tile of a row, even one wider than the
            // panel on its own, so no row is ever empty. Max and the division by row.Count rely on
            // that.
            if (row.Count > 0 && used + Gap + w > width)
            {
                rows.Add(row);
                row = new List<UIElement>();
                used = 0;
            }
            used += (row.Count > 0 ? Gap : 0) + w;
            row.Add(child);
        }
        if (row.Count > 0) rows.Add(row);

        // Orphan-tile fix: WPF WrapPanel packs greedily, so a row can end up
        // with a single child while the previous row still has three — visually
        // a lone tile floating mid-page. Re-distribute one child from the
        // previous row when that yields a balanced (>= 2) last row that still fits the width.
        if (rows.Count >= 2 && rows[rows.Count - 1].Count == 1 && rows[rows.Count - 2].Count >= 3
            && rows[rows.Count - 2][^1].DesiredSize.Width + Gap + rows[rows.Count - 1][0].DesiredSize.Width <= width)
        {
            var prev = rows[rows.Count - 2];
            var orphan = prev[prev.Count - 1];
            rows[rows.Count - 2].RemoveAt(rows[rows.Count - 2].Count - 1);
            rows[rows.Count - 1].Insert(0, orphan);
        }
        return rows;
    }

    protected override Size MeasureOverride(Size available)
    {
        // Infinite size so DesiredSize is each tile's natural width, which is what Rows packs
        // against.
        foreach (UIElement child in InternalChildren)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double width = double.IsInfinity(available.Width)
            ? InternalChildren.Cast<UIElement>().Sum(c => c.DesiredSize.Width + Gap)
            : available.Width;
        var rows = Rows(width);
        double height = rows.Sum(r => r.Max(c => c.DesiredSize.Height)) + Gap * Math.Max(0, rows.Count - 1);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var row in Rows(final.Width))
        {
            double natural = row.Sum(c => c.DesiredSize.Width) + Gap * (row.Count - 1);
            // Worked example: width 400, tiles 120 and 150, Gap 8 give natural 278 and extra 61,
            // so the tiles become 181 and 211 and end exactly at 400. The clamp at zero means a
            // row wider than the panel is never shrunk.
            double extra = Math.Max(0, final.Width - natural) / row.Count;  // stretch the row to the edge
            double x = 0;
            // Every tile in a row gets the row's tallest height.
            double h = row.Max(c => c.DesiredSize.Height);
            foreach (var child in row)
            {
                double w = child.DesiredSize.Width + extra;
                child.Arrange(new Rect(x, y, w, h));
                x += w + Gap;
            }
            y += h + Gap;
        }
        return final;
    }
}
