// Stand-in for the Smartsheet REST API 2.0, used by SheetExplorer's tests and local runs.
// Excel: a sheet to a real .xlsx workbook (export) and a workbook's first worksheet to columns and
// rows (import), with ClosedXML.
using System.Globalization;
using ClosedXML.Excel;

namespace SmartsheetApi;

internal static class Excel
{
    /// <summary>Row 1: the column titles; then one row per sheet row with its cell values.</summary>
    public static byte[] Export(Item sheet)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add(WorksheetName(sheet.Name));
        for (int c = 0; c < sheet.Columns.Count; c++)
        {
            ws.Cell(1, c + 1).Value = sheet.Columns[c].Title;
            ws.Cell(1, c + 1).Style.Font.Bold = true;
            for (int r = 0; r < sheet.Rows.Count; r++)
                ws.Cell(r + 2, c + 1).Value = sheet.Rows[r].Cells.GetValueOrDefault(sheet.Columns[c].Id) switch
                {
                    double d => d,
                    bool b => b,
                    string s => s,
                    _ => Blank.Value,
                };
        }
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Reads the first worksheet: its first used row gives the titles (blank ones become "Column N",
    /// repeats get " (2)"), each later row with any value becomes a row. Throws ApiException 400 when
    /// the bytes are not a readable workbook or it has no header row.
    /// </summary>
    public static (List<string> Titles, List<List<object?>> Rows) Import(Stream xlsx)
    {
        try
        {
            using var workbook = new XLWorkbook(xlsx);
            var ws = workbook.Worksheets.FirstOrDefault() ?? throw ApiException.BadRequest("The workbook has no worksheet.");
            var used = ws.RangeUsed() ?? throw ApiException.BadRequest("The first worksheet is empty.");
            int firstRow = used.RangeAddress.FirstAddress.RowNumber, lastRow = used.RangeAddress.LastAddress.RowNumber;
            int firstCol = used.RangeAddress.FirstAddress.ColumnNumber, lastCol = used.RangeAddress.LastAddress.ColumnNumber;

            var titles = new List<string>();
            for (int c = firstCol; c <= lastCol; c++)
            {
                var title = ValueOf(ws.Cell(firstRow, c)) is { } v ? Convert.ToString(v, CultureInfo.InvariantCulture)!.Trim() : "";
                if (title.Length == 0) title = $"Column {c - firstCol + 1}";
                var unique = title;
                for (int n = 2; titles.Contains(unique, StringComparer.OrdinalIgnoreCase); n++) unique = $"{title} ({n})";
                titles.Add(unique);
            }

            var rows = new List<List<object?>>();
            for (int r = firstRow + 1; r <= lastRow; r++)
            {
                var values = Enumerable.Range(firstCol, lastCol - firstCol + 1).Select(c => ValueOf(ws.Cell(r, c))).ToList();
                if (values.Any(v => v != null)) rows.Add(values);
            }
            return (titles, rows);
        }
        catch (ApiException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw ApiException.BadRequest("The file is not a readable .xlsx workbook: " + ex.Message);
        }
    }

    /// <summary>A cell as the store keeps it: double, bool, text, ISO date text, or null when blank.</summary>
    private static object? ValueOf(IXLCell cell)
    {
        var v = cell.HasFormula ? cell.CachedValue : cell.Value;
        return v.Type switch
        {
            XLDataType.Number => v.GetNumber(),
            XLDataType.Boolean => v.GetBoolean(),
            XLDataType.Text => v.GetText().Length == 0 ? null : v.GetText(),
            XLDataType.DateTime => Store.NormalizeValue(v.GetDateTime()),
            XLDataType.TimeSpan => v.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture),
            _ => null,
        };
    }

    /// <summary>Excel worksheet names: at most 31 characters, none of : \ / ? * [ ].</summary>
    private static string WorksheetName(string name)
    {
        var clean = new string(name.Select(ch => ":\\/?*[]".Contains(ch) ? '_' : ch).ToArray()).Trim('\'').Trim();
        return clean.Length == 0 ? "Sheet1" : clean.Length > 31 ? clean[..31] : clean;
    }
}
