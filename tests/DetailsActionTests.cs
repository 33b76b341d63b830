/*
 * Drives the details page's AJAX actions for notes, extensions, relations and highlights as a
 * signed-in account, then reloads Details.aspx to confirm each change took effect. Each test
 * records the audit row count for its area before acting and compares it at the end, so the
 * expected totals hold only if refused requests and searches write no audit row. Page and
 * NewestNote are helpers shared by the tests: one fetches the caller's own page, the other reads a
 * note id back out of returned markup.
 */
namespace RalteNex.Tests;

// Notes, extensions, relations and highlights, posted as directory.js posts them; each save is read back
// from the reloaded page.
[Collection("site")]
public class DetailsActionTests
{
    /// <summary>
    /// No vid query, so this is always the signed-in account's own details page, fetched with the
    /// client's cookies.
    /// </summary>
    static Task<string> Page(HttpClient c) => c.GetStringAsync("/OnlineDirectory/Details.aspx");

    /// <summary>
    /// Regex.Match takes the first id='NoteN' in the markup, so this relies on the saved note being
    /// the first one in the answer; with no match the group is empty and int.Parse throws a
    /// FormatException rather than failing an assertion.
    /// </summary>
    static int NewestNote(string html) => int.Parse(System.Text.RegularExpressions.Regex.Match(html, "id='Note(\\d+)'").Groups[1].Value);

    [Fact]
    public async Task NotesAreAddedEditedAndRemoved()
    {
        var c = await SiteFixture.SignedIn("dave");
        // The final check expects three more rows than this: the add, the edit and the remove,
        // with the refused backwards note adding none.
        int audit = SiteFixture.AuditRows("Note");
        // Start is yesterday and end is today, both day-first, the same form the edit dialog is
        // expected to echo back.
        string start = DateTime.Today.AddDays(-1).ToString("dd/MM/yyyy"), end = DateTime.Today.ToString("dd/MM/yyyy");
        // NoteId 0 creates a note; the later call posting the real id edits that same note
        // instead.
        var added = await SiteFixture.Ajax(c, "ADD_NOTE", ("NoteId", "0"), ("NoteTitle", "Team lunch"), ("NoteStart", start), ("NoteEnd", end), ("NoteText", "Friday <noon>"));
        int id = NewestNote(added);
        Assert.Contains("Team lunch", await Page(c));
        // it ends today: current, not yet expired
        Assert.DoesNotContain("Team lunch", await SiteFixture.Ajax(c, "EXPIRED_NOTES"));
        // an end before the start is refused, compared as dates (2 January after 15 December)
        Assert.StartsWith("<div class='ui-state-error", await SiteFixture.Ajax(c, "ADD_NOTE", ("NoteId", "0"), ("NoteTitle", "Backwards"),
            ("NoteStart", "02/01/2027"), ("NoteEnd", "15/12/2026"), ("NoteText", "")));
        // The edit dialog must return both stored dates in the exact day-first form they were
        // posted in, so storage keeps day and month in order.
        var form = await SiteFixture.Ajax(c, "EDIT_NOTE", ("NoteId", id.ToString()));
        Assert.Contains($"id='altInputEditStart' name='altInputEditStart' value='{start}'", form);
        Assert.Contains($"id='altInputEditEnd' name='altInputEditEnd' value='{end}'", form);

        // Reposting under the existing id replaces title and text; the empty end date is accepted
        // and comes back below as an empty EditEnd value.
        await SiteFixture.Ajax(c, "ADD_NOTE", ("NoteId", id.ToString()), ("NoteTitle", "Team dinner"), ("NoteStart", start), ("NoteEnd", ""), ("NoteText", "moved"));
        var page = await Page(c);
        Assert.Contains("Team dinner", page);
        Assert.DoesNotContain("Team lunch", page);
        Assert.Contains("id='EditEnd' name='EditEnd' value=''", await SiteFixture.Ajax(c, "EDIT_NOTE", ("NoteId", id.ToString())));

        // REMOVE_NOTE answers the literal string True on success, not markup.
        Assert.Equal("True", await SiteFixture.Ajax(c, "REMOVE_NOTE", ("NoteId", id.ToString())));
        Assert.DoesNotContain("Team dinner", await Page(c));
        Assert.Equal(audit + 3, SiteFixture.AuditRows("Note"));
    }

    [Fact]
    public async Task ExpiredAndFutureNotesAreListedOnRequest()
    {
        var c = await SiteFixture.SignedIn("alice");
        // Rests on seeded notes for this account, one past its end and one not yet started, whose
        // titles tell the two lists apart.
        var expired = await SiteFixture.Ajax(c, "EXPIRED_NOTES");
        Assert.StartsWith("<div class='expired-hideable'>", expired);
        Assert.Contains("Expired note", expired);
        Assert.Contains("onclick='HideExpired()'", expired);
        var future = await SiteFixture.Ajax(c, "FUTURE_NOTES");
        Assert.StartsWith("<div class='future-hideable'>", future);
        Assert.Contains("Future note", future);
        // The future list must not include expired notes, so the two requests filter separately.
        Assert.DoesNotContain("Expired note", future);
        // bob has neither
        Assert.StartsWith("<div class='ui-state-error warning-text'>", await SiteFixture.Ajax(await SiteFixture.SignedIn("bob"), "EXPIRED_NOTES"));
    }

    [Theory]
    [InlineData("de-DE")]
    [InlineData("hu-HU")]
    public async Task ASessionInAnotherCultureStillSeesTodaysNotesAsCurrent(string lang)
    {
        // Checks that a note current today stays on the page and is not moved into the future list
        // once the session's culture uses a different date layout.
        var c = await SiteFixture.SignedIn("alice");
        // Language.aspx stores the culture and redirects to the Referrer, so following the
        // redirect yields the reloaded details page.
        var request = new HttpRequestMessage(HttpMethod.Get, "/OnlineDirectory/Language.aspx?lang=" + lang);
        request.Headers.Referrer = new Uri(SiteFixture.Url + "/OnlineDirectory/Details.aspx");
        var page = await (await c.SendAsync(request)).Content.ReadAsStringAsync();
        Assert.Contains("Current note", page);
        Assert.Contains("onclick='GetFuture()'", page);
        var future = await SiteFixture.Ajax(c, "FUTURE_NOTES");
        Assert.Contains("Future note", future);
        Assert.DoesNotContain("Current note", future);
    }

    [Fact]
    public async Task ExtensionsAreFoundAddedAndRemoved()
    {
        var c = await SiteFixture.SignedIn("dave");
        int audit = SiteFixture.AuditRows("Extension");
        // The dialog must carry the search box, the list and both flag controls that directory.js
        // fills in.
        var dialog = await SiteFixture.Ajax(c, "BUILD_EXTENSION");
        foreach (var id in new[] { "ExtensionSearch", "ExtensionList", "PrimaryExtension", "MainExtension" }) Assert.Contains($"id='{id}'", dialog);
        // SearchForExtension is a page method, not an AjaxBroker function; the partial number 20
        // matches HQ/2002, whose option value 4 is the id SAVE_EXTENSION then takes.
        var list = await SiteFixture.PageMethod(c, "OnlineDirectory/Details.aspx", "SearchForExtension", new { q = "20" });
        Assert.Contains("id=\"AvailableExtension\"", list);
        Assert.Contains("<option value=\"4\">HQ/2002</option>", list);

        // With both flags true the page marks the extension as main, and the database row's
        // Description becomes the holder's display name.
        var saved = await SiteFixture.Ajax(c, "SAVE_EXTENSION", ("ExtensionId", "4"), ("MainExtension", "true"), ("PrimaryUser", "true"));
        Assert.Contains("id='Extension4'", saved);
        var page = await Page(c);
        Assert.Contains("id='Extension4'", page);
        Assert.Contains("indicator_Main", page);
        Assert.Equal("Dave Dunn", (string)SiteFixture.Scalar("SELECT Description FROM DExtension WHERE Id = 4"));
        // an extension the user already holds is not offered again
        Assert.Contains("ui-state-highlight warning-text", await SiteFixture.PageMethod(c, "OnlineDirectory/Details.aspx", "SearchForExtension", new { q = "2002" }));

        Assert.Equal("True", await SiteFixture.Ajax(c, "REMOVE_EXT", ("ExtId", "4")));
        Assert.DoesNotContain("id='Extension4'", await Page(c));
        // Two rows: the save and the removal; the dialog and the searches write none.
        Assert.Equal(audit + 2, SiteFixture.AuditRows("Extension"));
    }

    [Fact]
    public async Task RelationsAreSearchedAddedAndRemoved()
    {
        var c = await SiteFixture.SignedIn("erin");
        int audit = SiteFixture.AuditRows("Relationships");
        // A name query answers candidate markup carrying each candidate's UserId, here 3.
        var candidates = await SiteFixture.Ajax(c, "SEARCH_RELATIONS", ("Query", "Bob"));
        Assert.Contains("<div class='Relation_search'>", candidates);
        Assert.Contains("<div class='Add tip' UserId='3'", candidates);
        // A query for Carol offers no UserId 4, so some users are never candidates for this
        // account.
        Assert.DoesNotContain("UserId='4'", await SiteFixture.Ajax(c, "SEARCH_RELATIONS", ("Query", "Carol")));

        // ADD_RELATIONS answers the new relation's markup, keyed Relation plus the related user's
        // id.
        Assert.Contains("id='Relation3'", await SiteFixture.Ajax(c, "ADD_RELATIONS", ("RelationId", "3")));
        Assert.Contains("id='Relation3'", await Page(c));
        // a relation already made is no longer a candidate
        Assert.StartsWith("<div class='ui-state-error warning-text'>", await SiteFixture.Ajax(c, "SEARCH_RELATIONS", ("Query", "Bob")));

        Assert.Equal("True", await SiteFixture.Ajax(c, "REMOVE_REL", ("RelId", "3")));
        Assert.DoesNotContain("id='Relation3'", await Page(c));
        // Two rows: the add and the removal.
        Assert.Equal(audit + 2, SiteFixture.AuditRows("Relationships"));
    }

    [Fact]
    public async Task HighlightsAreChosenFromThePalletAndRemoved()
    {
        var c = await SiteFixture.SignedIn("frank");
        int audit = SiteFixture.AuditRows("Highlight");
        var pallet = await SiteFixture.Ajax(c, "BUILD_PALLET");
        // Pallet entries carry their id in hid; entry 2 is drawn with a green background.
        Assert.Contains("class='highlightTable pallet-table' hid='2'", pallet);
        Assert.Contains("background-color:rgb(0,255,0)", pallet);

        // The reloaded page's remove link carries 7, not the pallet's hid 2, so the two ids are
        // not interchangeable.
        Assert.Contains("Urgent", await SiteFixture.Ajax(c, "SAVE_HIGHLIGHT", ("Hid", "2")));
        var page = await Page(c);
        Assert.Contains("Urgent", page);
        Assert.Contains("onclick='RemoveHighlight(7)'", page);

        // REMOVE_HIGHLIGHT takes no id and answers a ToggleHighlight link in place of the
        // highlight.
        var removed = await SiteFixture.Ajax(c, "REMOVE_HIGHLIGHT");
        Assert.Contains("href='javascript:ToggleHighlight()'", removed);
        Assert.DoesNotContain("Urgent", await Page(c));
        Assert.Equal(audit + 2, SiteFixture.AuditRows("Highlight"));
    }
}
