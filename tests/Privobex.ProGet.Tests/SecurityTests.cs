using System.Net;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Security behind the licence: built-in users and groups, privileges and roles, and what a user's
/// privileges then let them do.
/// </summary>
[Collection("shared configuration")]
public sealed partial class SecurityTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task UserCreatedSignsInJoinsGroupAndBothAreDeleted()
    {
        using var admin = await app.SignInAsync();
        Assert.Contains("Admin", await GetPageAsync(admin, "administration/security/users"));

        var page = await GetPageAsync(admin, "administration/security/users/user");
        var fields = FieldNames(page);
        // User name, password, display name, email address, groups.
        await PostButtonAsync(admin, "administration/security/users/user", page, "Save", (fields[0], "jdoe"), (fields[1], "s3cret!"), (fields[2], "Jane Doe"), (fields[3], "jane@example.org"));
        Assert.Equal("Jane Doe", DB.Users_GetUsers("jdoe").Single().Display_Name);

        using (var jane = await app.SignInAsync("jdoe", "s3cret!"))
            Assert.Equal(HttpStatusCode.OK, (await jane.GetAsync("")).StatusCode);

        page = await GetPageAsync(admin, "administration/security/users/group");
        fields = FieldNames(page);
        // Group name, members.
        await PostButtonAsync(admin, "administration/security/users/group", page, "Save", (fields[0], "testers"), (fields[1], "jdoe"));
        Assert.Equal(["jdoe"], DB.Users_GetUsersInGroup("testers").Select(u => u.User_Name));
        Assert.Contains("testers", await GetPageAsync(admin, "administration/security/users/user?UserName=jdoe"));

        await PostButtonAsync(admin, "administration/security/users/delete-group?GroupName=testers", null, "Yes, Delete Group");
        Assert.DoesNotContain(DB.Users_GetGroups(), g => g.Group_Name == "testers");
        await PostButtonAsync(admin, "administration/security/users/delete-user?UserName=jdoe", null, "Yes, Delete User");
        Assert.Empty(DB.Users_GetUsers("jdoe"));
        using var gone = app.CreateClient();
        var login = await gone.PostAsync("log-in", LicensedWebApplication.PageForm("proget-login-button", "click", ("proget-login-user", "jdoe"), ("proget-login-password", "s3cret!")));
        Assert.NotEqual(HttpStatusCode.Found, login.StatusCode);
    }

    private static async Task<string> GetPageAsync(HttpClient http, string url) => await ReadOkAsync(await http.GetAsync(url), "GET " + url);

    /// <summary>
    /// Clicks the page's button (read from the page, or from a GET of the URL) with the fields given.
    /// </summary>
    private static async Task<string> PostButtonAsync(HttpClient http, string url, string? page, string buttonText, params (string Name, string Value)[] fields)
    {
        page ??= await GetPageAsync(http, url);
        var id = Regex.Match(page, @"<a\b[^>]*\bid=""([^""]+)""[^>]*>(?:<[^>]+>)*" + Regex.Escape(buttonText) + "<").Groups[1].Value;
        Assert.False(id == "", "No button " + buttonText);
        return await ReadOkAsync(await http.PostAsync(url, LicensedWebApplication.PageForm(id, "click", fields)), "POST " + url);
    }

    private static async Task<string> ReadOkAsync(HttpResponseMessage response, string request)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Found, $"{request}: {(int)response.StatusCode} {body}");
        return body;
    }

    /// <summary>
    /// The names of the page's form fields in document order, less the postback fields.
    /// </summary>
    private static List<string> FieldNames(string html) =>
        FieldRegex().Matches(html).Select(m => m.Groups[1].Value).Where(n => !n.StartsWith("__Ah")).ToList();

    [GeneratedRegex(@"<(?:input|select|textarea)\b[^>]*\bname=""([^""]+)""")]
    private static partial Regex FieldRegex();
}
