/*
 * Drives the SmartsheetApi client against the StandIn fixture, whose Store is seeded directly
 * before a call and inspected afterwards to see what the client did. The tests cover creating
 * workspaces, sheets and dashboards, copying and moving items, shares and publishing, and
 * exporting to a workbook. They also cover backing up and re-importing a sheet with its
 * attachments and comments, deleting and restoring, and reading the activity log across pages.
 * Most client methods take a SheetItem as the app lists it, which Listed builds from a store item.
 */
using System.IO.Compression;
using ClosedXML.Excel;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SmartsheetApi;

namespace SheetExplorer.Tests;

/// <summary>
/// xUnit makes one StandIn for the whole class, so the store keeps everything earlier tests added;
/// each test checks only the ids it created itself.
/// </summary>
public class ItemJobTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// Gives OWNER access and copies the workspace id, which the copy test relies on to place a
    /// copy beside its source; pass "Report" or another type for items that are not sheets.
    /// </summary>
    private static SheetItem Listed(Item item, string type = "Sheet") =>
        new() { Id = item.Id, Name = item.Name, ItemType = type, WorkspaceId = item.WorkspaceId, AccessLevel = "OWNER" };

    [Fact]
    public async Task A_workspace_gets_a_board_sheet_and_a_dashboard()
    {
        var api = await standIn.ClientAsync();

        var workspace = await api.CreateWorkspaceAsync("Launch");
        var sheet = await api.CreateSheetAsync(workspace.Id, "Tasks", "Board");
        var dashboard = await api.CreateDashboardAsync(workspace.Id, "Launch overview");

        Assert.Contains(await api.ListWorkspacesAsync(), w => w.Id == workspace.Id && w.CanCreateItems);
        Assert.Equal(("Sheet", "Board", "OWNER"), (sheet.ItemType, sheet.DefaultView, sheet.AccessLevel));
        // A sheet made with the "Board" view is expected to carry exactly a primary column and a
        // Status column, in that order.
        Assert.Equal(["Primary Column", "Status"], standIn.Store.GetItem(sheet.Id)!.Columns.Select(c => c.Title));
        Assert.Equal(("Dashboard", workspace.Id), (dashboard.ItemType, standIn.Store.GetItem(dashboard.Id)!.WorkspaceId!.Value));
    }

    [Fact]
    public async Task A_copy_lands_beside_its_source_or_where_asked_and_a_personal_item_needs_a_destination()
    {
        var store = standIn.Store;
        var team = store.AddWorkspace("Copies");
        var other = store.AddWorkspace("Elsewhere");
        var source = store.AddSheet("Roster", team.Id, columns: ["Name"], rows: [["Ann"], ["Bo"]]);
        var personal = store.AddSheet("Scratch");
        var api = await standIn.ClientAsync();

        // With no destination, the copy goes to the source's own workspace and takes the given
        // name, and its two rows come along.
        var beside = await api.CopyItemAsync(Listed(source), null, "Roster copy");
        // Without a new name, the copy keeps the source's name.
        var there = await api.CopyItemAsync(Listed(source), other.Id);
        // "Scratch" has no workspace, so a null destination leaves nowhere to put the copy and the
        // call throws.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => api.CopyItemAsync(Listed(personal), null));

        Assert.Equal(("Roster copy", team.Id, 2), (beside.Name, store.GetItem(beside.Id)!.WorkspaceId!.Value, store.GetItem(beside.Id)!.Rows.Count));
        Assert.Equal(("Roster", other.Id), (there.Name, store.GetItem(there.Id)!.WorkspaceId!.Value));
        Assert.Contains("Could not determine where to place the copy", ex.Message);
    }

    [Fact]
    public async Task An_item_moves_between_workspaces_and_home()
    {
        var from = standIn.Store.AddWorkspace("Old home");
        var to = standIn.Store.AddWorkspace("New home");
        var report = standIn.Store.AddReport("Weekly", from.Id);
        var api = await standIn.ClientAsync();

        await api.MoveItemAsync(Listed(report, "Report"), to.Id, to.Name);
        Assert.Equal(to.Id, standIn.Store.GetItem(report.Id)!.WorkspaceId);

        // A null destination moves the item home, which shows as a null WorkspaceId.
        await api.MoveItemAsync(Listed(report, "Report"), null);
        Assert.Null(standIn.Store.GetItem(report.Id)!.WorkspaceId);
    }

    [Fact]
    public async Task Shares_are_listed_added_changed_and_removed_on_the_item_or_its_workspace()
    {
        var team = standIn.Store.AddWorkspace("Shared space");
        var sheet = Listed(standIn.Store.AddSheet("Plan", team.Id));
        var api = await standIn.ClientAsync();

        // The false flag shares the item itself. The true flag at the end shares its workspace
        // instead, which lands on the workspace's own share list.
        await api.AddShareAsync(sheet, false, "kim@standin.test", "VIEWER");
        var added = (await api.ListSharesAsync(sheet, false)).Single(s => s.Email == "kim@standin.test");
        // The share id taken from the listing identifies which share to change or delete.
        await api.UpdateShareAsync(sheet, false, added.Id!, "EDITOR");
        var shares = await api.ListSharesAsync(sheet, false);
        // The owner is expected first in the list.
        Assert.True(shares[0].IsOwner);
        Assert.Equal("EDITOR", shares.Single(s => s.Email == "kim@standin.test").AccessLevel);

        await api.DeleteShareAsync(sheet, false, added.Id!);
        Assert.DoesNotContain(await api.ListSharesAsync(sheet, false), s => s.Email == "kim@standin.test");

        await api.AddShareAsync(sheet, true, "lee@standin.test", "ADMIN");
        Assert.Contains(standIn.Store.GetWorkspace(team.Id)!.Shares, s => s.Email == "lee@standin.test");
    }

    [Fact]
    public async Task Publishing_to_anyone_with_the_link_is_turned_on_and_off()
    {
        var sheet = Listed(standIn.Store.AddSheet("Public plan"));
        var api = await standIn.ClientAsync();

        // A new sheet starts unpublished, and each toggle is read back through
        // GetPublishStatusAsync.
        Assert.False((await api.GetPublishStatusAsync(sheet)).AnyoneWithLink);
        await api.SetPublishEnabledAsync(sheet, true);
        Assert.True((await api.GetPublishStatusAsync(sheet)).AnyoneWithLink);
        await api.SetPublishEnabledAsync(sheet, false);
        Assert.False((await api.GetPublishStatusAsync(sheet)).AnyoneWithLink);
    }

    [Fact]
    public async Task A_sheet_exports_as_a_workbook_of_its_rows()
    {
        var sheet = standIn.Store.AddSheet("Export me", columns: ["Task", "Owner"], rows: [["Write", "Ann"], ["Test", "Bo"]]);
        var api = await standIn.ClientAsync();
        var path = Path.Combine(TestSetup.NewTempFolder(), "export.xlsx");

        await api.ExportSheetToExcelAsync(sheet.Id, path);

        using var workbook = new XLWorkbook(path);
        // Every used row becomes a string array, so the first row must hold the column titles and
        // the data rows must follow in order.
        var cells = workbook.Worksheet(1).RangeUsed()!.Rows().Select(r => r.Cells().Select(c => c.GetString()).ToArray()).ToList();
        Assert.Equal([["Task", "Owner"], ["Write", "Ann"], ["Test", "Bo"]], cells);
    }

    [Fact]
    public async Task A_backup_imports_back_with_its_rows_attachments_and_comments()
    {
        var store = standIn.Store;
        var target = store.AddWorkspace("Restored");
        var sheet = store.AddSheet("Inventory", columns: ["Item", "Count"], rows: [["Bolts", 10], ["Nuts", 20]]);
        // The photo hangs on the second row and notes.txt on the sheet, so the round trip can show
        // that both kinds of parent survive.
        store.AddAttachment(sheet.Id, "photo.png", [7, 7], rowId: sheet.Rows[1].Id);
        store.AddAttachment(sheet.Id, "notes.txt", [1]);
        store.AddDiscussion(sheet.Id, "Stock", ["Count again", "Done"]);
        var api = await standIn.ClientAsync();
        var zip = Path.Combine(TestSetup.NewTempFolder(), "backup.zip");

        // zipEachSheet wraps each sheet in its own zip, named after the sheet, inside the outer
        // backup zip.
        await api.BackupSheetsAsync([Listed(sheet)], zip, zipEachSheet: true, new Progress<string>());
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(["Inventory.zip"], archive.Entries.Select(e => e.FullName));

        var package = Assert.Single(SheetImportPackager.BuildPackages([zip]));
        // Import happens in three steps, each keyed by the new sheet id: the workbook first, then
        // the attachments, then each discussion.
        var imported = await api.ImportSheetFromExcelAsync(target.Id, package.SheetName, package.ExcelPath);
        await api.RestoreImportedAttachmentsAsync(imported.Id, package.AttachmentPaths);
        foreach (var discussion in package.Discussions)
            await api.AddSheetDiscussionAsync(imported.Id, discussion);

        var copy = store.GetItem(imported.Id)!;
        Assert.Equal(("Inventory", target.Id, 2), (imported.Name, copy.WorkspaceId!.Value, copy.Rows.Count));
        // Titles are compared sorted, so only which columns exist is checked, not their order.
        Assert.Equal(["Count", "Item"], copy.Columns.Select(c => c.Title).Order());
        var photo = copy.Attachments.Single(a => a.Name == "photo.png");
        // The photo is reattached to the second row of the imported sheet, matching the row it
        // came from.
        Assert.Equal(("ROW", copy.Rows[1].Id), (photo.ParentType, photo.ParentId));
        Assert.Contains(copy.Attachments, a => a.Name == "notes.txt" && a.ParentType == "SHEET");
        Assert.Equal(["Count again", "Done"], copy.Discussions.Single().Comments.Select(c => c.Text));
    }

    [Fact]
    public async Task A_deleted_item_is_gone_until_restored_and_a_deleted_workspace_takes_its_items()
    {
        var store = standIn.Store;
        var sheet = Listed(store.AddSheet("Bin me"));
        var space = store.AddWorkspace("Closing down");
        var inside = Listed(store.AddSheet("Last sheet", space.Id));
        var api = await standIn.ClientAsync();

        await api.DeleteItemAsync(sheet);
        Assert.False(await api.ItemExistsAsync(sheet));
        Assert.True(await api.TryRestoreDeletedItemAsync(sheet));
        Assert.True(await api.ItemExistsAsync(sheet));

        // Deleting the workspace also removes the sheet inside it, with no separate delete.
        await api.DeleteWorkspaceAsync(space.Id);
        Assert.DoesNotContain(await api.ListWorkspacesAsync(), w => w.Id == space.Id);
        Assert.False(await api.ItemExistsAsync(inside));
    }

    [Fact]
    public async Task A_sheet_activity_log_shows_its_creation_attachments_and_comments()
    {
        var space = standIn.Store.AddWorkspace("Busy");
        var api = await standIn.ClientAsync();
        // Creating the sheet through the client gives the log its creation event; the attachment
        // and the comment add the other two.
        var sheet = await api.CreateSheetAsync(space.Id, "Busy sheet");
        var file = Path.Combine(TestSetup.NewTempFolder(), "minutes.txt");
        await File.WriteAllTextAsync(file, "m");
        await api.UploadSheetAttachmentAsync(sheet.Id, file);
        await api.AddSheetDiscussionAsync(sheet.Id, new SheetDiscussionExport { Comments = [new() { Text = "Kick-off at ten" }] });

        // The window spans an hour either side of now, which is wide enough for events just made.
        var log = await api.ListSheetActivityAsync(sheet, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));

        Assert.Contains(log, e => e.Action == "Attachments" && e.Details.Contains("minutes.txt"));
        Assert.Contains(log, e => e.Action == "Comments" && e.Details.Contains("Kick-off at ten"));
        Assert.Contains(log, e => e.Action == "Sheet Creation & Location");
        // Every entry's action must be one of the known activity action names.
        Assert.All(log, e => Assert.Contains(e.Action, ActivityActions.All));
    }

    [Fact]
    public async Task Activity_is_read_past_the_first_page_of_events_and_of_rows()
    {
        // 501 rows and 1001 row events are meant to exceed one page each, so finding the first and
        // last of each shows that the later pages were read.
        var sheet = standIn.Store.AddSheet("Many rows", rows: Enumerable.Range(1, 501).Select(i => new object?[] { $"Row {i}" }));
        for (var i = 1; i <= 1001; i++)
            standIn.Store.AddEvent("ROW", "CREATE", 9_000 + i, details: new Dictionary<string, object?> { ["sheetId"] = sheet.Id, ["rowNumber"] = i });
        var api = await standIn.ClientAsync();

        var log = await api.ListSheetActivityAsync(Listed(sheet), DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));

        // Each row event becomes a detail line "Row Number: N", built from its rowNumber.
        var rows = log.Where(e => e.Action == "Row Changes").SelectMany(e => e.Details).ToList();
        Assert.Contains("Row Number: 1", rows);
        Assert.Contains("Row Number: 1001", rows);
        // GetActivityAsync is checked separately for the row-based details, where the last row
        // shows as "Row 501 inserted".
        var fromRows = await api.GetActivityAsync(Listed(sheet), DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1), CancellationToken.None);
        Assert.Contains(fromRows, e => e.Details.Contains("Row 501 inserted"));
    }
}
