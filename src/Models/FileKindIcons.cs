/*
 * Maps a file name's extension to a small document glyph, and supplies a speech-bubble glyph for
 * comments, drawing each glyph once and reusing it. ForFile reduces the name to a lowercase
 * extension and picks one of six kind keys. Get returns the cached image for that key or draws it,
 * with DrawDoc producing a folded-corner page tinted and lettered per kind. Brushes and drawings
 * are frozen through the ItemTypeIcons helpers, so each cached image cannot change after it is
 * built and one instance can be handed to many controls.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace SheetExplorer.Models;

/// <summary>
/// Small vector glyphs per document kind, matching the app-item badge look.
/// </summary>
public static class FileKindIcons
{
    /// <summary>
    /// Keyed by the short kind names used in Get, and filled lazily on the first request for each
    /// kind.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource ForFile(string? fileName)
    {
        // A null name becomes empty, and Path.GetExtension returns an empty extension for names
        // without one, so both land on the generic "file" glyph; for example "Budget.XLSX" becomes
        // ".xlsx" and maps to "excel".
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();

        return ext switch
        {
            ".txt" or ".log" or ".csv" or ".md" or ".json" => Get("txt"),
            ".doc" or ".rtf" or ".docx" => Get("word"),
            ".xls" or ".xlsx" or ".xlsm" => Get("excel"),
            ".pdf" => Get("pdf"),
            ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => Get("image"),
            _ => Get("file")
        };
    }

    public static ImageSource Comment() => Get("comment");

    private static ImageSource Get(string key)
    {
        if (Cache.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // Any key outside the listed kinds draws a grey page with no letter.
        var image = key switch
        {
            "txt" => DrawDoc(Color.FromRgb(0x64, 0x74, 0x8B), Color.FromRgb(0xF1, 0xF5, 0xF9), "T"),
            "word" => DrawDoc(Color.FromRgb(0x2B, 0x57, 0x9A), Color.FromRgb(0xDB, 0xEA, 0xFE), "W"),
            "excel" => DrawDoc(Color.FromRgb(0x21, 0x73, 0x46), Color.FromRgb(0xD1, 0xFA, 0xE5), "X"),
            "pdf" => DrawDoc(Color.FromRgb(0xB9, 0x1C, 0x1C), Color.FromRgb(0xFE, 0xE2, 0xE2), "P"),
            "image" => DrawDoc(Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0xED, 0xE9, 0xFE), "I"),
            "comment" => DrawComment(),
            _ => DrawDoc(Color.FromRgb(0x47, 0x55, 0x69), Color.FromRgb(0xEE, 0xF2, 0xF6), "")
        };

        Cache[key] = image;
        return image;
    }

    private static ImageSource DrawDoc(Color strokeColor, Color fillColor, string letter)
    {
        var stroke = ItemTypeIcons.FreezeBrush(strokeColor);
        var fill = ItemTypeIcons.FreezeBrush(fillColor);
        var pen = new Pen(stroke, 1.5) { LineJoin = PenLineJoin.Round };
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            var geometry = new PathGeometry();
            // Page outline on a roughly 24-unit square: the top edge stops at x 13.6 and a
            // diagonal runs to (19, 8.8), leaving the clipped corner that the two lines below
            // close off as a fold.
            var figure = new PathFigure { StartPoint = new Point(5, 3.4), IsClosed = true };
            figure.Segments.Add(new LineSegment(new Point(13.6, 3.4), true));
            figure.Segments.Add(new LineSegment(new Point(19, 8.8), true));
            figure.Segments.Add(new LineSegment(new Point(19, 20.6), true));
            figure.Segments.Add(new LineSegment(new Point(5, 20.6), true));
            geometry.Figures.Add(figure);

            dc.DrawGeometry(fill, pen, geometry);
            dc.DrawLine(pen, new Point(13.6, 3.4), new Point(13.6, 8.8));
            dc.DrawLine(pen, new Point(13.6, 8.8), new Point(19, 8.8));

            if (!string.IsNullOrEmpty(letter))
            {
                // The letter is drawn in the stroke colour at 8.5 units with a pixels-per-dip of
                // 1.25, at a fixed point inside the page.
                var text = new FormattedText(
                    letter,
                    System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    8.5,
                    stroke,
                    1.25);
                dc.DrawText(text, new Point(8.2, 11.2));
            }
        }

        return ItemTypeIcons.FreezeDrawing(group);
    }

    private static ImageSource DrawComment()
    {
        var stroke = ItemTypeIcons.FreezeBrush(Color.FromRgb(0x25, 0x63, 0xEB));
        var fill = ItemTypeIcons.FreezeBrush(Color.FromRgb(0xDB, 0xEA, 0xFE));
        var pen = new Pen(stroke, 1.5) { LineJoin = PenLineJoin.Round };
        pen.Freeze();

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            dc.DrawGeometry(fill, pen, new RectangleGeometry(new Rect(4.4, 4.8, 15.2, 11.2), 2.4, 2.4));
            var tail = new PathGeometry();
            var tailFigure = new PathFigure { StartPoint = new Point(8.2, 16), IsClosed = true };
            tailFigure.Segments.Add(new LineSegment(new Point(8.2, 20.4), true));
            tailFigure.Segments.Add(new LineSegment(new Point(12.6, 16), true));
            tail.Figures.Add(tailFigure);
            dc.DrawGeometry(fill, pen, tail);
        }

        return ItemTypeIcons.FreezeDrawing(group);
    }
}
