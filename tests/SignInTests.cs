/*
 * Checks that the site root serves the sign-in form, and that a correct password posted through
 * either login page is refused with the licence message and recorded as one Broker audit row.
 */
namespace RalteNex.Tests;

[Collection("site")]
public class SignInTests
{
    /// <summary>
    /// Posts the login control the way WebForms expects: hidden fields from a GET, the $-joined
    /// control names for user and password, and the button's name so the postback runs its click.
    /// </summary>
    static async Task<string> PostLogin(HttpClient c, string page, string user, string password)
    {
        var form = SiteFixture.HiddenFields(await c.GetStringAsync(page));
        form["DefaultLogin$UserName"] = user;
        form["DefaultLogin$Password"] = password;
        form["DefaultLogin$LoginButton"] = "Log In";
        var r = await c.PostAsync(page, new FormUrlEncodedContent(form));
        return await r.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task SiteRootServesTheSignInForm()
    {
        var html = await SiteFixture.Client().GetStringAsync("/");
        Assert.Contains("name=\"DefaultLogin$UserName\"", html);
        Assert.Contains("name=\"DefaultLogin$Password\"", html);
        Assert.Contains("type=\"password\"", html);
        Assert.Contains("Page - Enter Current Password", html);
        Assert.Contains("PageMethods", html);
    }

    [Theory]
    [InlineData("/Default.aspx")]
    [InlineData("/login.aspx")]
    public async Task SigningInEndsInTheLicenceRefusalAndIsAudited(string page)
    {
        // Error rows are counted too.
        int before = SiteFixture.AuditRows("Broker", errors: true);
        var html = await PostLogin(SiteFixture.Client(), page, "alice", SiteFixture.Passwords["alice"]);
        Assert.Contains("Authentication error. Authentication by this login method is not permitted at the moment.", html);
        Assert.Equal(before + 1, SiteFixture.AuditRows("Broker", errors: true));
        // Newest row first, because Scalar returns only the first column of the first row.
        var content = (string)SiteFixture.Scalar("SELECT Content FROM DAdminAuditRecord WHERE ObjectClass = 'Broker' ORDER BY Id DESC");
        Assert.Contains("User 'alice' had the following error", content);
    }
}
