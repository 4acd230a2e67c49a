/*
 * Supplies one small image per item type, drawing vector glyphs for six known types and caching
 * each result by type name without regard to case. Get looks in the cache first, then draws the
 * matching glyph; for any other type it loads a packaged PNG and, if that load throws, falls back
 * to the Sheet glyph. The FreezeBrush and FreezeDrawing helpers are also used by FileKindIcons,
 * and freezing makes each returned brush and image unchangeable once built.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SheetExplorer.Models;

/// <summary>
/// Small branded glyphs per application item kind: one display colour and outline style per type.
/// </summary>
public static class ItemTypeIcons
{
    /// <summary>
    /// Shared by every type lookup; a type name whose bitmap failed to load is not stored here, so
    /// the load is attempted again on the next request.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource GetFormData() => Get("FormData");

    public static ImageSource Get(string itemType)
    {
        if (Cache.TryGetValue(itemType, out var cached))
        {
            return cached;
        }

        // Each arm compares without case, so "sheet" and "SHEET" both draw the Sheet glyph, and
        // the case-insensitive cache lets later calls with either spelling reuse it.
        var image = itemType switch
        {
            _ when string.Equals(itemType, "Sheet", StringComparison.OrdinalIgnoreCase) => DrawSheet(),
            _ when string.Equals(itemType, "Report", StringComparison.OrdinalIgnoreCase) => DrawReport(),
            _ when string.Equals(itemType, "Dashboard", StringComparison.OrdinalIgnoreCase) => DrawDashboard(),
            _ when string.Equals(itemType, "Form", StringComparison.OrdinalIgnoreCase) => DrawForm(),
            _ when string.Equals(itemType, "FormData", StringComparison.OrdinalIgnoreCase) => DrawFormData(),
            _ when string.Equals(itemType, "Workspace", StringComparison.OrdinalIgnoreCase) => DrawWorkspace(),
            _ => null
        };

        // Null here means the type is not one of the six drawn kinds, so control moves on to the
        // bitmap path below.
        if (image is not null)
        {
            Cache[itemType] = image;
            return image;
        }

        var fileName = itemType == "Workspace"
            ? "icon-workspace.png"
            : "icon-sheet.png";

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri($"pack://application:,,,/Assets/{fileName}", UriKind.Absolute);
            // OnLoad decodes the image during EndInit, so a missing or unreadable resource throws
            // inside this try block rather than later when the image is shown.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            Cache[itemType] = bitmap;
            return bitmap;
        }
        catch
        {
            // Get("Sheet") returns the vector Sheet glyph, which never reaches this bitmap path,
            // and the fallback is not cached under the failing type name.
            if (!string.Equals(itemType, "Sheet", StringComparison.OrdinalIgnoreCase))
            {
                return Get("Sheet");
            }

            throw;
        }
    }

    private static ImageSource DrawWorkspace()
    {
        var stroke = FreezeBrush(Color.FromRgb(0x25, 0x63, 0xEB));
        var fill = FreezeBrush(Color.FromRgb(0xDB, 0xEA, 0xFE));
        var pen = new Pen(stroke, 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // A small tab rectangle above a larger body, overlapping between y 8.6 and 9.6, so the
            // pair reads as a folder.
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(4.2, 6.4, 7.4, 3.2), 1.2, 1.2));
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(4.2, 8.6, 15.6, 11), 2, 2));
        }

        return FreezeDrawing(group);
    }

    private static ImageSource DrawSheet()
    {
        var stroke = FreezeBrush(Color.FromRgb(0x7C, 0x3A, 0xED));
        var fill = FreezeBrush(Color.FromRgb(0xED, 0xE9, 0xFE));
        var pen = new Pen(stroke, 1.6) { LineJoin = PenLineJoin.Round };
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            var geometry = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(5, 3.5), IsClosed = true };
            figure.Segments.Add(new LineSegment(new Point(14.2, 3.5), true));
            figure.Segments.Add(new LineSegment(new Point(19, 8.3), true));
            figure.Segments.Add(new LineSegment(new Point(19, 20.5), true));
            figure.Segments.Add(new LineSegment(new Point(5, 20.5), true));
            geometry.Figures.Add(figure);

            dc.DrawGeometry(fill, pen, geometry);
            // These two lines close the folded corner left by the outline's diagonal from (14.2,
            // 3.5) to (19, 8.3).
            dc.DrawLine(pen, new Point(14.2, 3.5), new Point(14.2, 8.3));
            dc.DrawLine(pen, new Point(14.2, 8.3), new Point(19, 8.3));
        }

        return FreezeDrawing(group);
    }

    private static ImageSource DrawReport()
    {
        var stroke = FreezeBrush(Color.FromRgb(0xC2, 0x41, 0x0C));
        var fill = FreezeBrush(Color.FromRgb(0xFF, 0xED, 0xD5));
        var pen = new Pen(stroke, 1.6);
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(6, 3.5, 13, 17), 2.2, 2.2));
            // Filled dots sit on the card's left edge at x 6, each level with one of the three
            // lines to its right; the last line is shorter.
            dc.DrawEllipse(stroke, null, new Point(6, 8), 1.15, 1.15);
            dc.DrawEllipse(stroke, null, new Point(6, 12), 1.15, 1.15);
            dc.DrawEllipse(stroke, null, new Point(6, 16), 1.15, 1.15);
            dc.DrawLine(pen, new Point(9.4, 8.2), new Point(16.2, 8.2));
            dc.DrawLine(pen, new Point(9.4, 12), new Point(16.2, 12));
            dc.DrawLine(pen, new Point(9.4, 15.8), new Point(14.4, 15.8));
        }

        return FreezeDrawing(group);
    }

    private static ImageSource DrawDashboard()
    {
        var stroke = FreezeBrush(Color.FromRgb(0x05, 0x96, 0x69));
        var fill = FreezeBrush(Color.FromRgb(0xD1, 0xFA, 0xE5));
        var pen = new Pen(stroke, 1.7);
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawEllipse(fill, pen, new Point(12, 12), 8.4, 8.4);
            dc.DrawLine(pen, new Point(12, 12), new Point(12, 5.2));
            dc.DrawLine(pen, new Point(12, 12), new Point(18.6, 12));
        }

        return FreezeDrawing(group);
    }

    private static ImageSource DrawForm()
    {
        var stroke = FreezeBrush(Color.FromRgb(0x7C, 0x3A, 0xED));
        var fill = FreezeBrush(Color.FromRgb(0xED, 0xE9, 0xFE));
        var pen = new Pen(stroke, 1.6);
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // Same rounded square as DrawFormData; the Form glyph adds a filled inner bar above
            // two lines and uses the Sheet purple.
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(4.2, 4.2, 15.6, 15.6), 3.2, 3.2));
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(7.2, 7.4, 9.6, 2.2), 0.8, 0.8));
            dc.DrawLine(pen, new Point(7.4, 12.4), new Point(16.6, 12.4));
            dc.DrawLine(pen, new Point(7.4, 15.2), new Point(14.2, 15.2));
        }

        return FreezeDrawing(group);
    }

    private static ImageSource DrawFormData()
    {
        var stroke = FreezeBrush(Color.FromRgb(0xDB, 0x27, 0x77));
        var fill = FreezeBrush(Color.FromRgb(0xFC, 0xE7, 0xF3));
        var pen = new Pen(stroke, 1.6);
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // Three lines, the last stopping at x 13.6, giving a ragged text-block look.
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(4.2, 4.2, 15.6, 15.6), 3.2, 3.2));
            dc.DrawLine(pen, new Point(7.2, 9.2), new Point(16.8, 9.2));
            dc.DrawLine(pen, new Point(7.2, 12), new Point(16.8, 12));
            dc.DrawLine(pen, new Point(7.2, 14.8), new Point(13.6, 14.8));
        }

        return FreezeDrawing(group);
    }

    /// <summary>
    /// Frozen so one brush instance can back several pens and drawings inside the shared cached
    /// images.
    /// </summary>
    internal static SolidColorBrush FreezeBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    internal static ImageSource FreezeDrawing(DrawingGroup group)
    {
        // The group is frozen before wrapping, then the DrawingImage itself, so neither layer can
        // change after being cached.
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
