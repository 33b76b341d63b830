/*
 * Exercises Searches.aspx and the LIVE_SEARCH function as search.js posts them, checking the
 * saved-search page, result rows, totals, paging, sorting, filters, global search, the default
 * search, and how group permissions decide which searches and users an account sees. LiveSearch
 * rebuilds each request from the page itself: it loads the saved search, reads every SearchInput's
 * attributes, overlays any filter values by field name, and packs them into the comma lists and
 * the XML attribute block the function reads. Users and Total read the answer back. The last test
 * inserts permission rows and deletes those it needs gone in a finally block.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace RalteNex.Tests;

// Saved searches and the live search, posted as search.js posts them.
[Collection("site")]
public class SearchTests
{
    // the page's SearchInput fields, each as its attributes, in page order
    static List<Dictionary<string, string>> Inputs(string page) =>
        Regex.Matches(page, "<input class='SearchInput'[^>]*>").Select(m =>
            Regex.Matches(m.Value, "(\\w+)='([^']*)'").ToDictionary(a => a.Groups[1].Value, a => WebUtility.HtmlDecode(a.Groups[2].Value))).ToList();

    /// <summary>
    /// Escapes the three characters that would break the XML block; the ampersand goes first so the
    /// entities added for the other two are not escaped again, for example "a&lt;b" becomes
    /// "a&amp;lt;b".
    /// </summary>
    static string Xml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Defaults ask for page 1 at 10 rows per page, unsorted, with no global search term.
    /// </summary>
    static async Task<string> LiveSearch(HttpClient c, int sid, Dictionary<string, string> filters = null, int page = 1, int perPage = 10,
        string sort = "", string direction = "ASC", string global = "")
    {
        // The form is read fresh on each call, so field order and attributes always match the
        // saved search as rendered.
        var inputs = Inputs(await c.GetStringAsync($"/OnlineDirectory/Searches.aspx?sid={sid}"));
        // A filter keyed by a field's name replaces that input's value; every other input keeps
        // its page value, which may be blank.
        string Value(Dictionary<string, string> f) => filters != null && filters.TryGetValue(f["name"], out var v) ? v : f["value"];
        // Each field becomes an Attribute element with fourteen children a0 to a13 in this fixed
        // order, the value sitting in a10; the value is URI-escaped before the XML escaping, and
        // the whole block is URI-escaped again.
        var attrs = string.Concat(inputs.Select(f => "<Attribute>" + string.Concat(new[] { f["Visibility"], f["Editable"], f["name"], f["ColumnName"], f["PredefinedValue"],
            f["Composite"], f["Field1"], f["Field2"], f["Delimiter"], f["Position"], Uri.EscapeDataString(Value(f)), f["FieldType"], f["Field1Type"], f["Field2Type"] }
            .Select((x, i) => $"<a{i}>{Xml(x)}</a{i}>")) + "</Attribute>"));
        // Query, Column and visible are parallel comma lists in input order, so the nth entry of
        // each describes the same field.
        return await SiteFixture.Ajax(c, "LIVE_SEARCH",
            ("Query", string.Join(",", inputs.Select(Value))), ("Column", string.Join(",", inputs.Select(f => f["name"]))),
            ("visible", string.Join(",", inputs.Select(f => f["Visibility"]))), ("SearchAttr", Uri.EscapeDataString("<Attributes>" + attrs + "</Attributes>")),
            ("Pagination", perPage.ToString()), ("PageNumber", page.ToString()), ("GlobalSearch", Uri.EscapeDataString(global)),
            ("SortColumn", sort), ("SortDirection", direction));
    }

    /// <summary>
    /// Ids come out in row order, so the sort test can check the first few.
    /// </summary>
    static List<int> Users(string rows) => Regex.Matches(rows, "href='Details.aspx\\?vid=(\\d+)'").Select(m => int.Parse(m.Groups[1].Value)).ToList();

    /// <summary>
    /// The hidden cell holds rows per page and the match count: with 22 matches it reads "10,22" at
    /// 10 per page and "25,22" at 25 per page.
    /// </summary>
    static string Total(string rows) => Regex.Match(rows, "<td id='ResultsInforTotal' style='display:none;'>([^<]*)</td>").Groups[1].Value;

    [Fact]
    public async Task SearchPageShowsTheSavedSearchsColumns()
    {
        var c = await SiteFixture.SignedIn("alice");
        var html = await c.GetStringAsync("/OnlineDirectory/Searches.aspx?sid=2");
        Assert.Contains("<h2>Staff directory</h2>", html);
        Assert.Contains("<h2>- Everyone you may see</h2>", html);
        Assert.Contains("id='GlobalSearch'", html);
        // The saved search shows seven columns, each header 110 wide.
        Assert.Equal(7, Regex.Matches(html, "<th width='110'>").Count);
        Assert.Contains("SortColumn(\"Full name\")", html);
        // The Extension input is rendered disabled and the Department input hidden.
        Assert.Matches("<input class='SearchInput' autocomplete='off' style='color:#000 !important;' disabled type='text' id='Extension'", html);
        Assert.Contains("<input class='SearchInput' autocomplete='off' type='hidden' id='Department'", html);
        Assert.Contains("name=\"DropDownList1\"", html);
        Assert.Contains("id=\"SearchResultRows\"", html);
        Assert.Contains("<div id=\"AjaxError\" class=\"dialog-panel\"></div>", html);
        Assert.Contains("scripts/search.js", html);
        // a search of another group's is not offered
        var refused = await c.GetAsync("/OnlineDirectory/Searches.aspx?sid=3");
        // Another group's search is refused by a redirect ending on Details.aspx.
        Assert.EndsWith("/OnlineDirectory/Details.aspx", refused.RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public async Task LiveSearchAnswersRowsWithIconsLinksDatesAndHighlights()
    {
        var c = await SiteFixture.SignedIn("alice");
        var rows = await LiveSearch(c, 2);
        Assert.Equal("10,22", Total(rows));
        Assert.Equal(10, Users(rows).Count);
        // The tempered part stops at each row's end, so the match is exactly the row linking vid=2
        // and cannot start in an earlier row.
        var alice = Regex.Match(rows, "<tr class='SearchRows'[^>]*>(?:(?!</tr>).)*vid=2'.*?</tr>", RegexOptions.Singleline).Value;
        // A highlighted user's row carries the highlight's colours inline.
        Assert.Contains("style=color:rgb(255,255,255);background-color:rgb(255,0,0);", alice);
        Assert.Contains("UserNotes.aspx?vid=2", alice);
        Assert.Contains("UserRelations.aspx?vid=2", alice);
        Assert.Contains("<a href='mailto:alice@example.org'>alice@example.org</a>", alice);
        // Web addresses keep their http or https scheme and open in a new window.
        Assert.Contains("<a href='http://example.org/alice' target='_blank'>", alice);
        Assert.Contains("<a href='https://example.org/bob' target='_blank'>", rows);
        Assert.Contains("<td>15/03/2023</td>", alice);
        Assert.Contains("<td>Alice Archer</td>", alice);
        // With 22 matches at 10 per page there is a link to page 3.
        Assert.Contains("javascript:StartSearch(3);", rows);
    }

    [Fact]
    public async Task FiltersSortingAndPagesNarrowAndOrderTheRows()
    {
        var c = await SiteFixture.SignedIn("alice");
        // Filters match ignoring case, by the start of a name, and on a birthday given as day and
        // month only.
        Assert.Equal(new[] { 3 }, Users(await LiveSearch(c, 2, new() { ["Display name"] = "bob" })));
        Assert.Equal(new[] { 2 }, Users(await LiveSearch(c, 2, new() { ["Full name"] = "Alice Ar" })));
        Assert.Equal(new[] { 2 }, Users(await LiveSearch(c, 2, new() { ["Birthday"] = "15/03" })));
        // No match answers a highlighted warning instead of rows.
        Assert.Contains("ui-state-highlight warning-text", await LiveSearch(c, 2, new() { ["Display name"] = "zzz" }));

        var descending = Users(await LiveSearch(c, 2, sort: "Display name", direction: "DESC"));
        Assert.Equal(new[] { 25, 24, 23 }, descending.Take(3));
        // Page 3 of 22 matches at 10 per page holds the last 2 rows, and its own link is marked
        // active.
        var last = await LiveSearch(c, 2, page: 3);
        Assert.Equal(2, Users(last).Count);
        Assert.Contains("class='page-link active-page' href='javascript:StartSearch(3);'", last);
        Assert.Equal("25,22", Total(await LiveSearch(c, 2, perPage: 25)));
    }

    [Fact]
    public async Task GlobalSearchLooksInTheGlobalFieldsOnTheDefaultSearch()
    {
        var c = await SiteFixture.SignedIn("alice");
        // With no DefaultSearchId stored this account still gets search 2.
        Assert.Equal("2", await SiteFixture.Ajax(c, "DEFAULT_SEARCH"));
        var page = await c.GetStringAsync("/OnlineDirectory/Searches.aspx?sid=2&globalsearch=Helpdesk");
        Assert.Contains("id='GlobalSearch' name='GlobalSearch' value='Helpdesk'", page);
        var rows = await LiveSearch(c, 2, global: "Helpdesk");
        // Helpdesk matches twelve users, every one with an id from 14 to 25.
        Assert.Equal("10,12", Total(rows));
        Assert.All(Users(rows), id => Assert.InRange(id, 14, 25));
        Assert.Equal(new[] { 2 }, Users(await LiveSearch(c, 2, global: "Archer")));

        SiteFixture.Run("UPDATE DUser SET DefaultSearchId = 4 WHERE Id = 2");
        try
        {
            // A new sign-in is used after the column change; the finally block clears it again.
            Assert.Equal("4", await SiteFixture.Ajax(await SiteFixture.SignedIn("alice"), "DEFAULT_SEARCH"));
        }
        finally
        {
            SiteFixture.Run("UPDATE DUser SET DefaultSearchId = NULL WHERE Id = 2");
        }
        // An account with no search to fall back on gets an empty answer.
        Assert.Equal("", await SiteFixture.Ajax(await SiteFixture.SignedIn("ivy"), "DEFAULT_SEARCH"));
    }

    [Fact]
    public async Task PermissionsDecideTheSearchesAndUsersSeen()
    {
        var admin = await SiteFixture.SignedIn("admin");
        var menu = await admin.GetStringAsync("/OnlineDirectory/Details.aspx");
        Assert.Contains("Searches.aspx?sid=2", menu);
        Assert.Contains("Searches.aspx?sid=3", menu);
        Assert.Contains("Searches.aspx?sid=4", menu);
        Assert.DoesNotContain("Searches.aspx?sid=1'", menu);
        // 100 per page keeps every match on one page, so absence really means the user is filtered
        // out.
        var everyone = Users(await LiveSearch(admin, 3, perPage: 100));
        Assert.Contains(4, everyone);
        Assert.Contains(2, everyone);
        Assert.DoesNotContain(12, everyone);
        Assert.DoesNotContain(13, everyone);

        var carol = await SiteFixture.SignedIn("carol");
        var carolsMenu = await carol.GetStringAsync("/OnlineDirectory/Details.aspx");
        Assert.Contains("Searches.aspx?sid=3", carolsMenu);
        Assert.DoesNotContain("Searches.aspx?sid=2", carolsMenu);
        var researchers = Users(await LiveSearch(carol, 3, perPage: 100));
        Assert.Contains(4, researchers);
        Assert.DoesNotContain(2, researchers);

        var alice = await SiteFixture.SignedIn("alice");
        Assert.Contains("Searches.aspx?sid=4", await alice.GetStringAsync("/OnlineDirectory/Details.aspx"));
        // This account is offered search 4, yet user 4 stays out of its rows on search 2, so the
        // user filter does not follow from the menu.
        Assert.DoesNotContain(4, Users(await LiveSearch(alice, 2, perPage: 100)));
    }

    [Fact]
    public async Task EachPermissionRowOfAGroupCountsOnItsOwn()
    {
        // carol's group: Sales denied before Research allowed; field group 12 visible before field group 2
        for (int i = 0; i < 9; i++) SiteFixture.Run("INSERT INTO DSearchableFieldGroup (ParentGroupId, GroupName) VALUES (0, 'Spare')");
        // Permission rows are stored encrypted, so each blob goes through SiteFixture.Encrypt
        // before insert.
        SiteFixture.Run("INSERT INTO DUserGroupToDepartmentPermissions (UserGroupId, DepartmentId, EncryptedPermissions) VALUES (3, 3, @p)", ("@p", SiteFixture.Encrypt(SiteFixture.Blob(1))));
        // Clearing the group's field-group rows leaves only the two inserted below, in the order
        // 12 then 2.
        SiteFixture.Run("DELETE FROM DUserGroupToSearchableFieldGroupPermissions WHERE UserGroupId = 3");
        foreach (int fieldGroup in new[] { 12, 2 })
            SiteFixture.Run("INSERT INTO DUserGroupToSearchableFieldGroupPermissions (UserGroupId, SearchableFieldGroupId, EncryptedPermissions) VALUES (3, @g, @p)",
                ("@g", fieldGroup), ("@p", SiteFixture.Encrypt(SiteFixture.Blob(2))));
        try
        {
            // With the extra rows in place the group still gets search 3 and user 4 but not user
            // 2, so an earlier row for one department or field group does not override a later row
            // for another.
            var carol = await SiteFixture.SignedIn("carol");
            Assert.Contains("Searches.aspx?sid=3", await carol.GetStringAsync("/OnlineDirectory/Details.aspx"));
            var seen = Users(await LiveSearch(carol, 3, perPage: 100));
            Assert.Contains(4, seen);
            Assert.DoesNotContain(2, seen);
        }
        finally
        {
            // Removes the added department row and the field group 12 row.
            SiteFixture.Run("DELETE FROM DUserGroupToDepartmentPermissions WHERE UserGroupId = 3 AND DepartmentId = 3");
            SiteFixture.Run("DELETE FROM DUserGroupToSearchableFieldGroupPermissions WHERE UserGroupId = 3 AND SearchableFieldGroupId = 12");
        }
    }
}
