/*
 * Turns selected paths (folders, zip archives or single .xlsx/.xls/.xlsm workbooks) either into
 * import packages or into preview groups. BuildPackages works on disk: it extracts zips into a new
 * temp folder and then treats them like folders. BuildPreview reads zips in place and recurses
 * into nested archives through in-memory copies. Both sides find a workbook's attachments in an
 * "attachments" folder next to it and read its discussions from comments.json, then
 * discussions.json, in that same directory. Both skip "~$" lock files.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using SheetExplorer.Models;

namespace SheetExplorer.Services;

/// <summary>
/// Stateless; the only shared state is the read-only JSON options at the bottom.
/// </summary>
public static class SheetImportPackager
{
    /// <summary>
    /// Sources are not deduplicated: selecting a folder and a workbook inside it yields that
    /// workbook twice. Paths that no longer exist, or that have other extensions, are silently
    /// dropped.
    /// </summary>
    public static IReadOnlyList<ImportSheetPackage> BuildPackages(IEnumerable<string> selectedFiles)
    {
        var result = new List<ImportSheetPackage>();
        foreach (var path in selectedFiles)
        {
            // The directory check comes first, so a folder whose name ends in ".zip" is scanned as
            // a folder.
            if (Directory.Exists(path))
            {
                result.AddRange(FromFolder(path));
                continue;
            }

            if (!File.Exists(path))
                continue;

            var ext = Path.GetExtension(path);
            if (string.Equals(ext, ".zip", StringComparison.OrdinalIgnoreCase))
                result.AddRange(FromZip(path));
            else if (IsExcel(ext))
                result.Add(FromExcel(path));
        }

        return result;
    }

    /// <summary>
    /// Returns one group per recognised source, in input order. An exception while previewing one
    /// source drops only that source's group.
    /// </summary>
    public static IReadOnlyList<ImportPreviewGroup> BuildPreview(IEnumerable<string> sources)
    {
        var groups = new List<ImportPreviewGroup>();

        foreach (var path in sources)
        {
            try
            {
                if (Directory.Exists(path))
                    groups.Add(PreviewFolder(path));
                else if (File.Exists(path) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    groups.Add(PreviewZip(path));
                else if (File.Exists(path) && IsExcel(Path.GetExtension(path)))
                    groups.Add(PreviewExcel(path));
            }
            catch
            {
                // preview is best-effort only
            }
        }

        return groups;
    }

    /// <summary>
    /// Attachments and discussions are looked up by directory, not by workbook. Two workbooks in
    /// the same folder therefore get identical attachment lists and discussions.
    /// </summary>
    private static ImportSheetPackage FromExcel(string excelPath)
    {
        var dir = Path.GetDirectoryName(excelPath) ?? "";
        var name = Path.GetFileNameWithoutExtension(excelPath);
        return new ImportSheetPackage
        {
            SheetName = name,
            ExcelPath = excelPath,
            AttachmentPaths = FindAttachments(dir),
            Discussions = ReadComments(dir),
        };
    }

    /// <summary>
    /// Recursive over all subfolders. Results are ordered by extension group (.xlsx, then .xls,
    /// then .xlsm), not alphabetically.
    /// </summary>
    private static List<ImportSheetPackage> FromFolder(string folderPath)
    {
        return EnumerateExcelFiles(folderPath).Select(FromExcel).ToList();
    }

    private static ImportPreviewGroup PreviewExcel(string excelPath)
    {
        var dir = Path.GetDirectoryName(excelPath) ?? "";
        return new ImportPreviewGroup
        {
            Kind = ImportPreviewKind.File,
            Title = Path.GetFileName(excelPath),
            Sheets =
            [
                PreviewSheetFromDisk(excelPath, Path.GetFileName(excelPath), dir),
            ],
        };
    }

    private static ImportPreviewGroup PreviewFolder(string folderPath)
    {
        // The root is the folder's parent, so relative paths keep the folder name: for C:\Data\Q1
        // and C:\Data\Q1\a\b.xlsx the path is "Q1\a\b.xlsx". The separators are trimmed before
        // GetFileName because "C:\Data\Q1\" would otherwise give an empty title.
        var relativeRoot = Path.GetDirectoryName(folderPath) ?? folderPath;
        return new ImportPreviewGroup
        {
            Kind = ImportPreviewKind.Folder,
            Title = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            Sheets = EnumerateExcelFiles(folderPath)
                .Select(excel => PreviewSheetFromDisk(excel, Relativize(relativeRoot, excel), Path.GetDirectoryName(excel) ?? folderPath))
                .ToList(),
        };
    }

    private static ImportPreviewGroup PreviewZip(string zipPath)
    {
        var group = new ImportPreviewGroup
        {
            Kind = ImportPreviewKind.Zip,
            Title = Path.GetFileName(zipPath),
        };

        // Every entry, including nested archives, is read inside this using block, before the
        // archive is disposed.
        using var archive = ZipFile.OpenRead(zipPath);
        CollectZipSheets(archive, group.Sheets, "");
        return group;
    }

    private static void CollectZipSheets(
        ZipArchive zip,
        List<ImportPreviewSheet> sheets,
        string prefix)
    {
        // Names are normalised to forward slashes with no leading or trailing slash. Folder
        // entries such as "x/" therefore become "x". The prefix places entries of a nested archive
        // under the nested archive's name.
        var entries = zip.Entries
            .Select(e => NormalizeZipPath(string.IsNullOrEmpty(prefix) ? e.FullName : prefix + e.FullName))
            .Where(n => n.Length > 0)
            .ToList();

        foreach (var excel in entries
                     .Where(IsExcelPath)
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // The directory includes any nested prefix, so attachment matching below compares like
            // with like.
            var dir = ZipDirectory(excel);
            var attachments = entries
                .Where(n => IsAttachmentPath(n, dir))
                .Select(ParseAttachmentName)
                .ToList();

            var comments = ReadZipComments(zip, dir, prefix);

            sheets.Add(new ImportPreviewSheet
            {
                RelativePath = excel.Replace('/', '\\'),
                SheetName = Path.GetFileNameWithoutExtension(excel),
                Attachments = attachments,
                Comments = comments,
            });
        }

        // This loop iterates the raw entries, not the prefixed list. Zero-length entries are
        // skipped, and each readable nested archive is recursed into.
        foreach (var nested in zip.Entries.Where(e =>
                     e.FullName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && e.Length > 0))
        {
            try
            {
                using var ns = nested.Open();
                using var ms = new MemoryStream();
                // The whole nested archive is buffered in memory, so its full size is held at
                // once.
                ns.CopyTo(ms);
                ms.Position = 0;
                using var inner = new ZipArchive(ms, ZipArchiveMode.Read, false);
                var nestedPrefix = NormalizeZipPath(nested.FullName);
                // Only the nested archive's bare file name is used. "sub/data.zip" gives "data\",
                // which NormalizeZipPath later turns into "data/". The outer prefix is not carried
                // along.
                nestedPrefix = Path.GetFileNameWithoutExtension(nestedPrefix) + "\\";
                CollectZipSheets(inner, sheets, nestedPrefix);
            }
            catch
            {
                // skip unreadable nested archives in preview
            }
        }
    }

    /// <summary>
    /// Uses the same FindAttachments and ReadComments as the import path, so disk previews match
    /// what BuildPackages will pick up.
    /// </summary>
    private static ImportPreviewSheet PreviewSheetFromDisk(string excelPath, string relativePath, string directory)
    {
        return new ImportPreviewSheet
        {
            RelativePath = relativePath.Replace('/', '\\'),
            SheetName = Path.GetFileNameWithoutExtension(excelPath),
            Attachments = FindAttachments(directory).Select(ParseAttachmentName).ToList(),
            Comments = CommentLabels(ReadComments(directory)),
        };
    }

    /// <summary>
    /// comments.json is tried first. discussions.json is used when comments.json is absent,
    /// unreadable or holds an empty list.
    /// </summary>
    private static List<string> ReadZipComments(ZipArchive zip, string sheetDir, string prefix)
    {
        foreach (var name in new[] { "comments.json", "discussions.json" })
        {
            var target = string.IsNullOrEmpty(sheetDir) ? name : sheetDir + "/" + name;
            // An entry matches either under the current prefix or by its raw name,
            // case-insensitively. When several entries match, the first in archive order wins.
            var entry = zip.Entries.FirstOrDefault(e =>
                NormalizeZipPath(string.IsNullOrEmpty(prefix) ? e.FullName : prefix + e.FullName)
                    .Equals(NormalizeZipPath(target), StringComparison.OrdinalIgnoreCase)
                || NormalizeZipPath(e.FullName).Equals(NormalizeZipPath(target), StringComparison.OrdinalIgnoreCase));

            if (entry is null)
                continue;

            try
            {
                using var stream = entry.Open();
                using var reader = new StreamReader(stream);
                var discussions = JsonSerializer.Deserialize<List<SheetDiscussionExport>>(reader.ReadToEnd(), _jsonOptions);
                if (discussions is { Count: > 0 })
                    return CommentLabels(discussions);
            }
            catch
            {
                // ignore
            }
        }

        return [];
    }

    /// <summary>
    /// Discussions with neither a title nor a non-blank comment produce no label, so there can be
    /// fewer labels than discussions.
    /// </summary>
    private static List<string> CommentLabels(IReadOnlyList<SheetDiscussionExport> discussions)
    {
        var labels = new List<string>();
        foreach (var discussion in discussions)
        {
            if (!string.IsNullOrWhiteSpace(discussion.Title))
            {
                labels.Add(discussion.Title.Trim());
                continue;
            }

            var first = discussion.Comments.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.Text));
            if (first is not null)
            {
                var text = first.Text.Trim();
                // Long text is cut to 48 characters plus an ellipsis. A 60-character comment
                // therefore becomes 48 characters followed by "…".
                labels.Add(text.Length <= 48 ? text : text[..48] + "…");
            }
        }

        return labels;
    }

    /// <summary>
    /// "Row_12_photo.png" gives row 12 and the display name "photo.png". "Row_99999999999_x"
    /// matches the pattern but fails int.TryParse, so it falls through and keeps its full name.
    /// "Sheet_notes.pdf" displays as "notes.pdf", while a bare "Sheet_" stays unchanged.
    /// </summary>
    private static ImportPreviewAttachment ParseAttachmentName(string path)
    {
        var fileName = Path.GetFileName(path);
        var rowMatch = System.Text.RegularExpressions.Regex.Match(
            fileName, @"^Row_(\d+)_(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (rowMatch.Success && int.TryParse(rowMatch.Groups[1].Value, out var row))
        {
            return new ImportPreviewAttachment
            {
                RowNumber = row,
                DisplayName = rowMatch.Groups[2].Value,
                FileName = fileName,
            };
        }

        var display = fileName.StartsWith("Sheet_", StringComparison.OrdinalIgnoreCase) && fileName.Length > 6
            ? fileName[6..]
            : fileName;

        return new ImportPreviewAttachment
        {
            DisplayName = display,
            FileName = fileName,
        };
    }

    /// <summary>
    /// The three searches are concatenated without deduplication. Names starting with "~$" are
    /// dropped on every branch.
    /// </summary>
    private static IEnumerable<string> EnumerateExcelFiles(string folderPath)
    {
        return Directory.GetFiles(folderPath, "*.xlsx", SearchOption.AllDirectories)
            .Concat(Directory.GetFiles(folderPath, "*.xls", SearchOption.AllDirectories))
            .Concat(Directory.GetFiles(folderPath, "*.xlsm", SearchOption.AllDirectories))
            .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal));
    }

    /// <summary>
    /// Falls back to the bare file name when the relative path comes back blank.
    /// </summary>
    private static string Relativize(string root, string path)
    {
        var rel = Path.GetRelativePath(root, path);
        return string.IsNullOrWhiteSpace(rel) ? Path.GetFileName(path) : rel;
    }

    /// <summary>
    /// "\a\b\" becomes "a/b".
    /// </summary>
    private static string NormalizeZipPath(string path) =>
        path.Replace('\\', '/').TrimStart('/').TrimEnd('/');

    /// <summary>
    /// "x/y/book.xlsx" gives "x/y"; a top-level "book.xlsx" gives "".
    /// </summary>
    private static string ZipDirectory(string path)
    {
        var normalized = NormalizeZipPath(path);
        var index = normalized.LastIndexOf('/');
        return index >= 0 ? normalized[..index] : "";
    }

    private static bool IsExcelPath(string path)
    {
        var name = Path.GetFileName(path);
        return !name.StartsWith("~$", StringComparison.Ordinal) && IsExcel(Path.GetExtension(path));
    }

    /// <summary>
    /// Any entry at any depth under "&lt;sheetDir&gt;/attachments/" counts. Folder entries count
    /// too, because their trailing slash was already trimmed. The two discussion file names are
    /// excluded.
    /// </summary>
    private static bool IsAttachmentPath(string path, string sheetDir)
    {
        var normalized = NormalizeZipPath(path);
        var attDir = string.IsNullOrEmpty(sheetDir) ? "attachments" : sheetDir + "/attachments";
        if (!normalized.StartsWith(attDir + "/", StringComparison.OrdinalIgnoreCase))
            return false;

        var file = Path.GetFileName(normalized);
        return !string.Equals(file, "comments.json", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(file, "discussions.json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each call extracts into a new GUID-named temp folder, which is not deleted here. The
    /// returned paths point into it. A failure to open the outer archive is not caught and reaches
    /// the BuildPackages caller.
    /// </summary>
    private static List<ImportSheetPackage> FromZip(string zipPath)
    {
        var tempRoot = Path.Combine(Path.GetTempPath(), "SheetExplorerImport_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);
        ZipFile.ExtractToDirectory(zipPath, tempRoot);

        // The zip list is taken once, before the loop, so archives revealed by extracting a nested
        // zip are not themselves extracted.
        foreach (var nested in Directory.GetFiles(tempRoot, "*.zip", SearchOption.AllDirectories))
        {
            // "tmp/a/data.zip" is extracted into "tmp/a/data", beside the archive, so its
            // workbooks find their own attachments folder.
            var dir = Path.Combine(Path.GetDirectoryName(nested) ?? tempRoot, Path.GetFileNameWithoutExtension(nested));
            Directory.CreateDirectory(dir);
            try
            {
                ZipFile.ExtractToDirectory(nested, dir);
            }
            catch
            {
                // skip bad nested zips
            }
        }

        var packages = new List<ImportSheetPackage>();
        // Enumeration happens after the nested extraction, so workbooks from nested zips are
        // included alongside the top-level ones.
        foreach (var excel in EnumerateExcelFiles(tempRoot))
        {
            var dir = Path.GetDirectoryName(excel) ?? tempRoot;
            packages.Add(new ImportSheetPackage
            {
                SheetName = Path.GetFileNameWithoutExtension(excel),
                ExcelPath = excel,
                AttachmentPaths = FindAttachments(dir),
                Discussions = ReadComments(dir),
            });
        }

        return packages;
    }

    /// <summary>
    /// Returns full paths; when there is no attachments folder, the result is an empty list.
    /// </summary>
    private static List<string> FindAttachments(string directory)
    {
        var attDir = Path.Combine(directory, "attachments");
        if (!Directory.Exists(attDir))
            return [];

        // Nested subfolders are read and both discussions files left out, as the zip preview does.
        return Directory.GetFiles(attDir, "*", SearchOption.AllDirectories)
            .Where(f => !string.Equals(
                Path.GetFileName(f),
                "comments.json",
                StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.GetFileName(f), "discussions.json", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Same file order and fallback as ReadZipComments, but returns the raw discussions rather than
    /// labels.
    /// </summary>
    private static List<SheetDiscussionExport> ReadComments(string directory)
    {
        foreach (var fileName in new[] { "comments.json", "discussions.json" })
        {
            var commentFile = Path.Combine(directory, fileName);
            if (!File.Exists(commentFile))
                continue;

            try
            {
                var json = File.ReadAllText(commentFile);
                var discussions = JsonSerializer.Deserialize<List<SheetDiscussionExport>>(json, _jsonOptions);
                if (discussions is { Count: > 0 })
                    return discussions;
            }
            catch
            {
                // ignore malformed discussions file
            }
        }

        return [];
    }

    private static bool IsExcel(string ext) =>
        string.Equals(ext, ".xlsx", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ext, ".xls", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ext, ".xlsm", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Static initialisers run before any method above uses it. Case-insensitive names let "title"
    /// or "Title" in the JSON bind alike.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
