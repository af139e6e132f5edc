using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Tests;

/// <summary>
/// The API keys administration pages (/administration/api-keys/*) and the keys they make, used on
/// a feed endpoint and on the HTTP APIs.
/// </summary>
public sealed partial class SecurityTests
{
    [Fact]
    public async Task FeedKeyWorksOnItsFeedOnlyAndNotOnceDisabled()
    {
        using var admin = await app.SignInAsync();
        var (inScope, outOfScope) = (await CreateFeedWithPackageAsync(), await CreateFeedWithPackageAsync());

        var key = await CreateKeyAsync(admin, "Feed", "feed key", ("scope", "F" + inScope.Id), ("View/Download", "true"));
        var keyId = DB.ApiKeys_GetApiKeys().ApiKeys.Single(k => k.ApiKey_Name == "feed key").ApiKey_Id;
        Assert.Contains(key, await GetPageAsync(admin, "administration/api-keys/display?ApiKey=" + key));
        // The list's rows, as its table asks for them.
        var tableId = Regex.Match(await GetPageAsync(admin, "administration/api-keys"), @"<div id=""([^""]+)"" class=""ah-table""").Groups[1].Value;
        var rows = await admin.PostAsync("administration/api-keys?__AhCallback=" + tableId, LicensedWebApplication.PageForm("", "ahTable", ("__AhEventArgument", @"{""skip"":0,""take"":50,""orderBy"":null,""descending"":false}")));
        Assert.Contains("feed key", await ReadOkAsync(rows, "rows of " + tableId));

        using var withHeader = app.CreateClient();
        withHeader.DefaultRequestHeaders.Add("X-ApiKey", key);
        Assert.Equal(HttpStatusCode.OK, (await withHeader.GetAsync(DownloadUrl(inScope))).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await withHeader.GetAsync(DownloadUrl(outOfScope))).StatusCode);
        using var withBasic = app.CreateClient();
        withBasic.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("api:" + key)));
        Assert.Equal(HttpStatusCode.OK, (await withBasic.GetAsync(DownloadUrl(inScope))).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await withBasic.GetAsync(DownloadUrl(outOfScope))).StatusCode);

        Assert.Contains(inScope.Name, await withHeader.GetStringAsync("api/management/feeds/list"));

        // Saved again as a browser posts it (the key box still holds the key) with "Key is enabled" left unchecked.
        var page = await GetPageAsync(admin, $"administration/api-keys/edit?ApiKeyId={keyId}");
        await PostButtonAsync(admin, $"administration/api-keys/edit?ApiKeyId={keyId}", page, "Save API Key", KeyFields(page, "Feed", "feed key", ("scope", "F" + inScope.Id), ("View/Download", "true"))
            .Select(f => f.Name == FieldNames(page)[3] ? (f.Name, key) : f).Where(f => f.Name != CheckboxName(page, "Key is enabled")).ToArray());
        Assert.True(DB.ApiKeys_GetApiKey(keyId).Disabled_Indicator);
        Assert.Equal(key, DB.ApiKeys_GetApiKey(keyId).ApiKey_Text);
        // Refused as an unknown key is: 403 on the feed, and the API answers as to anyone without a key.
        Assert.Equal(HttpStatusCode.Forbidden, (await withHeader.GetAsync(DownloadUrl(inScope))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await withBasic.GetAsync(DownloadUrl(inScope))).StatusCode);
        Assert.DoesNotContain(inScope.Name, await withHeader.GetStringAsync("api/management/feeds/list"));

        await PostButtonAsync(admin, $"administration/api-keys/delete?ApiKeyId={keyId}", null, "Delete API Key");
        Assert.Null(DB.ApiKeys_GetApiKey(keyId));
    }

    [Fact]
    public async Task SystemKeyUseIsLogged()
    {
        using var admin = await app.SignInAsync();
        var key = await CreateKeyAsync(admin, "System", "system key", ("Full Control (Including Native API)", "true"));
        var keyId = DB.ApiKeys_GetApiKeys().ApiKeys.Single(k => k.ApiKey_Name == "system key").ApiKey_Id;

        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", key);
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("api/api-keys/list")).StatusCode);
        var log = DB.ApiKeys_GetAccessLogs(keyId, 25).Single();
        Assert.Equal(("/api/api-keys/list", 200), (log.Request_Url, log.Response_StatusCode));
        Assert.Contains("/api/api-keys/list", await GetPageAsync(admin, $"administration/api-keys/access-logs?ApiKeyId={keyId}"));
        Assert.Contains("/api/api-keys/list", await GetPageAsync(admin, $"administration/api-keys/access-logs/details?AccessLogId={log.ApiKeyAccessLog25_Id}"));
    }

    [Fact]
    public async Task ExpiredKeyIsRefusedOnAnEnterpriseLicenceOnly()
    {
        var key = ProGetApiKey.GenerateKey();
        ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "expired key", null, DateTime.UtcNow.AddDays(-1), new SystemApiKeyOptions(true, false, false, false), null);
        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", key);
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("api/api-keys/list")).StatusCode);

        using var enterprise = EnterpriseLicence();
        var refused = await api.GetAsync("api/api-keys/list");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("The API key has expired.", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ApiAccessSettingsAreSavedAndKeysHashed()
    {
        using var enterprise = EnterpriseLicence();
        using var admin = await app.SignInAsync();
        var key = ProGetApiKey.GenerateKey();
        var keyId = ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "plain key", null, null, new SystemApiKeyOptions(true, false, false, false), null);
        try
        {
            var page = await GetPageAsync(admin, "administration/api-keys/config-security");
            // A browser posts the checked boxes: hashing on, personal keys off, the convenience options kept.
            await PostButtonAsync(admin, "administration/api-keys/config-security", page, "Save",
                (CheckboxName(page, "Use cryptographic hashing instead of plain text"), "true"), (CheckboxName(page, "Allow pseudo-keys (i.e. «username»:«password»)"), "true"),
                (CheckboxName(page, "Allow non-expiring keys"), "true"), (CheckboxName(page, "Allow creation of custom (insecure) API Keys"), "true"));
            Assert.Equal(("True", "False"), (DB.Configuration_GetValue("Api.UseHashedStorage").Value_Text, DB.Configuration_GetValue("Web.PersonalApiKeysEnabled").Value_Text));
            Assert.Null(DB.ApiKeys_GetApiKey(keyId).ApiKey_Text);

            using var api = app.CreateClient();
            api.DefaultRequestHeaders.Add("X-ApiKey", key);
            Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("api/api-keys/list")).StatusCode);
        }
        finally
        {
            ProGetConfig.Api.UseHashedStorage = false;
            ProGetConfig.Api.PersonalKeysEnabled = true;
        }
    }

    [Fact]
    public async Task ApiKeysAndSecurityApisNeedAKeyThatMayUseThem()
    {
        var feed = await CreateFeedWithPackageAsync();
        using var anonymous = app.CreateClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("api/api-keys/list")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync("api/security/users/list")).StatusCode);

        var key = ProGetApiKey.GenerateKey();
        ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "security api key", null, null, new SystemApiKeyOptions(true, false, false, false), null);
        using var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", key);

        var created = await api.PostAsync("api/api-keys/create", Json(new { type = "feed", feed = feed.Name, packagePermissions = new[] { "view" }, displayName = "made by api" }));
        var made = JsonNode.Parse(await ReadOkAsync(created, "create key"))!;
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        using (var feedKey = app.CreateClient())
        {
            feedKey.DefaultRequestHeaders.Add("X-ApiKey", (string)made["key"]!);
            Assert.Equal(HttpStatusCode.OK, (await feedKey.GetAsync(DownloadUrl(feed))).StatusCode);
        }
        Assert.Contains("made by api", await ReadOkAsync(await api.GetAsync("api/api-keys/list"), "list keys"));
        await ReadOkAsync(await api.PostAsync($"api/api-keys/delete?id={made["id"]}", null), "delete key");
        Assert.Null(DB.ApiKeys_GetApiKey((int)made["id"]!));

        await ReadOkAsync(await api.PostAsync("api/security/users/add", Json(new { name = "apiuser", displayName = "Api User", password = "pw" })), "add user");
        await ReadOkAsync(await api.PostAsync("api/security/groups/add", Json(new { name = "apigroup", users = new[] { "apiuser" } })), "add group");
        await ReadOkAsync(await api.PostAsync("api/security/tasks/add", Json(new { name = "Api Viewers", attributes = new[] { "Feeds_ViewFeed", "Feeds_DownloadPackage" } })), "add task");
        await ReadOkAsync(await api.PostAsync("api/security/permissions/add", Json(new { group = "apigroup", task = "Api Viewers", feed = feed.Name })), "add permission");
        var privileges = JsonNode.Parse(await ReadOkAsync(await api.GetAsync("api/security/permissions/list"), "list permissions"))!.AsArray();
        var privilege = privileges.Single(p => (string?)p!["group"] == "apigroup")!;
        Assert.Equal(("Api Viewers", feed.Name), ((string?)privilege["task"], (string?)privilege["feed"]));
        using (var user = await app.SignInAsync("apiuser", "pw"))
            Assert.Equal(HttpStatusCode.OK, (await user.GetAsync(DownloadUrl(feed))).StatusCode);
        Assert.Contains("apiuser", await ReadOkAsync(await api.GetAsync("api/security/groups/list"), "list groups"));

        await ReadOkAsync(await api.PostAsync($"api/security/permissions/delete?permissionId={privilege["id"]}", null), "delete permission");
        await ReadOkAsync(await api.PostAsync("api/security/tasks/delete?task=Api%20Viewers", null), "delete task");
        await ReadOkAsync(await api.PostAsync("api/security/groups/delete?group=apigroup", null), "delete group");
        await ReadOkAsync(await api.PostAsync("api/security/users/delete?user=apiuser", null), "delete user");
        Assert.Empty(DB.Users_GetUsers("apiuser"));
        Assert.DoesNotContain(DB.Security_GetPrivileges(), p => p.Principal_Name == "apigroup");
    }

    [Fact]
    public async Task ExceededApiRateLimitIsShownAndTemporarilyReset()
    {
        using var admin = await app.SignInAsync();
        var limiter = WebApplication.SimpleHandlers.Api.Bom.ScaApiHandler.ScaLimiter;
        Assert.DoesNotContain("has been exceed", await GetPageAsync(admin, "administration/licensing/rate-limit"));
        while (!limiter.IsExceeded(increment: true))
        {
        }

        Assert.Contains("Your API Rate Limit has been exceed", await GetPageAsync(admin, "administration/licensing/rate-limit"));
        var page = await GetPageAsync(admin, "administration/licensing/rate-limit/reset");
        await PostButtonAsync(admin, "administration/licensing/rate-limit/reset", page, "Temporarily Reset Limit",
            (CheckboxName(page, "I understand that resetting the rate limit is for testing purposes"), "true"), (CheckboxName(page, "I agree that automating a reset is a violation of the license agreement"), "true"));
        Assert.False(limiter.IsExceeded());
    }

    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// Creates a key on /administration/api-keys/edit with the key left blank, and returns the key
    /// the page then shows. Checkboxes are named by their labels (see <see cref="KeyFields"/>).
    /// </summary>
    private static async Task<string> CreateKeyAsync(HttpClient admin, string type, string name, params (string Label, string Value)[] fields)
    {
        var page = await GetPageAsync(admin, "administration/api-keys/edit");
        var id = Regex.Match(page, @"<a\b[^>]*\bid=""([^""]+)""[^>]*>(?:<[^>]+>)*Create API Key<").Groups[1].Value;
        var created = await admin.PostAsync("administration/api-keys/edit", LicensedWebApplication.PageForm(id, "click", KeyFields(page, type, name, fields)));
        Assert.True(created.StatusCode == HttpStatusCode.Found, await created.Content.ReadAsStringAsync());
        return Uri.UnescapeDataString(Regex.Match(created.Headers.Location!.OriginalString, @"[?&]ApiKey=([^&]+)").Groups[1].Value);
    }

    /// <summary>
    /// The edit page's form: key type, user, feed scope ("scope"), key, name, then the checkboxes
    /// named by their labels; the key is enabled.
    /// </summary>
    private static (string Name, string Value)[] KeyFields(string page, string type, string name, params (string Label, string Value)[] fields)
    {
        var names = FieldNames(page);
        // A browser posts the empty text boxes too (key and description).
        var values = new List<(string, string)> { (names[0], type), (names[3], ""), (names[4], name), (names[5], ""), (CheckboxName(page, "Key is enabled"), "true") };
        values.AddRange(fields.Select(f => f.Label == "scope" ? (names[2], f.Value) : (CheckboxName(page, f.Label), f.Value)));
        return [.. values];
    }

    internal static string CheckboxName(string page, string label)
    {
        var name = Regex.Match(page, @"<input[^>]*\bname=""([^""]+)""[^>]*>\s*<label[^>]*>" + Regex.Escape(WebUtility.HtmlEncode(label)) + "<").Groups[1].Value;
        Assert.False(name == "", "No checkbox " + label);
        return name;
    }
}
