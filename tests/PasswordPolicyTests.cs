/*
 * Calls the sign-in pages' page methods Checkpolicy, CheckAutoCreditential and Changepassword the
 * way login.js posts them, and checks the short answers they give for each account state.
 * Checkpolicy answers policy words such as no, must8, cannot, yes8 or locked; auto login answers
 * allow or a message starting "Auto Login Failed: "; Changepassword answers a digit code or a
 * paragraph of markup. Some tests change DUser, DUserCredentials or DPasswordPolicy and put the
 * rows back in finally blocks, and the successful change records the new password in
 * SiteFixture.Passwords for the tests that run after it.
 */
namespace RalteNex.Tests;

// The sign-in pages' page methods, as login.js posts them.
[Collection("site")]
public class PasswordPolicyTests
{
    /// <summary>
    /// Each helper builds a new client, so no session or cookie carries from one call to the next.
    /// </summary>
    static Task<string> Checkpolicy(string page, string user, string password) =>
        SiteFixture.PageMethod(SiteFixture.Client(), page, "Checkpolicy", new { username = user, password });

    static Task<string> AutoLogin(string user, string password) =>
        SiteFixture.PageMethod(SiteFixture.Client(), "Default.aspx", "CheckAutoCreditential", new { username = user, password });

    static Task<string> Change(string page, string user, string old, string @new, string confirm) =>
        SiteFixture.PageMethod(SiteFixture.Client(), page, "Changepassword", new { accname = user, passwd = old, newpasswd = @new, confnewpasswd = confirm });

    [Theory]
    [InlineData("Default.aspx")]
    [InlineData("login.aspx")]
    public async Task CheckpolicyAnswersForEachAccountState(string page)
    {
        Assert.Equal("no", await Checkpolicy(page, "dave", SiteFixture.Passwords["dave"]));
        Assert.Equal("must8", await Checkpolicy(page, "erin", SiteFixture.Passwords["erin"]));
        Assert.Equal("cannot", await Checkpolicy(page, "frank", SiteFixture.Passwords["frank"]));
        // A wrong password gets the same no as a valid account with nothing to do.
        Assert.Equal("no", await Checkpolicy(page, "dave", "wrong password"));
    }

    [Fact]
    public async Task CheckpolicyOffersAChangeOnceThePasswordIsOlderThanMaximumAge()
    {
        // Pushing LastModified 100 days back makes account 11's password old enough to be offered
        // a change; setting PasswordNeverExpires then turns that offer off again.
        SiteFixture.Run("UPDATE DUserCredentials SET LastModified = DATEADD(day, -100, GETDATE()) WHERE UserId = 11");
        Assert.Equal("yes8", await Checkpolicy("Default.aspx", "jack", SiteFixture.Passwords["jack"]));
        SiteFixture.Run("UPDATE DUser SET PasswordNeverExpires = 1 WHERE Id = 11");
        Assert.Equal("no", await Checkpolicy("Default.aspx", "jack", SiteFixture.Passwords["jack"]));
    }

    [Fact]
    public async Task AutoLoginCountsFailuresUntilTheAccountLocks()
    {
        Assert.Equal("allow", await AutoLogin("gina", SiteFixture.Passwords["gina"]));
        // Four wrong passwords each answer a failure, and the database count reaches 4.
        for (int i = 1; i < 5; i++)
            Assert.StartsWith("Auto Login Failed: ", await AutoLogin("gina", "wrong"));
        Assert.Equal(4, Convert.ToInt32(SiteFixture.Scalar("SELECT FailedLoginCount FROM DUser WHERE Id = 8")));
        // The fifth failure answers the message shown; after it Checkpolicy reports locked and
        // even the right password fails.
        Assert.StartsWith("Auto Login Failed: You have not entered information into at least one of the required fields", await AutoLogin("gina", "wrong"));
        Assert.Equal("locked", await Checkpolicy("login.aspx", "gina", SiteFixture.Passwords["gina"]));
        Assert.StartsWith("Auto Login Failed: ", await AutoLogin("gina", SiteFixture.Passwords["gina"]));
        // once the lockout duration has passed, ResetDQAccountLockout clears the count
        SiteFixture.Run("UPDATE DUser SET FailedLoginDate = DATEADD(minute, -31, GETDATE()) WHERE Id = 8");
        // Once the failure time has been moved 31 minutes into the past, the right password is
        // allowed again.
        Assert.Equal("allow", await AutoLogin("gina", SiteFixture.Passwords["gina"]));
    }

    [Fact]
    public async Task AutoLoginRefusesAnAccountWithoutRemoteAccess()
    {
        Assert.Equal("Auto Login Failed: Search functionality is currently unavailable", await AutoLogin("ivy", SiteFixture.Passwords["ivy"]));
    }

    [Fact]
    public async Task AnAccountPastItsEndDateWithoutAStartDateIsRefused()
    {
        // Account 3 ends yesterday; neither auto login nor a change may succeed, and the finally
        // block clears the end date for other tests.
        SiteFixture.Run("UPDATE DUser SET EndDate = DATEADD(day, -1, GETDATE()) WHERE Id = 3");
        try
        {
            Assert.StartsWith("Auto Login Failed: ", await AutoLogin("bob", SiteFixture.Passwords["bob"]));
            // 3 is the success code, as the next test shows, so any other answer is a refusal.
            Assert.NotEqual("3", await Change("Default.aspx", "bob", SiteFixture.Passwords["bob"], "Bob2027xyz", "Bob2027xyz"));
        }
        finally
        {
            SiteFixture.Run("UPDATE DUser SET EndDate = NULL WHERE Id = 3");
        }
    }

    [Fact]
    public async Task ChangepasswordStoresANewPasswordThatThenSignsIn()
    {
        string old = SiteFixture.Passwords["hank"];
        // 3 is the success answer; the new password then signs in and the old one no longer does.
        Assert.Equal("3", await Change("login.aspx", "hank", old, "Zebra2027qq", "Zebra2027qq"));
        Assert.Equal("allow", await AutoLogin("hank", "Zebra2027qq"));
        Assert.StartsWith("Auto Login Failed: ", await AutoLogin("hank", old));
        // the old password went into the history, which the policy keeps out
        Assert.Equal("<p>Page - Enter Current Password</p>", await Change("Default.aspx", "hank", "Zebra2027qq", old, old));
        // a policy minimum age keeps a fresh password for now
        SiteFixture.Run("UPDATE DPasswordPolicy SET MinimumAge = 1");
        try
        {
            Assert.Equal("<p>Page - Current Password Expiration Date</p>", await Change("Default.aspx", "hank", "Zebra2027qq", "Walrus2028pp", "Walrus2028pp"));
        }
        finally
        {
            SiteFixture.Run("UPDATE DPasswordPolicy SET MinimumAge = 0");
        }
        // Later tests sign in with whatever password is stored here, so it must track the change.
        SiteFixture.Passwords["hank"] = "Zebra2027qq";
    }

    [Fact]
    public async Task ChangepasswordRefusesBadRequests()
    {
        string pw = SiteFixture.Passwords["dave"];
        int failed = Convert.ToInt32(SiteFixture.Scalar("SELECT FailedLoginCount FROM DUser WHERE Id = 5"));
        // A wrong current password answers 1 and adds one to FailedLoginCount.
        Assert.Equal("1", await Change("Default.aspx", "dave", "not it", "Dave2027xy", "Dave2027xy"));
        Assert.Equal(failed + 1, Convert.ToInt32(SiteFixture.Scalar("SELECT FailedLoginCount FROM DUser WHERE Id = 5")));
        // a locked account is refused even with its password, and stays locked
        SiteFixture.Run("UPDATE DUser SET FailedLoginCount = 5, FailedLoginDate = GETDATE() WHERE Id = 5");
        try
        {
            Assert.Equal("1", await Change("login.aspx", "dave", pw, "Dave2027xy", "Dave2027xy"));
            Assert.Equal(5, Convert.ToInt32(SiteFixture.Scalar("SELECT FailedLoginCount FROM DUser WHERE Id = 5")));
        }
        finally
        {
            SiteFixture.Run("UPDATE DUser SET FailedLoginCount = 0, FailedLoginDate = NULL WHERE Id = 5");
        }
        // A mismatched confirmation answers 2; reusing the current password answers 4.
        Assert.Equal("2", await Change("Default.aspx", "dave", pw, "Dave2027xy", "Dave2027xz"));
        Assert.Equal("4", await Change("Default.aspx", "dave", pw, pw, pw));
        // Policy failures answer paragraphs of markup rather than a digit code.
        var tooShort = await Change("login.aspx", "dave", pw, "Ab1", "Ab1");
        Assert.Contains("<p>Button - Next 8 Page - : Note that your new password cannot be the same as your existing password", tooShort);
        var noDigit = await Change("login.aspx", "dave", pw, "Abcdefghij", "Abcdefghij");
        Assert.StartsWith("<p>Button - Cancel</p>", noDigit);
        var accountName = await Change("login.aspx", "dave", pw, "Dave2027xyDAVE", "Dave2027xyDAVE");
        Assert.StartsWith("<p>", accountName);
    }
}
