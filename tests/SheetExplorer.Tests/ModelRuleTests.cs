/*
 * Pins the rules SheetItem derives from its fields. These include which API type and id a favorite
 * uses, and which item types count as sheets, can be deleted or can be multi-selected. The tests
 * also cover reading ownership and access levels, JSON round-trips of listing and trash data, and
 * change notifications for bound properties.
 */
using System.Text.Json;
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Tests;

public class ModelRuleTests
{
    [Fact]
    public void A_form_is_favorited_and_listed_through_its_sheet_and_is_never_deleted_on_its_own()
    {
        var form = new SheetItem { Id = 900, ItemType = "Form", LinkedSheetId = 12 };
        var dashboard = new SheetItem { Id = 7, ItemType = "Dashboard" };

        // A form's favorite goes to its linked sheet, with type "sheet" and id 12, while a
        // dashboard uses type "sight" with its own id.
        Assert.Equal(("sheet", 12L), (form.FavoriteApiType, form.FavoriteObjectId));
        Assert.Equal(("sight", 7L), (dashboard.FavoriteApiType, dashboard.FavoriteObjectId));
        Assert.True(form.IsSheet);
        // Although IsSheet is true for a form, CanDelete stays false.
        Assert.False(form.CanDelete);
        Assert.True(dashboard.CanDelete);
        Assert.False(new SheetItem { ItemType = "Workspace" }.CanMultiSelect);
    }

    [Fact]
    public void Ownership_needs_a_known_user_id_and_access_levels_read_in_any_case()
    {
        var item = new SheetItem { OwnerId = 5, AccessLevel = "editor_share" };

        Assert.True(item.IsOwnedBy(5));
        Assert.False(item.IsOwnedBy(6));
        // With no OwnerId, even user id 0 is not treated as the owner.
        Assert.False(new SheetItem().IsOwnedBy(0));
        // "editor_share" in lowercase still reads as editor access and displays as "Editor".
        Assert.True(item.IsEditorAccess);
        Assert.False(item.IsOwnerAccess);
        Assert.Equal("Editor", item.AccessDisplay);
    }

    [Fact]
    public void A_listing_page_fills_items_and_the_trash_file_format_round_trips_them()
    {
        const string page = """
            {"pageNumber":1,"totalPages":1,"data":[{"id":42,"name":"Budget","accessLevel":"OWNER",
             "permalink":"https://example.test/s/42","createdAt":"2025-05-01T12:00:00Z","owner":"a@b.c","ownerId":5}]}
            """;
        var item = JsonSerializer.Deserialize<PaginatedSheetsResponse>(page)!.Data.Single();
        item.TrashUniqueId = "2:42";
        item.DeletedAt = DateTimeOffset.Parse("2025-06-01T00:00:00Z");

        // The item is serialised as a list, the shape the trash file stores, and then read back.
        var copy = JsonSerializer.Deserialize<List<SheetItem>>(JsonSerializer.Serialize(new List<SheetItem> { item }))!.Single();

        Assert.Equal((42L, "Budget", "a@b.c", 5L), (copy.Id, copy.Name, copy.Owner, copy.OwnerId!.Value));
        // The listing's permalink is what OpenUrl returns.
        Assert.Equal("https://example.test/s/42", copy.OpenUrl);
        Assert.Equal(item.CreatedAt, copy.CreatedAt);
        Assert.Equal(item.DeletedAt, copy.DeletedAt);
        Assert.Equal("2:42", copy.TrashUniqueId);
    }

    [Fact]
    public void Changing_a_bound_flag_notifies_the_view()
    {
        var item = new SheetItem();
        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        item.IsSelected = true;
        item.Location = "Team / Plans";
        item.HasAttachments = true;

        // Each assignment raises one notification named after its property, in assignment order.
        Assert.Equal([nameof(SheetItem.IsSelected), nameof(SheetItem.Location), nameof(SheetItem.HasAttachments)], changed);
    }
}
