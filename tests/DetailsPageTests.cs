/*
 * Requests the details page and its companion pages over HTTP as different accounts and checks the
 * markup: the owner's page with every section, dialog panel and script variable, another user's
 * page in view mode, refusal of a user outside the viewer's departments, the image generator, the
 * language switch, and the session and sign-in guards. Every request goes through a SiteFixture
 * client that carries a sign-in cookie, except the last test's client, which is not signed in and
 * has redirects turned off so the 302 itself can be checked.
 */
using System.Net;

namespace RalteNex.Tests;

// The details page and its companions for a signed-in user.
[Collection("site")]
public class DetailsPageTests
{
    [Fact]
    public async Task OwnDetailsPageShowsEverySection()
    {
        var c = await SiteFixture.SignedIn("alice");
        var html = await c.GetStringAsync("/OnlineDirectory/Details.aspx");
        // Each string is an edit call or menu link rendered only for an owner with edit rights; a
        // missing one means that control was not built.
        foreach (var item in new[] { "BuildEditPersonal()", "BuildEditAddress()", "BuildDepartments()", "BuildCustomEdit()", "AddChangePasswordDialog()",
                     "BuildAddExtensions()", "BuildAddRelation()", "CallChangeProfileImage()", "DeleteProfileImage()", "AddNoteDialog()", "Searches.aspx?sid=2", "Searches.aspx?sid=4" })
            Assert.Contains(item, html);
        Assert.Contains("<span id=\"DisplayName\">Alice Archer</span>", html);
        Assert.Contains("src=\"ImageGenerator.aspx?UserId=2\"", html);
        // Every section container must be present, including the custom field section.
        foreach (var section in new[] { "personal_details", "address_details", "department_details", "custom_details" })
            Assert.Contains($"<div class='{section}'>", html);
        Assert.Contains("CT1 1AA", html);
        Assert.Contains("DptId='3'", html);
        // The seeded date appears day-first, matching the userdateformat variable checked below.
        Assert.Contains("15/03/2023", html);
        Assert.Contains("id='Extension1'", html);
        Assert.Contains("id='Relation3'", html);
        Assert.Contains("Current note", html);
        // Expired notes stay off the page until GetExpired asks for them.
        Assert.DoesNotContain("Expired note", html);
        Assert.Contains("onclick='GetExpired()'", html);
        Assert.Contains("onclick='GetFuture()'", html);
        Assert.Contains("onclick='RemoveHighlight(2)'", html);
        // Each dialog container must exist and carry the dialog-panel class; the pattern allows
        // other attributes between id and class.
        foreach (var panel in new[] { "dialog", "dialog_extension", "Delete_Notice", "AjaxError", "Add_Relation", "dialog_details", "address_presets", "ChangeProfileImage", "Note_Dialog", "changepasswd_Dialog" })
            Assert.Matches($"<div id=\"{panel}\"[^>]*class=\"dialog-panel", html);
        Assert.Contains("jquery-ui.min.js", html);
        Assert.Contains("scripts/directory.js", html);
        // The page hands directory.js the account name, the jQuery UI date format (yy there is a
        // four-digit year), the password policy value and whether the password may be changed, as
        // inline variables.
        Assert.Contains("var accusername = 'alice';", html);
        Assert.Contains("var userdateformat = 'dd/mm/yy';", html);
        Assert.Contains("var passwordpolicy = '8';", html);
        Assert.Contains("var cannotchangepwd = 'False';", html);
        // The static assets the page links must be served to a signed-in client.
        foreach (var asset in new[] { "/scripts/directory.js", "/node_modules/jquery/dist/jquery.min.js", "/node_modules/jquery-ui/dist/jquery-ui.min.js", "/styles/site.css" })
            Assert.Equal(HttpStatusCode.OK, (await c.GetAsync(asset)).StatusCode);
    }

    [Fact]
    public async Task ACompositeFieldKeepsItsPartsApartUnderAnotherLanguage()
    {
        var c = await SiteFixture.SignedIn("alice", "de-DE");
        // Under de-DE the composite field still joins its two parts with a single space, and its
        // date part switches to the German dotted day-month-year form.
        Assert.Contains("<div class='UDFDefault'>Ali 15.03.2023</div>", await c.GetStringAsync("/OnlineDirectory/Details.aspx"));
    }

    [Fact]
    public async Task AnotherUsersPageIsInViewModeWithoutEditOrRemoveControls()
    {
        var c = await SiteFixture.SignedIn("alice");
        // vid=3 views another user, so the page must show that user's data but none of the owner's
        // edit or remove controls.
        var html = await c.GetStringAsync("/OnlineDirectory/Details.aspx?vid=3");
        Assert.Contains("<span id=\"DisplayName\">Bob Baker</span>", html);
        Assert.Contains("id='Extension2'", html);
        Assert.Contains("Bob note", html);
        Assert.Contains("<div class='custom_details'>", html);
        Assert.DoesNotContain("remove.gif", html);
        Assert.DoesNotContain("EditNote(", html);
        Assert.DoesNotContain("BuildEditPersonal()", html);
    }

    [Theory]
    [InlineData("Details.aspx")]
    [InlineData("UserNotes.aspx")]
    [InlineData("UserRelations.aspx")]
    public async Task AUserOutsideTheViewersDepartmentsIsRefused(string page)
    {
        var c = await SiteFixture.SignedIn("alice");
        // The client follows the redirect, so the final URI is the viewer's own details page
        // carrying err=020, and that page renders the error div.
        var r = await c.GetAsync($"/OnlineDirectory/{page}?vid=4");
        Assert.EndsWith("/OnlineDirectory/Details.aspx?err=020", r.RequestMessage.RequestUri.ToString());
        Assert.Contains("<div class='ui-state-error warning-text'>You have not entered a new password!!</div>", await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NotesAndRelationsPagesShowThatUsersOwn()
    {
        var c = await SiteFixture.SignedIn("alice");
        // UserNotes shows the viewed user's name and notes; UserRelations for vid 2 lists the
        // viewer's own relations.
        var notes = await c.GetStringAsync("/OnlineDirectory/UserNotes.aspx?vid=3");
        Assert.Contains("Bob Baker", notes);
        Assert.Contains("Bob note", notes);
        var relations = await c.GetStringAsync("/OnlineDirectory/UserRelations.aspx?vid=2");
        Assert.Contains("id='Relation3'", relations);
        Assert.Contains("Alice Archer", relations);
    }

    [Fact]
    public async Task ImageGeneratorServesThePhotoScaledOrTheBlankPlaceholder()
    {
        var c = await SiteFixture.SignedIn("bob");
        // The placeholder is read from the site's source tree relative to the test output
        // directory, so the comparison below is byte for byte.
        var blank = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "../../../../RalteNex/src/images/BlankProfile.jpg"));
        // User 4 has no photo in the default column, so the blank placeholder is served as a JPEG.
        var r = await c.GetAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=4");
        Assert.Equal("image/jpeg", r.Content.Headers.ContentType.MediaType);
        Assert.Equal(blank, await r.Content.ReadAsByteArrayAsync());

        SiteFixture.Run("UPDATE DSearchableFieldData SET Image2 = @p WHERE UserId = 4", ("@p", Jpeg.Photo));
        // COLUMN picks which image column is read; the stored photo comes back scaled to 250 by
        // 125.
        var photo = await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=4&COLUMN=Image2");
        Assert.Equal((250, 125), Jpeg.Size(photo));
        // The default column is still empty, so writing Image2 leaves the default answer
        // unchanged.
        Assert.Equal(blank, await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=4"));
    }

    [Fact]
    public async Task LanguageStoresTheCultureAndReturnsToTheReferrer()
    {
        var c = await SiteFixture.SignedIn("alice");
        var request = new HttpRequestMessage(HttpMethod.Get, "/OnlineDirectory/Language.aspx?lang=fr-FR");
        request.Headers.Referrer = new Uri(SiteFixture.Url + "/OnlineDirectory/UserNotes.aspx?vid=2");
        // The final request URI must be the referrer, proving Language.aspx redirected back to it.
        var r = await c.SendAsync(request);
        Assert.EndsWith("/OnlineDirectory/UserNotes.aspx?vid=2", r.RequestMessage.RequestUri.ToString());
        // A note starting two days ago now shows its date in the French long date form.
        var start = DateTime.Today.AddDays(-2).ToString("D", new System.Globalization.CultureInfo("fr-FR"));
        Assert.Contains(start, await r.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AjaxBrokerAnswersTimeoutWithoutASessionUser()
    {
        var c = await SiteFixture.SignedIn("alice");
        // While the session holds the user, CHECK_SESSION answers an empty string.
        Assert.Equal("", await SiteFixture.Ajax(c, "CHECK_SESSION"));
        // a new session under the same sign-in cookie holds no user
        var lost = SiteFixture.Client();
        // Copies every cookie except the session id, so the sign-in survives but the server starts
        // a new, empty session.
        foreach (Cookie cookie in c.Cookies.GetCookies(new Uri(SiteFixture.Url))) if (cookie.Name != "ASP.NET_SessionId") lost.Cookies.Add(cookie);
        Assert.Equal("timeout", await SiteFixture.Ajax(lost, "CHECK_SESSION"));
        // Each function answers timeout rather than running when the session holds no user.
        foreach (var f in new[] { "ADD_NOTE", "BUILD_EXTENSION", "SEARCH_RELATIONS", "BUILD_PERSONAL", "SAVE_ADDRESS", "BUILD_DEPARTMENT", "SAVE_CUSTOM", "LIVE_SEARCH", "BUILD_PALLET", "DELETE_PROFILE_IMAGE", "DEFAULT_SEARCH" })
            Assert.Equal("timeout", await SiteFixture.Ajax(lost, f));
    }

    [Fact]
    public async Task ScriptRequestsWithoutSignInGet401AndPagesRedirect()
    {
        var c = SiteFixture.Client(redirect: false);
        var script = new HttpRequestMessage(HttpMethod.Post, "/OnlineDirectory/AjaxBroker.aspx") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["Funtion"] = "CHECK_SESSION" }) };
        // Marked as a script request, an unauthenticated post gets 401 instead of a redirect to
        // the sign-in page.
        script.Headers.Add("X-Requested-With", "XMLHttpRequest");
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.SendAsync(script)).StatusCode);
        // A plain page request is redirected with 302 to login.aspx, carrying a ReturnUrl.
        var plain = await c.GetAsync("/OnlineDirectory/Details.aspx");
        Assert.Equal(HttpStatusCode.Found, plain.StatusCode);
        Assert.Contains("/login.aspx?ReturnUrl=", plain.Headers.Location.OriginalString);
    }
}
