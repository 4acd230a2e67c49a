using System.Windows;
using System.Windows.Media;

namespace SheetExplorer.Models;

/// <summary>
/// Small glyphs for a sheet's views (Table, Board, Timeline, Gantt), drawn on the same 24 by 24
/// grid and in the sheet's colours as ItemTypeIcons.
/// </summary>
public static class ViewTypeIcons
{
    private static readonly Dictionary<string, ImageSource> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Unknown names get the Table glyph.</summary>
    public static ImageSource Get(string view)
    {
        if (Cache.TryGetValue(view, out var cached))
        {
            return cached;
        }

        var stroke = ItemTypeIcons.FreezeBrush(Color.FromRgb(0x7C, 0x3A, 0xED));
        var fill = ItemTypeIcons.FreezeBrush(Color.FromRgb(0xED, 0xE9, 0xFE));
        var pen = new Pen(stroke, 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(4, 4.5, 16, 15), 2, 2));
            switch (view.ToUpperInvariant())
            {
                case "BOARD":
                    // Three card columns of different heights.
                    dc.DrawRectangle(stroke, null, new Rect(6.5, 7, 3, 8));
                    dc.DrawRectangle(stroke, null, new Rect(10.5, 7, 3, 5));
                    dc.DrawRectangle(stroke, null, new Rect(14.5, 7, 3, 10));
                    break;
                case "TIMELINE":
                    // Staggered bars along a time axis.
                    dc.DrawRectangle(stroke, null, new Rect(6.5, 8, 6, 2));
                    dc.DrawRectangle(stroke, null, new Rect(10, 11.5, 7, 2));
                    dc.DrawRectangle(stroke, null, new Rect(8, 15, 5, 2));
                    break;
                case "GANTT":
                    // A task column on the left and bars to its right.
                    dc.DrawLine(pen, new Point(9, 4.5), new Point(9, 19.5));
                    dc.DrawRectangle(stroke, null, new Rect(10.5, 8, 4, 2));
                    dc.DrawRectangle(stroke, null, new Rect(13, 11.5, 5, 2));
                    dc.DrawRectangle(stroke, null, new Rect(11.5, 15, 4, 2));
                    break;
                default:
                    // Table: a header rule and a column rule.
                    dc.DrawLine(pen, new Point(4, 9.5), new Point(20, 9.5));
                    dc.DrawLine(pen, new Point(4, 14.5), new Point(20, 14.5));
                    dc.DrawLine(pen, new Point(10, 4.5), new Point(10, 19.5));
                    break;
            }
        }

        var image = ItemTypeIcons.FreezeDrawing(group);
        Cache[view] = image;
        return image;
    }
}
