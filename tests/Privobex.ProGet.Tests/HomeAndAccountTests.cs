using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.Web.Security;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The home page with its dashboard and the signed-in user's own pages: change password,
/// preferences and personal API keys, as a browser uses them, behind the licence.
/// </summary>
[Collection("shared configuration")]
public sealed partial class HomeAndAccountTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // ---- home page and dashboard

    [Fact]
    public async Task HomePageDashboardShowsFeedsAndLatestPackages()
    {
        using var http = await app.SignInAsync();
        InvalidateDashboardCache();

        var home = await GetPageAsync(http, "");
        var dashboardId = Regex.Match(home, @"AhWeb\.PartialRender\('([^']+)'\)").Groups[1].Value;
        Assert.NotEmpty(dashboardId);
        var empty = await GetPageAsync(http, "?__AhPartialRender=" + dashboardId);
        // The feeds table holds only its "no feeds" row.
        Assert.Contains("homepage-feeds", empty);
        Assert.Contains("<td colspan=\"3\">", empty);
        Assert.DoesNotContain("homepage-feed-disk-space", empty);

        // As the feed-create page does: the feed, then the feed cache read again.
        var feedId = Feed.CreateNewFeed("dash-feed", "Universal", new UniversalFeedConfig());
        FeedCache.Invalidate();
        var nameId = DB.PackageNameIds_GetOrCreatePackageNameId("upack", null, "dash-package", YNIndicator.Yes)!.Value;
        var versionId = DB.PackageVersionIds_GetOrCreatePackageVersionId(nameId, "1.2.3", null, YNIndicator.Yes)!.Value;
        DB.FeedPackageVersions_CreateOrUpdatePackageVersion(feedId, versionId, Package_Size: 1234);
        DB.FeedPackageVersions_RecordDownload(feedId, versionId, nameId);
        DB.FeedPackageVersions_RecordDownload(feedId, versionId, nameId);
        DB.Context.Default.Feeds_RecalculateSizes();
        InvalidateDashboardCache();

        var dashboard = await GetPageAsync(http, "?__AhPartialRender=" + dashboardId);
        Assert.Contains("<a href=\"/feeds/dash-feed\">dash-feed</a></span></td><td>1</td><td>1</td><td>2</td>", dashboard);
        Assert.Contains("<a href=\"/feeds/dash-feed/dash-package/1.2.3\">dash-package 1.2.3</a>", dashboard);
        Assert.Contains("homepage-feed-disk-space", dashboard);

        // The feed list the dashboard leads to shows the same counts.
        var feeds = await GetPageAsync(http, "feeds");
        Assert.Contains($"<a href=\"/packages?FeedId={feedId}\">1</a></td><td>1</td><td>2</td><td>Universal</td>", feeds);
    }

    [Fact]
    public async Task HomeDashboardLeavesInactiveFeedsOutButFeedListShowsThem()
    {
        var feedId = Feed.CreateNewFeed("dash-inactive", "Universal", new UniversalFeedConfig());
        DB.Feeds_SetFeedProperty(feedId, feed_Active: YNIndicator.No);
        FeedCache.Invalidate();
        var nameId = DB.PackageNameIds_GetOrCreatePackageNameId("upack", null, "inactive-package", YNIndicator.Yes)!.Value;
        DB.FeedPackageVersions_CreateOrUpdatePackageVersion(feedId, DB.PackageVersionIds_GetOrCreatePackageVersionId(nameId, "1.0.0", null, YNIndicator.Yes));
        InvalidateDashboardCache();
        using var http = await app.SignInAsync();

        var home = await GetPageAsync(http, "");
        var dashboard = await GetPageAsync(http, "?__AhPartialRender=" + Regex.Match(home, @"AhWeb\.PartialRender\('([^']+)'\)").Groups[1].Value);
        Assert.DoesNotContain("dash-inactive", dashboard);
        Assert.DoesNotContain("inactive-package", dashboard);

        // The feed list shows it, its package count as text rather than a link.
        Assert.Matches("dash-inactive</a></span></td><td>1</td><td>1</td><td>0</td>", await GetPageAsync(http, "feeds"));
    }

    // ---- change password

    [Fact]
    public async Task ChangePasswordThenSignInWithTheNewOne()
    {
        using var http = await app.SignInAsync();
        try
        {
            var changed = await ChangePasswordAsync(http, "Admin", "N3w-secret", "N3w-secret");
            Assert.Contains("ah-close-modal", changed);

            (await app.SignInAsync("Admin", "N3w-secret")).Dispose();
            using var oldPassword = app.CreateClient();
            var refused = await oldPassword.PostAsync("log-in", LicensedWebApplication.PageForm("proget-login-button", "click", ("proget-login-user", "Admin"), ("proget-login-password", "Admin")));
            Assert.NotEqual(HttpStatusCode.Found, refused.StatusCode);
        }
        finally
        {
            BuiltInUserDirectory.SetPassword("Admin", "Admin");
            WebSecurity.ClearCache();
        }
    }

    [Fact]
    public async Task ChangePasswordRefusesWrongCurrentPasswordAndMismatch()
    {
        using var http = await app.SignInAsync();

        Assert.Contains("The current password is incorrect.", await ChangePasswordAsync(http, "wrong", "N3w-secret", "N3w-secret"));
        Assert.Contains("New passwords do not match.", await ChangePasswordAsync(http, "Admin", "N3w-secret", "other"));

        (await app.SignInAsync()).Dispose();
    }

    // ---- preferences

    [Fact]
    public async Task PreferencesAreSavedAndReadBack()
    {
        using var http = await app.SignInAsync();
        var page = await GetPageAsync(http, "users/preferences");
        var fields = FieldNames(page);
        // Language, locale, time zone, dark mode, dictionary edit mode (administrators), Save.
        var saved = await PostPageAsync(http, "users/preferences", ButtonId(page, "Save"),
            (fields[0], "en-US"), (fields[1], "de-DE"), (fields[2], TimeZoneInfo.Utc.DisplayName), (fields[3], "true"));
        Assert.Contains("location.reload()", saved);

        var values = DB.UserConfiguration_GetUserConfiguration("Admin").ToDictionary(v => v.Key_Name, v => v.Value_Text);
        Assert.Equal("True", values["DarkMode"]);
        Assert.Equal("de-DE", values["ThreadCulture"]);
        Assert.Equal("False", values["DictionaryEditModeEnabled"]);

        var again = await GetPageAsync(http, "users/preferences");
        Assert.Matches(@"<option[^>]*value=""de-DE""[^>]*selected", again);
        Assert.Matches(@"name=""" + fields[3] + @"""[^>]*checked|checked[^>]*name=""" + fields[3] + @"""", again);
    }

    // ---- personal API keys

    [Fact]
    public async Task PersonalApiKeyCreatedAuthenticatesAndIsDeleted()
    {
        using var http = await app.SignInAsync();
        var key = await CreatePersonalKeyAsync(http, "my key");

        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", key);
        var list = await api.GetAsync("api/api-keys/list");
        Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        Assert.Contains("my key", await list.Content.ReadAsStringAsync());
        var keyId = DB.ApiKeys_GetApiKeys().ApiKeys.Single(k => k.ApiKey_Name == "my key").ApiKey_Id;
        Assert.NotNull(DB.ApiKeys_GetApiKey(keyId).LastUsed_Date);

        var keysPage = await GetPageAsync(http, "users/api-key");
        Assert.Contains("my key", keysPage);
        var delete = await http.PostAsync(AjaxUrl(keysPage, keyId), null);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);

        Assert.Null(DB.ApiKeys_GetApiKey(keyId));
        Assert.NotEqual(HttpStatusCode.OK, (await api.GetAsync("api/api-keys/list")).StatusCode);

        // With personal keys turned off, only an administrator still makes one.
        using var user = await SignInNewUserAsync("keyless");
        var page = await GetPageAsync(http, "users/api-key/edit");
        var fields = FieldNames(page);
        ProGetConfig.Web.PersonalApiKeysEnabled = false;
        try
        {
            var refused = await user.PostAsync("users/api-key/edit", LicensedWebApplication.PageForm(ButtonId(page, "Create API Key"), "click", (fields[0], "refused key"), (fields[1], ""), (fields[2], "")));
            Assert.NotEqual(HttpStatusCode.Found, refused.StatusCode);
            Assert.DoesNotContain(DB.ApiKeys_GetApiKeys().ApiKeys, k => k.ApiKey_Name == "refused key");
            await CreatePersonalKeyAsync(http, "key while turned off");
        }
        finally
        {
            ProGetConfig.Web.PersonalApiKeysEnabled = true;
        }
    }

    [Fact]
    public async Task RotatedPersonalKeyReplacesTheOldOne()
    {
        using var http = await app.SignInAsync();
        var oldKey = await CreatePersonalKeyAsync(http, "rotated key");
        var keyId = DB.ApiKeys_GetApiKeys().ApiKeys.Single(k => k.ApiKey_Name == "rotated key").ApiKey_Id;

        var rotatePage = await GetPageAsync(http, $"administration/api-keys/rotate?ApiKeyId={keyId}");
        var rotated = await http.PostAsync($"administration/api-keys/rotate?ApiKeyId={keyId}", LicensedWebApplication.PageForm(ButtonId(rotatePage, "Rotate Key"), "click"));
        Assert.Equal(HttpStatusCode.Found, rotated.StatusCode);
        var newKey = KeyFromDisplayUrl(rotated);

        Assert.NotEqual(oldKey, newKey);
        Assert.Equal(HttpStatusCode.OK, await ListKeysStatusAsync(newKey));
        Assert.NotEqual(HttpStatusCode.OK, await ListKeysStatusAsync(oldKey));

        // A user who may not manage API keys rotates their own personal key, but not another's.
        using var user = await SignInNewUserAsync("rotator");
        await CreatePersonalKeyAsync(user, "rotator key");
        var ownKeyId = DB.ApiKeys_GetApiKeys().ApiKeys.Single(k => k.ApiKey_Name == "rotator key").ApiKey_Id;
        KeyFromDisplayUrl(await user.PostAsync($"administration/api-keys/rotate?ApiKeyId={ownKeyId}", LicensedWebApplication.PageForm(ButtonId(rotatePage, "Rotate Key"), "click")));
        var refused = await user.PostAsync($"administration/api-keys/rotate?ApiKeyId={keyId}", LicensedWebApplication.PageForm(ButtonId(rotatePage, "Rotate Key"), "click"));
        Assert.NotEqual(HttpStatusCode.Found, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, await ListKeysStatusAsync(newKey));
    }

    [Fact]
    public async Task PersonalKeyOfAnotherUserIsNeitherShownNorDeleted()
    {
        var otherKeyId = Privobex.ProGet.ApiKeys.ProGetApiKey.CreateOrUpdateApiKey(null, "other-users-key", null, "other key", null, null, new Privobex.ProGet.ApiKeys.PersonalApiKeyOptions("someone-else"), null);
        using var http = await app.SignInAsync();

        Assert.DoesNotContain("other key", await GetPageAsync(http, "users/api-key"));
        Assert.Contains("Invalid API Key.", await GetPageAsync(http, $"users/api-key/edit?ApiKeyId={otherKeyId}"));
        var delete = await http.PostAsync("users/api-key?__AhAjax=" + Uri.EscapeDataString(DeleteMethodName) + "&id=" + otherKeyId, null);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.NotNull(DB.ApiKeys_GetApiKey(otherKeyId));
    }

    // ---- helpers

    /// <summary>
    /// Signs in a new user of the built-in directory who holds no privileges.
    /// </summary>
    private async Task<HttpClient> SignInNewUserAsync(string name)
    {
        DB.Users_CreateOrUpdateUser(name, name, null, "<groups></groups>");
        BuiltInUserDirectory.SetPassword(name, "pw");
        return await app.SignInAsync(name, "pw");
    }

    private const string DeleteMethodName = "Privobex.ProGet.WebApplication.Pages.Users.ListPersonalApiKeysPage, proget::Delete";

    private async Task<HttpStatusCode> ListKeysStatusAsync(string key)
    {
        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", key);
        return (await api.GetAsync("api/api-keys/list")).StatusCode;
    }

    /// <summary>
    /// Creates a key on /users/api-key/edit with the key left blank, and returns the key the
    /// page then shows.
    /// </summary>
    private static async Task<string> CreatePersonalKeyAsync(HttpClient http, string name)
    {
        var page = await GetPageAsync(http, "users/api-key/edit");
        var fields = FieldNames(page);
        // Name, key, description.
        var created = await http.PostAsync("users/api-key/edit", LicensedWebApplication.PageForm(ButtonId(page, "Create API Key"), "click", (fields[0], name), (fields[1], ""), (fields[2], "made by a test")));
        return KeyFromDisplayUrl(created);
    }

    private static string KeyFromDisplayUrl(HttpResponseMessage response)
    {
        Assert.True(response.StatusCode == HttpStatusCode.Found, response.Content.ReadAsStringAsync().Result);
        var location = response.Headers.Location!.OriginalString;
        Assert.Contains("/administration/api-keys/display", location);
        var key = Uri.UnescapeDataString(Regex.Match(location, @"[?&]ApiKey=([^&]+)").Groups[1].Value);
        Assert.Matches("^[0-9a-f]{40}$", key);
        return key;
    }

    private static async Task<string> ChangePasswordAsync(HttpClient http, string current, string password, string confirm)
    {
        var page = await GetPageAsync(http, "change-password");
        var fields = FieldNames(page);
        return await PostPageAsync(http, "change-password", ButtonId(page, "Change Password"), (fields[0], current), (fields[1], password), (fields[2], confirm));
    }

    internal static async Task<string> GetPageAsync(HttpClient http, string url)
    {
        var response = await http.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"GET {url}: {(int)response.StatusCode} {response.Headers.Location} {body}");
        return body;
    }

    private static async Task<string> PostPageAsync(HttpClient http, string url, string button, params (string, string)[] fields)
    {
        var response = await http.PostAsync(url, LicensedWebApplication.PageForm(button, "click", fields));
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"POST {url}: {(int)response.StatusCode} {body}");
        return body;
    }

    /// <summary>
    /// The names of the page's form fields in document order, less the postback fields.
    /// </summary>
    internal static List<string> FieldNames(string html) =>
        FieldRegex().Matches(html).Select(m => m.Groups[1].Value).Where(n => !n.StartsWith("__Ah")).ToList();

    internal static string ButtonId(string html, string text)
    {
        var id = Regex.Match(html, @"<a\b[^>]*\bid=""([^""]+)""[^>]*>(?:<[^>]+>)*" + Regex.Escape(text) + "<").Groups[1].Value;
        Assert.False(string.IsNullOrEmpty(id), "No button " + text);
        return id;
    }

    /// <summary>
    /// The URL the page's delete link posts to for the given key (the link's fetch call).
    /// </summary>
    private static string AjaxUrl(string html, int keyId)
    {
        foreach (Match m in Regex.Matches(html, @"onclick=""([^""]*)"""))
        {
            var script = WebUtility.HtmlDecode(m.Groups[1].Value);
            var call = Regex.Match(script, @"fetch\((""(?:[^""\\]|\\.)*"")");
            if (call.Success && JsonSerializer.Deserialize<string>(call.Groups[1].Value) is { } url && url.EndsWith("&id=" + keyId))
                return url.TrimStart('/');
        }

        throw new Xunit.Sdk.XunitException("No delete link for key " + keyId);
    }

    /// <summary>
    /// The home page keeps the dashboard for a minute for every user; a test that changes the
    /// feeds reads it again.
    /// </summary>
    private static void InvalidateDashboardCache()
    {
        foreach (var name in new[] { "cachedDashboardPackagesLatest", "cachedChartFeeds" })
        {
            var cached = typeof(RootPage).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            cached.GetType().GetMethod("Invalidate")!.Invoke(cached, null);
        }
    }

    [GeneratedRegex(@"<(?:input|select|textarea)\b[^>]*\bname=""([^""]+)""")]
    private static partial Regex FieldRegex();
}
