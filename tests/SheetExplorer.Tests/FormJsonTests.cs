/*
 * Checks how SheetFormJson reads forms. Forms nested under a sheet payload take that sheet's id as
 * LinkedSheetId. Form hits from search are linked to a sheet by name, unless the hit carries its
 * own sheetId.
 */
using SheetExplorer.Models;
using SheetExplorer.Services;

namespace SheetExplorer.Tests;

public class FormJsonTests
{
    [Fact]
    public void Forms_under_a_sheet_are_linked_to_it_and_search_hits_match_the_longest_sheet_name()
    {
        const string payload = """
            {"id":12,"type":"sheet","name":"Intake","forms":[{"id":300,"name":"Intake Form","url":"https://app.example.test/b/form/abc"}]}
            """;
        var form = Assert.Single(SheetFormJson.Parse(payload));
        Assert.Equal((300L, "Intake Form", 12L), (form.Id, form.Name, form.LinkedSheetId!.Value));
        Assert.Equal("https://app.example.test/b/form/abc", form.Url);

        const string search = """
            {"results":[{"text":"Intake Form - Public","objectType":"form","objectId":301},
                        {"text":"Intake","objectType":"sheet","objectId":12}]}
            """;
        var sheets = new List<SheetItem> { new() { Id = 12, Name = "Intake" }, new() { Id = 13, Name = "Intake Form" } };
        // Both "Intake" and "Intake Form" match the start of the hit text. The expected link to 13
        // shows that the longer name wins, and the sheet-type result yields no hit.
        var hit = Assert.Single(SheetFormJson.ParseSearch(search, sheets));
        Assert.Equal((301L, 13L), (hit.Id, hit.LinkedSheetId!.Value));
    }

    [Fact]
    public void A_search_hit_that_names_its_own_sheet_keeps_it_over_a_longer_name_match()
    {
        const string search = """
            {"results":[{"text":"Plan Review Request","objectType":"form","objectId":401,"sheetId":14}]}
            """;
        var sheets = new List<SheetItem> { new() { Id = 14, Name = "Plan" }, new() { Id = 15, Name = "Plan Review" } };
        // Sheet 15's name "Plan Review" would be the longer match, but the hit's own sheetId 14 is
        // kept.
        Assert.Equal(14L, Assert.Single(SheetFormJson.ParseSearch(search, sheets)).LinkedSheetId);
    }
}
