/*
 * Drives the directory's self-service editing through the same requests the browser script sends.
 * Each test signs in a fresh cookie session, builds a form through AjaxBroker.aspx and posts a
 * save. It then checks the save's answer, the reloaded details page and, in places, the database
 * or the number of audit rows. Most audit counts are taken before the test acts and compared as
 * increases, because every test in the site collection shares one loaded database. Photos go
 * through the upload page's WebForms postback instead, and the password change through a JSON page
 * method.
 */
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace RalteNex.Tests;

// What a user edits about themself: personal details, address, departments, custom data, photo and password,
// posted as directory.js posts them; each save is read back from the reloaded page.
[Collection("site")]
public class SelfServiceTests
{
    /// <summary>
    /// Details.aspx is reloaded after saves so the tests check what was stored, not only what the
    /// save echoed back.
    /// </summary>
    static Task<string> Page(HttpClient c) => c.GetStringAsync("/OnlineDirectory/Details.aspx");

    [Fact]
    public async Task PersonalDetailsAreEditedAndSaved()
    {
        var c = await SiteFixture.SignedIn("jack");
        // Counted before acting; the database is shared across the collection, so only the
        // increase is asserted.
        int audit = SiteFixture.AuditRows("Personal");
        var form = await SiteFixture.Ajax(c, "BUILD_PERSONAL");
        // Each editable field must be rendered with a matching single-quoted id and name.
        foreach (var id in new[] { "EditDisplayName", "EditTitle", "EditForename", "EditSurname", "EditJobFunction", "EditEmail", "EditDescription" })
        {
            Assert.Contains($"id='{id}'", form);
            Assert.Contains($"name='{id}'", form);
        }
        // Save keys drop the Edit prefix the form's ids carry; the ampersand in the description
        // travels URL-encoded in the form body.
        var saved = await SiteFixture.Ajax(c, "SAVE_PERSONAL", ("DisplayName", "Jack J. Jones"), ("Title", "Mr"), ("Forename", "Jack"),
            ("Surname", "Jones"), ("JobFunction", "Buyer"), ("Email", "jj@example.org"), ("Description", "Purchasing & stores"));
        Assert.Contains("Jack J. Jones", saved);
        var page = await Page(c);
        // The display name is matched inside its exact span, so a save that answered correctly but
        // did not persist would fail here.
        Assert.Contains("<span id=\"DisplayName\">Jack J. Jones</span>", page);
        Assert.Contains("mailto:jj@example.org", page);
        Assert.Contains("Buyer", page);
        // One personal save adds exactly one Personal audit row.
        Assert.Equal(audit + 1, SiteFixture.AuditRows("Personal"));
    }

    [Fact]
    public async Task AddressesAreMadeChosenFromPresetsAndEdited()
    {
        var c = await SiteFixture.SignedIn("jack");
        int audit = SiteFixture.AuditRows("Address");
        // Before any address form is built, the display offers a link that calls the script's
        // BuildAddress.
        Assert.Contains("href='javascript:BuildAddress();'", await SiteFixture.Ajax(c, "UPDATE_ADDRESS_DISPLAY"));
        var form = await SiteFixture.Ajax(c, "BUILD_ADDRESS");
        Assert.Contains("<button onclick='BuildPreset()'>", form);
        Assert.Contains("id='PostalID'", form);

        // Id 0 makes a new address; unused lines are posted as empty strings rather than left out.
        var made = await SiteFixture.Ajax(c, "SAVE_ADDRESS", ("Id", "0"), ("Name", "Depot & Yard"), ("Adr1", "7 Dock Road"), ("Adr2", ""), ("Adr3", ""), ("Adr4", ""),
            ("County", "Essex"), ("Country", "England"), ("Code", "RM1 1AA"));
        Assert.Contains("table class='address-data'", made);
        Assert.Contains("<td>7 Dock Road</td>", await Page(c));
        // The new address is then listed among the presets, with its name HTML-encoded.
        Assert.Contains("<td>Depot &amp; Yard</td>", await SiteFixture.Ajax(c, "BUILD_PRESET_ADDRESSES"));

        // Choosing preset 2 answers with a form whose name holds the preset's name, and the page
        // then shows that preset's first line.
        Assert.Contains("value='Lab'", await SiteFixture.Ajax(c, "SAVE_PRESET_ADDRESS", ("Id", "2")));
        Assert.Contains("<td>9 Science Park</td>", await Page(c));

        // The chosen address's id is read back from the rebuilt form's PostalID input, so the next
        // save edits that address instead of making another.
        string id = Regex.Match(await SiteFixture.Ajax(c, "BUILD_ADDRESS"), "id='PostalID' value='(\\d+)'").Groups[1].Value;
        await SiteFixture.Ajax(c, "SAVE_ADDRESS", ("Id", id), ("Name", "Lab"), ("Adr1", "9 Science Park"), ("Adr2", "Unit 4"), ("Adr3", ""), ("Adr4", ""),
            ("County", "Cambs"), ("Country", "UK"), ("Code", "CB4 0WS"));
        var page = await Page(c);
        Assert.Contains("<td>Unit 4</td>", page);
        Assert.Contains("<td>UK</td>", page);
        // Four Address rows are expected across the creation, the preset choice and the edit.
        Assert.Equal(audit + 4, SiteFixture.AuditRows("Address"));
    }

    [Fact]
    public async Task DepartmentsAreChosenFromTheVisibleTree()
    {
        var c = await SiteFixture.SignedIn("jack");
        int audit = SiteFixture.AuditRows("Department");
        // The tree offers department 4 but not department 5 to this account.
        var tree = await SiteFixture.Ajax(c, "BUILD_DEPARTMENT");
        Assert.Contains("<a href='#' DepartmentId='4'>", tree);
        Assert.DoesNotContain("DepartmentId='5'", tree);
        // Old lists departments to leave and New those to join, so this one save moves the account
        // from 3 to 4.
        var saved = await SiteFixture.Ajax(c, "SAVE_DEPARTMENTS", ("Old", "3"), ("New", "4"));
        Assert.Contains("DptId='4'", saved);
        Assert.DoesNotContain("DptId='3'", saved);
        Assert.Contains("DptId='4'", await Page(c));
        // only additions, then only removals: the empty list's key is left out
        Assert.Contains("DptId='3'", await SiteFixture.Ajax(c, "SAVE_DEPARTMENTS", ("New", "3")));
        Assert.DoesNotContain("DptId='4'", await SiteFixture.Ajax(c, "SAVE_DEPARTMENTS", ("Old", "4")));
        // The three department saves together add four Department audit rows.
        Assert.Equal(audit + 4, SiteFixture.AuditRows("Department"));
    }

    [Fact]
    public async Task CustomDataIsEditedWithDateAndBooleanFields()
    {
        var c = await SiteFixture.SignedIn("jack");
        var form = await SiteFixture.Ajax(c, "BUILD_CUSTOM");
        // Each field carries its type in a FieldType attribute: date inputs get a datepicker from
        // inline script, image columns point at the upload page for that column, and booleans are
        // hidden inputs.
        Assert.Contains("class='CustomInput' FieldType='Date'", form);
        Assert.Contains("$('#Date1').datepicker();", form);
        Assert.Contains("src='ImageUpload.aspx?ColName=Image2'", form);
        Assert.Contains("FieldType='Bool' type='hidden' id='Boolean1'", form);

        // each value under its own key, so a comma stays inside its value
        var saved = await SiteFixture.Ajax(c, "SAVE_CUSTOM", ("Key", "Text1,URL1,Date1,Boolean1"), ("Values", "JJ, junior"), ("Values", "https://jj.example.org"),
            ("Values", "46009"), ("Values", "False"), ("Types", "Default,URL,Date,Bool"));
        // The expected text is that serial number converted with DateTime.FromOADate and formatted
        // day, month, year.
        string day = DateTime.FromOADate(46009).ToString("dd/MM/yyyy");
        Assert.Contains(day, saved);
        Assert.Contains("<a href='https://jj.example.org' target='_blank'>", saved);
        var page = await Page(c);
        Assert.Contains("<div class='UDFDefault'>JJ, junior</div>", page);
        Assert.Contains("<a href='https://jj.example.org' target='_blank'>", page);
        Assert.Contains($"<div class='UDFDefault'>{day}</div>", page);
        Assert.Contains("<div class='UDFDefault'>False</div>", page);
        // The database column keeps the raw serial number, not the formatted text.
        Assert.Equal(46009L, Convert.ToInt64(SiteFixture.Scalar("SELECT Date1 FROM DSearchableFieldData WHERE UserId = 11")));
        // Rebuilding the form prefills the date input in the same display format.
        Assert.Contains($"value='{day}'", await SiteFixture.Ajax(c, "BUILD_CUSTOM"));
        // Only a lower bound is checked for CustomData audit rows.
        Assert.True(SiteFixture.AuditRows("CustomData") >= 4);
    }

    [Fact]
    public async Task AUserWithoutADataRowGetsOneOnTheFirstSave()
    {
        var c = await SiteFixture.SignedIn("gina");
        // The account's custom-data row is deleted so that the upload below has to create it.
        SiteFixture.Run("DELETE FROM DSearchableFieldData WHERE UserId = 8");
        Assert.Contains("parent.RefreshProfileImage();", await Upload(c, "Button1", Jpeg.Photo));
        // The image generator then serves a 250 by 125 JPEG for user 8.
        Assert.Equal((250, 125), Jpeg.Size(await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=8")));
        // Deleted again so that this time the custom-data save, not the upload, has to create the
        // row.
        SiteFixture.Run("DELETE FROM DSearchableFieldData WHERE UserId = 8");
        Assert.Contains("<div class='UDFDefault'>Gigi</div>", await SiteFixture.Ajax(c, "SAVE_CUSTOM", ("Key", "Text1"), ("Values", "Gigi"), ("Types", "Default")));
        Assert.Equal("Gigi", SiteFixture.Scalar("SELECT Text1 FROM DSearchableFieldData WHERE UserId = 8"));
    }

    /// <summary>
    /// Posts the WebForms upload page back: hidden fields come from a fresh GET of the same
    /// column's page, the file part is named FileUpload, and the button key picks the action; the
    /// tests use Button1 to upload and Button2 to remove.
    /// </summary>
    static async Task<string> Upload(HttpClient c, string button, byte[] file, string column = "Image1")
    {
        var html = await c.GetStringAsync("/OnlineDirectory/ImageUpload.aspx?ColName=" + column);
        var form = new MultipartFormDataContent();
        foreach (var field in SiteFixture.HiddenFields(html)) form.Add(new StringContent(field.Value), field.Key);
        // A null file still sends a part, with an empty body and an empty quoted file name.
        var content = new ByteArrayContent(file ?? Array.Empty<byte>());
        content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"FileUpload\"", FileName = file == null ? "\"\"" : "\"photo.jpg\"" };
        form.Add(content);
        // The clicked button's name, with any value, tells the postback which click handler to
        // run.
        form.Add(new StringContent("x"), button);
        var r = await c.PostAsync("/OnlineDirectory/ImageUpload.aspx?ColName=" + column, form);
        return await r.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task ProfilePhotoIsUploadedAndRemoved()
    {
        var c = await SiteFixture.SignedIn("jack");
        // The blank profile image is fetched as the reference for what a user without a photo is
        // served.
        var blank = await c.GetByteArrayAsync("/images/BlankProfile.jpg");
        Assert.Contains("parent.RefreshProfileImage();", await Upload(c, "Button1", Jpeg.Photo));
        var photo = await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=11");
        Assert.Equal((250, 125), Jpeg.Size(photo));

        // Button2 with no file removes the photo, after which the generator serves the blank image
        // byte for byte.
        Assert.Contains("parent.RefreshProfileImage();", await Upload(c, "Button2", null));
        Assert.Equal(blank, await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=11"));

        await Upload(c, "Button1", Jpeg.Photo);
        // The Ajax removal answers with an empty body and likewise restores the blank image.
        Assert.Equal("", await SiteFixture.Ajax(c, "DELETE_PROFILE_IMAGE"));
        Assert.Equal(blank, await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=11"));
        // no file chosen
        Assert.Contains("ui-state-highlight warning-text", await Upload(c, "Button1", null));
        // removing on another column's upload page clears that column alone
        await Upload(c, "Button1", Jpeg.Photo);
        await Upload(c, "Button1", Jpeg.Photo, "Image2");
        Assert.Contains("parent.RefreshProfileImage();", await Upload(c, "Button2", null, "Image2"));
        // COLUMN selects which image column the generator serves; Image1 must still hold its
        // photo.
        Assert.Equal(blank, await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=11&COLUMN=Image2"));
        Assert.Equal((250, 125), Jpeg.Size(await c.GetByteArrayAsync("/OnlineDirectory/ImageGenerator.aspx?UserId=11")));
    }

    [Fact]
    public async Task PasswordIsChangedFromTheDetailsPage()
    {
        var c = await SiteFixture.SignedIn("ivy");
        // The current password comes from the shared table the fixture used when storing
        // credentials.
        string old = SiteFixture.Passwords["ivy"];
        // A wrong current password answers 1 and records one failed login on user 10.
        Assert.Equal("1", await SiteFixture.PageMethod(c, "OnlineDirectory/Details.aspx", "Changepassword", new { accname = "ivy", passwd = "nope", newpasswd = "Quartz2029zz", confnewpasswd = "Quartz2029zz" }));
        Assert.Equal(1, Convert.ToInt32(SiteFixture.Scalar("SELECT FailedLoginCount FROM DUser WHERE Id = 10")));
        // The right current password answers 3, and the password is changed.
        Assert.Equal("3", await SiteFixture.PageMethod(c, "OnlineDirectory/Details.aspx", "Changepassword", new { accname = "ivy", passwd = old, newpasswd = "Quartz2029zz", confnewpasswd = "Quartz2029zz" }));
        // The shared table is updated so later sign-ins in this collection use the new password.
        SiteFixture.Passwords["ivy"] = "Quartz2029zz";
        // A new client with no session proves the new password signs in.
        Assert.Equal("ok", (await SiteFixture.Client().GetStringAsync("/TestSignIn.aspx?user=ivy&password=Quartz2029zz")).Trim());
        // Counted absolutely, so no other test in the collection may write DUserCredentials audit
        // rows.
        Assert.Equal(1, SiteFixture.AuditRows("DUserCredentials"));
    }
}
