/*
 * Sets up the shared test environment. The collection fixture's constructor loads the SQL script
 * once, stores each account's encrypted password and writes encrypted permission blobs. Static
 * helpers then let tests query the database, sign in and post requests the way the site's pages
 * and scripts do. Each Browser holds its own cookie jar, so separate clients are separate
 * sessions, and Jpeg reads the dimensions a photo declares.
 */
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Text;
using System.Text.Json;
using SOLLETIX.Crypto;

namespace RalteNex.Tests;

// The started site (./run.sh test) and the SQL Server stand-in behind it, with the test data loaded once.
public class SiteFixture
{
    /// <summary>
    /// Both endpoints can be changed through environment variables; the defaults point at local
    /// ports.
    /// </summary>
    public static readonly string Url = Environment.GetEnvironmentVariable("WEB_URL") ?? "http://127.0.0.1:8090";
    /// <summary>
    /// Pooling is off, so each Run opens and closes its own physical connection.
    /// </summary>
    static readonly string Db = $"Data Source=127.0.0.1,{Environment.GetEnvironmentVariable("SQL_PORT") ?? "14330"};Initial Catalog=RalteNex;User ID=test;Password=test;Encrypt=false;Pooling=false";
    static readonly byte[] Key = Encoding.Unicode.GetBytes("ENC_PASSWORD_PLACEHOLDER");
    static readonly byte[] Salt = Encoding.Unicode.GetBytes("ENC_SALT_PLACEHOLDER");

    public static readonly Dictionary<string, string> Passwords = new()
    {
        ["admin"] = "Admin#2026", ["alice"] = "Alice2026x", ["bob"] = "Bob2026xy", ["carol"] = "Carol2026x",
        ["dave"] = "Dave2026xy", ["erin"] = "Erin2026xy", ["frank"] = "Frank2026x", ["gina"] = "Gina2026xy",
        ["hank"] = "Yellow2026ab", ["ivy"] = "Ivy2026xyz", ["jack"] = "Jack2026xy",
    };

    public SiteFixture()
    {
        // xUnit builds one instance of a collection fixture for the whole site collection, so this
        // script runs once before any of its tests.
        Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "directory.sql")));
        // Each password is stored as its UTF-16 bytes encrypted to Base64 text, then as ASCII
        // bytes with a trailing NUL; an account name missing from DUser inserts nothing.
        foreach (var p in Passwords)
            Run("INSERT INTO DUserCredentials (UserId, Data, LastModified) SELECT Id, @data, GETDATE() FROM DUser WHERE AccountName = @name",
                ("@data", Encoding.ASCII.GetBytes(Encrypt(Encoding.Unicode.GetBytes(p.Value)) + '\0')), ("@name", p.Key));
        // Groups 1 to 3 get every permission allowed; group 4 gets the same except byte index 2,
        // which is set to denied.
        var everything = Blob(2);
        var noRemote = Blob(2);
        noRemote[2] = 1;
        Run("UPDATE DUserGroup SET EncryptedPermissions = @p WHERE Id IN (1, 2, 3)", ("@p", Encrypt(everything)));
        Run("UPDATE DUserGroup SET EncryptedPermissions = @p WHERE Id = 4", ("@p", Encrypt(noRemote)));
        // Department and field-group permissions are set to all allowed on every row.
        Run("UPDATE DUserGroupToDepartmentPermissions SET EncryptedPermissions = @p", ("@p", Encrypt(everything)));
        Run("UPDATE DUserGroupToSearchableFieldGroupPermissions SET EncryptedPermissions = @p", ("@p", Encrypt(everything)));
    }

    // every permission byte set to value (1 denied, 2 allowed, 3 unset)
    public static byte[] Blob(byte value) => Enumerable.Repeat(value, 96).ToArray();

    /// <summary>
    /// Encrypts with the fixture's Key and Salt and returns Base64 text.
    /// </summary>
    public static string Encrypt(byte[] data) => new TripleDesCypherSHA1().EncryptBytesToBase64String(data, Key, Salt);

    /// <summary>
    /// Runs any statement through ExecuteReader and loads the result into a table, which stays
    /// empty when nothing is returned; a null argument is sent as DBNull.
    /// </summary>
    public static DataTable Run(string sql, params (string, object)[] args)
    {
        using var conn = new SqlConnection(Db);
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        var table = new DataTable();
        using var reader = cmd.ExecuteReader();
        table.Load(reader);
        return table;
    }

    public static object Scalar(string sql, params (string, object)[] args)
    {
        var t = Run(sql, args);
        // Null when the query returns no rows.
        return t.Rows.Count == 0 ? null : t.Rows[0][0];
    }

    /// <summary>
    /// With redirect false, 3xx answers are left for the test to inspect.
    /// </summary>
    public static Browser Client(bool redirect = true) => new(redirect);

    // a browser session signed in behind the licence check (tests/helpers/TestSignIn.aspx), in the browser's language if given
    public static async Task<Browser> SignedIn(string account, string language = null)
    {
        var c = Client();
        if (language != null) c.DefaultRequestHeaders.Add("Accept-Language", language);
        // Only the password is URL-escaped; the account name goes in as written.
        var answer = await c.GetStringAsync($"/TestSignIn.aspx?user={account}&password={Uri.EscapeDataString(Passwords[account])}");
        // Any answer other than ok, after trimming, fails the test at sign-in.
        Assert.Equal("ok", answer.Trim());
        return c;
    }

    // a page method as the page script posts it: JSON in, {"d": answer} out
    public static async Task<string> PageMethod(HttpClient c, string page, string method, object args)
    {
        // The page and method form the URL path; for example, OnlineDirectory/Details.aspx with
        // Changepassword posts to /OnlineDirectory/Details.aspx/Changepassword.
        var r = await c.PostAsync($"/{page}/{method}", new StringContent(JsonSerializer.Serialize(args), Encoding.UTF8, "application/json"));
        var body = await r.Content.ReadAsStringAsync();
        // A failed status fails the test with the response body as the message.
        Assert.True(r.IsSuccessStatusCode, body);
        // GetString throws if d is not a JSON string.
        return JsonDocument.Parse(body).RootElement.GetProperty("d").GetString();
    }

    // an AjaxBroker.aspx call as the page script posts it
    public static async Task<string> Ajax(HttpClient c, string function, params (string, string)[] form)
    {
        // A list rather than a dictionary, so a key may repeat, as the custom-data save's Values
        // do; the function name goes first under the key Funtion.
        var fields = new List<KeyValuePair<string, string>> { new("Funtion", function) };
        fields.AddRange(form.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2)));
        var r = await c.PostAsync("/OnlineDirectory/AjaxBroker.aspx", new FormUrlEncodedContent(fields));
        // Trimmed, so tests compare against the answer without surrounding whitespace.
        return (await r.Content.ReadAsStringAsync()).Trim();
    }

    // audit rows of a class; without errors unless asked
    // a WebForms page's hidden fields (view state and the like), to post the page back
    public static Dictionary<string, string> HiddenFields(string html) =>
        System.Text.RegularExpressions.Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));

    /// <summary>
    /// Rows whose Operation is NULL count only when errors is true, because the comparison with
    /// 'Error' is then unknown.
    /// </summary>
    public static int AuditRows(string objectClass, bool errors = false) =>
        Convert.ToInt32(Scalar("SELECT COUNT(*) FROM DAdminAuditRecord WHERE ObjectClass = @c AND (Operation <> 'Error' OR @e = 1)", ("@c", objectClass), ("@e", errors)));
}

// an HTTP client with its own cookies, as one browser
public class Browser : HttpClient
{
    public readonly CookieContainer Cookies;

    public Browser(bool redirect) : this(new CookieContainer(), redirect) { }

    /// <summary>
    /// The private constructor keeps the same container in the field and in the handler, so tests
    /// can read the session's cookies.
    /// </summary>
    Browser(CookieContainer cookies, bool redirect) : base(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = redirect })
    {
        Cookies = cookies;
        // Relative request paths resolve against the site URL.
        BaseAddress = new Uri(SiteFixture.Url);
    }
}

// the test photo and the size a JPEG declares in its frame header
public static class Jpeg
{
    /// <summary>
    /// Read from disk on every access.
    /// </summary>
    public static byte[] Photo => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "photo.jpg"));

    /// <summary>
    /// Walks JPEG segments from offset 2, past the start marker; each segment is 0xFF, a marker
    /// byte and a big-endian length that counts itself but not those first two bytes. For markers
    /// 0xC0 to 0xC2 it returns the width from offsets 7 and 8 and the height from 5 and 6, so bytes
    /// 00 7D then 00 FA give (250, 125). Any other segment is skipped by 2 + length, so a segment
    /// of length 16 at offset 2 moves on to offset 20.
    /// </summary>
    public static (int, int) Size(byte[] jpeg)
    {
        // Requiring i + 8 < Length keeps every header byte read in range; if no frame header is
        // found, the loop ends and throws.
        for (int i = 2; i + 8 < jpeg.Length;)
        {
            int marker = jpeg[i + 1], length = jpeg[i + 2] << 8 | jpeg[i + 3];
            if (marker >= 0xC0 && marker <= 0xC2) return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
            i += 2 + length;
        }
        throw new InvalidDataException("no frame header");
    }
}

/// <summary>
/// Ties the site collection to one shared SiteFixture; test classes join it with
/// [Collection("site")], and xUnit runs the tests of one collection one at a time.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }
