/*
 * Feeds hand-written website answers to SmartsheetActivityWebLoader.ParseActivityLog and
 * SmartsheetTrashWebLoader.ParseDeletedContainers. Each answer has an errorCode and a responseObj
 * list. A non-zero code or a non-JSON page yields no entries.
 */
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Tests;

/// <summary>The website's answers as the Activity window and Deleted Items read them.</summary>
public class WebAnswerTests
{
    /// <summary>
    /// A May 2025 window, so the June share event in the first answer falls outside it and is
    /// dropped.
    /// </summary>
    private static readonly DateTimeOffset From = DateTimeOffset.Parse("2025-05-01T00:00:00Z");
    private static readonly DateTimeOffset To = DateTimeOffset.Parse("2025-05-31T23:59:59Z");

    [Fact]
    public void An_activity_answer_becomes_entries_in_the_range_with_the_log_action_names()
    {
        const string answer = """
            {"errorCode":0,"responseObj":[
              {"objectType":"ATTACHMENT","action":"CREATE","eventTimestamp":"2025-05-03T10:00:00Z","userId":7,"userEmail":"ann@example.test","additionalDetails":{"fileName":"plan.pdf"}},
              {"objectType":"ROW","action":"DELETE","eventTimestamp":"2025-05-04T09:30:00Z","userId":7,"userEmail":"ann@example.test"},
              {"objectType":"SHARE","action":"CREATE","eventTimestamp":"2025-06-02T08:00:00Z","userId":7,"userEmail":"ann@example.test"}
            ]}
            """;

        var entries = SmartsheetActivityWebLoader.ParseActivityLog(answer, From, To);

        // ATTACHMENT events map to "Attachments" and ROW events map to "Row Changes".
        Assert.Equal(["Attachments", "Row Changes"], entries.Select(e => e.Action));
        Assert.All(entries, e => Assert.Contains(e.Action, ActivityActions.All));
        // userEmail becomes the collaborator, and additionalDetails.fileName becomes a "File
        // Name:" detail line.
        Assert.Equal(("ann@example.test", "File Name: plan.pdf"), (entries[0].Collaborator, entries[0].Details.Single()));
        // A single row deletion is titled with its count, "(1)".
        Assert.Equal("Rows Deleted (1)", entries[1].DisplayTitle);
    }

    [Fact]
    public void A_login_page_or_an_error_answer_gives_no_activity()
    {
        Assert.Empty(SmartsheetActivityWebLoader.ParseActivityLog("<html><body>Sign in</body></html>", From, To));
        // The error code wins even when responseObj holds events.
        Assert.Empty(SmartsheetActivityWebLoader.ParseActivityLog("""{"errorCode":1004,"responseObj":[{"action":"CREATE"}]}""", From, To));
    }

    [Fact]
    public void A_deleted_items_answer_becomes_trash_rows_with_their_restore_identity()
    {
        const string answer = """
            {"errorCode":0,"responseObj":[
              {"uniqueID":"2:123","name":"Old plan","deletedDate":"2025-05-02T12:00:00Z","workspaceID":5,"ownerEmail":"ann@example.test"},
              {"uniqueID":"3:77","homeTabItem":{"name":"Weekly report","type":"REPORT"}},
              {"uniqueID":"2:88","name":"Upgrade now to keep your data"}
            ]}
            """;

        // Sorted by id because the result order is not asserted. The third entry, named with an
        // upgrade notice, is expected to be left out.
        var items = SmartsheetTrashWebLoader.ParseDeletedContainers(answer).OrderBy(i => i.Id).ToList();

        // The id is the number after the colon in uniqueID: "2:123" gives 123 and "3:77" gives 77.
        Assert.Equal([77L, 123L], items.Select(i => i.Id));
        // An entry with homeTabItem takes its name and type from there, with REPORT becoming
        // "Report".
        Assert.Equal(("Report", "Weekly report"), (items[0].ItemType, items[0].Name));
        var plan = items[1];
        // The full uniqueID is kept as TrashUniqueId, and workspaceID and ownerEmail fill
        // WorkspaceId and Owner.
        Assert.Equal(("Sheet", "2:123", 5L, "ann@example.test"), (plan.ItemType, plan.TrashUniqueId, plan.WorkspaceId!.Value, plan.Owner));
        Assert.Equal(DateTimeOffset.Parse("2025-05-02T12:00:00Z"), plan.DeletedAt);
        Assert.Empty(SmartsheetTrashWebLoader.ParseDeletedContainers("""{"errorCode":5,"responseObj":[]}"""));
    }
}
