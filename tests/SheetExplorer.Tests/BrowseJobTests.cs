using System.Net.Http;
using SheetExplorer.Models;
using SheetExplorer.Services;
using SmartsheetApi;

namespace SheetExplorer.Tests;

public class BrowseJobTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task The_library_lists_every_kind_with_owners_and_where_it_sits()
    {
        var store = standIn.Store;
        var team = store.AddWorkspace("Team");
        var plans = store.AddFolder(team.Id, "Plans");
        var budget = store.AddSheet("Budget", team.Id, plans.Id);
        store.AddReport("Budget report", team.Id);
        store.AddDashboard("Overview", team.Id);
        var notes = store.AddSheet("Notes");
        // The sheet is owned by someone else, and the VIEWER share on the next line is what lets
        // the current user list it, with that share's level as its access level.
        var shared = store.AddSheet("Their list", ownerEmail: "pat@standin.test");
        store.AddShare(shared.Id, Store.UserEmail, "VIEWER");
        var api = await standIn.ClientAsync();

        var items = await api.ListAllItemsAsync(new Progress<string>());

        var byName = items.ToDictionary(i => i.Name);
        // Subset rather than Equal, because the shared Store still holds items added by the other
        // tests in this class.
        Assert.Subset(byName.Keys.ToHashSet(), new HashSet<string> { "Budget", "Budget report", "Notes", "Overview", "Their list" });
        Assert.Equal(("Report", "Team"), (byName["Budget report"].ItemType, byName["Budget report"].Location));
        Assert.Equal("Dashboard", byName["Overview"].ItemType);
        Assert.Equal(("Team / Plans", team.Id), (byName["Budget"].Location, byName["Budget"].WorkspaceId!.Value));
        Assert.Equal(LocationNames.SheetsPersonal, byName["Notes"].Location);
        Assert.Equal((Store.UserEmail, Store.UserId), (byName["Budget"].Owner, byName["Budget"].OwnerId!.Value));
        Assert.True(byName["Budget"].IsOwnedBy(Store.UserId));
        Assert.Equal(("pat@standin.test", "VIEWER"), (byName["Their list"].Owner, byName["Their list"].AccessLevel));

        // The SheetItem starts with no location or workspace, so the two asserts below show that
        // GetItemPathAsync both returns the path and sets WorkspaceId on the item it is given.
        var moved = new SheetItem { Id = budget.Id, Name = "Budget" };
        Assert.Equal("Team / Plans", await api.GetItemPathAsync(moved));
        Assert.Equal(team.Id, moved.WorkspaceId);
        Assert.Equal(LocationNames.SheetsPersonal, await api.GetItemPathAsync(byName["Notes"]));
        Assert.Equal("Olive Owner", (await api.GetCurrentUserAsync()).DisplayName);
    }

    [Fact]
    public async Task Badges_and_forms_are_found_for_a_sheet_after_the_load()
    {
        var store = standIn.Store;
        var intake = store.AddSheet("Intake", columns: ["Name"], rows: [["Ann"]]);
        store.AddAttachment(intake.Id, "brief.pdf", [1, 2, 3]);
        store.AddAutomationRule(intake.Id, "Notify");
        var formId = store.AddForm(intake.Id, "Intake Form");
        var api = await standIn.ClientAsync();
        var sheet = new SheetItem { Id = intake.Id, Name = "Intake" };

        var badges = await api.GetSheetIndicatorsAsync(intake.Id);
        var forms = await api.ListLinkedFormsAsync([], [sheet]);

        Assert.Equal(new SheetIndicators(HasAttachments: true, HasConversations: false, HasSheetLinks: false, HasWorkflows: true), badges);
        var form = Assert.Single(forms);
        Assert.Equal((formId, "Intake Form", intake.Id), (form.Id, form.Name, form.LinkedSheetId!.Value));
        Assert.True(SmartsheetSidebarFormsLoader.LooksLikeFormUrl(form.Url));
    }

    [Fact]
    public async Task A_favorite_is_added_confirmed_and_removed()
    {
        var sheet = standIn.Store.AddSheet("Starred");
        var api = await standIn.ClientAsync();
        var item = new SheetItem { Id = sheet.Id, Name = "Starred" };

        await api.AddFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId);
        Assert.True(await api.IsFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId));
        Assert.Contains(("sheet", sheet.Id), await api.GetFavoriteKeysAsync());

        await api.RemoveFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId);
        Assert.False(await api.IsFavoriteAsync(item.FavoriteApiType, item.FavoriteObjectId));
    }

    [Fact]
    public async Task A_token_near_expiry_is_refreshed_during_the_list_and_a_403_reads_as_forbidden()
    {
        var theirs = standIn.Store.AddSheet("Read only", ownerEmail: "pat@standin.test");
        standIn.Store.AddShare(theirs.Id, Store.UserEmail, "VIEWER");
        // The 30-second lifetime applies only to the token issued while ClientAsync signs in;
        // putting it back to an hour right after means the list that follows makes exactly one
        // refresh, which the refresh count below checks.
        standIn.Store.AccessTokenLifetime = TimeSpan.FromSeconds(30);
        var api = await standIn.ClientAsync();
        standIn.Store.AccessTokenLifetime = TimeSpan.FromHours(1);
        var refreshes = standIn.Store.RefreshGrants;

        var items = await api.ListAllItemsAsync();
        // The current user is only a VIEWER of this sheet, so the delete is refused with a 403,
        // and the client surfaces that as an HttpRequestException.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.DeleteItemAsync(items.Single(i => i.Id == theirs.Id)));

        Assert.Equal(refreshes + 1, standIn.Store.RefreshGrants);
        Assert.True(SmartsheetApiClient.IsForbiddenError(ex));
        Assert.Contains("not authorized", ex.Message);
        // An unrelated exception whose message says nothing about authorization must not be read
        // as forbidden.
        Assert.False(SmartsheetApiClient.IsForbiddenError(new InvalidOperationException("Could not determine where to place the copy")));
    }
}
