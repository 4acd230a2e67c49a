/*
 * Builds backup layouts on disk and checks what SheetImportPackager makes of them: a folder of
 * per-sheet folders, a zip holding per-sheet zips, and a zip holding a macro workbook.
 * BuildPackages gives one package per workbook, with its attachment paths and the discussions from
 * comments.json. BuildPreview groups the sheets by source and splits each attachment name into a
 * row number and a display name.
 */
using System.IO.Compression;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Tests;

public class ImportPackagerTests
{
    private const string CommentsJson = """[{"Title":"Budget","Comments":[{"Text":"Looks right"}]}]""";

    /// <summary>
    /// Lays out one sheet in the shape the packager expects: a workbook named after the folder, an
    /// attachments folder with one row-prefixed and one sheet-prefixed file, and comments.json.
    /// </summary>
    private static string MakeSheetFolder(string root, string sheet)
    {
        var dir = Path.Combine(root, sheet);
        Directory.CreateDirectory(Path.Combine(dir, "attachments"));
        File.WriteAllText(Path.Combine(dir, sheet + ".xlsx"), "x");
        File.WriteAllText(Path.Combine(dir, "attachments", "Row_3_photo.png"), "p");
        File.WriteAllText(Path.Combine(dir, "attachments", "Sheet_notes.txt"), "n");
        File.WriteAllText(Path.Combine(dir, "comments.json"), CommentsJson);
        return dir;
    }

    [Fact]
    public void A_backup_folder_becomes_one_package_per_workbook_with_its_attachments_and_comments()
    {
        var root = TestSetup.NewTempFolder();
        MakeSheetFolder(root, "Budget");
        MakeSheetFolder(root, "Plan");

        // Sorted by name so the assertions don't depend on the order in which folders are found.
        var packages = SheetImportPackager.BuildPackages([root]).OrderBy(p => p.SheetName).ToList();

        Assert.Equal(["Budget", "Plan"], packages.Select(p => p.SheetName));
        Assert.Equal(2, packages[0].AttachmentPaths.Count);
        Assert.Equal("Looks right", packages[0].Discussions.Single().Comments.Single().Text);
    }

    [Fact]
    public void A_zip_of_per_sheet_zips_is_unpacked_and_previewed_with_row_numbers()
    {
        var root = TestSetup.NewTempFolder();
        var sheetDir = MakeSheetFolder(root, "Budget");
        var inner = Path.Combine(root, "Budget.zip");
        ZipFile.CreateFromDirectory(sheetDir, inner);
        var outer = Path.Combine(TestSetup.NewTempFolder(), "backup.zip");
        // The outer zip holds only the inner zip, so the packager has to unpack two levels to
        // reach the workbook.
        using (var zip = ZipFile.Open(outer, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(inner, "Budget.zip");

        var package = Assert.Single(SheetImportPackager.BuildPackages([outer]));
        Assert.Equal("Budget", package.SheetName);
        Assert.True(File.Exists(package.ExcelPath));
        Assert.Equal(2, package.AttachmentPaths.Count);
        Assert.Single(package.Discussions);

        var group = Assert.Single(SheetImportPackager.BuildPreview([outer]));
        Assert.Equal(ImportPreviewKind.Zip, group.Kind);
        var sheet = Assert.Single(group.Sheets);
        // The preview lists discussion titles, here the "Budget" title from CommentsJson.
        Assert.Equal(["Budget"], sheet.Comments);
        // "Row_3_photo.png" reads as row 3 named "photo.png", while "Sheet_notes.txt" has no row
        // number.
        Assert.Contains(sheet.Attachments, a => a.RowNumber == 3 && a.DisplayName == "photo.png");
        Assert.Contains(sheet.Attachments, a => a.RowNumber is null && a.DisplayName == "notes.txt");
    }

    [Fact]
    public void A_macro_workbook_inside_a_zip_is_packaged()
    {
        var root = TestSetup.NewTempFolder();
        // Only the .xlsm extension and the file name are checked; the sheet name drops the
        // extension.
        File.WriteAllText(Path.Combine(root, "Macros.xlsm"), "x");
        var zip = Path.Combine(TestSetup.NewTempFolder(), "macros.zip");
        ZipFile.CreateFromDirectory(root, zip);

        Assert.Equal("Macros", Assert.Single(SheetImportPackager.BuildPackages([zip])).SheetName);
    }
}
