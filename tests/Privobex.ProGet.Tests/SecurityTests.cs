using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Web.Security;
using Privobex.Extensibility.UserDirectories;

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
        using (var client = app.CreateClient())
        {
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("api/validate-user", new FormUrlEncodedContent([new("userName", "jdoe"), new("password", "s3cret!")]))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("api/validate-user?userName=jdoe&password=wrong")).StatusCode);
        }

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

    [Fact]
    public async Task UsersExportedToAFileAreImportedBack()
    {
        using var admin = await app.SignInAsync();
        await CreateUserAsync("exported", "pw2", "<groups><group>exporters</group></groups>");
        var file = await DownloadExportAsync(admin, "administration/security/users/export");
        Assert.Contains("exporters", file);

        DB.Users_DeleteUser("exported");
        DB.Users_DeleteGroup("exporters");
        await ImportAsync(admin, "administration/security/users/import", file);

        Assert.Equal(["exported"], DB.Users_GetUsersInGroup("exporters").Select(u => u.User_Name));
        using var again = await app.SignInAsync("exported", "pw2");
    }

    [Fact]
    public async Task PrivilegesExportedToAFileAreImportedBack()
    {
        using var admin = await app.SignInAsync();
        var roleId = DB.Security_CreateOrUpdateRole(null, "Exported Task", null, "1,2")!.Value;
        var feed = await CreateFeedWithPackageAsync();
        DB.Security_AddPrivilege(null, "exportees", "G", roleId, feed.Id, null, "D");
        var file = await DownloadExportAsync(admin, "administration/security/privileges/export");
        Assert.Contains("Exported Task", file);

        DB.Security_DeleteRole(roleId);
        await ImportAsync(admin, "administration/security/privileges/import", file);

        var privilege = DB.Security_GetPrivileges().Single(p => p.Principal_Name == "exportees");
        Assert.Equal(("Exported Task", feed.Id, "G", "D"), (privilege.Role_Name, privilege.Feed_Id, privilege.PrincipalType_Code, privilege.PrivilegeType_Code));
        Assert.Equal([1, 2], DB.Security_GetRoleTasks(privilege.Role_Id).Select(t => t.Task_Id).Order());
    }

    [Fact]
    public async Task ViewAndDownloadOnOneFeedLetsTheUserDownloadThereOnly()
    {
        using var admin = await app.SignInAsync();
        var roleId = await CreateRoleAsync(admin, "View & Download Packages", "View Feed", "Download Package");
        var (allowed, other) = (await CreateFeedWithPackageAsync(), await CreateFeedWithPackageAsync());
        await CreateUserAsync("viewer");

        var page = await GetPageAsync(admin, "administration/security/privileges/add?GrantDeny=G");
        var fields = FieldNames(page);
        // Type, user, group, feed or group, tasks.
        await PostButtonAsync(admin, "administration/security/privileges/add?GrantDeny=G", page, "Save Privilege", (fields[0], "U"), (fields[1], "viewer"), (fields[3], allowed.Id.ToString()), (fields[4], "View & Download Packages"));
        var privilege = DB.Security_GetPrivileges().Single(p => p.Principal_Name == "viewer");
        Assert.Equal((roleId, allowed.Id, "U", "G"), (privilege.Role_Id, privilege.Feed_Id, privilege.PrincipalType_Code, privilege.PrivilegeType_Code));
        Assert.Contains("viewer", await GetPageAsync(admin, "administration/security/tasks"));

        using var viewer = await app.SignInAsync("viewer", "pw");
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync(DownloadUrl(allowed))).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await viewer.GetAsync(DownloadUrl(other))).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await viewer.GetAsync("administration/security/users")).StatusCode);
        page = await GetPageAsync(admin, "administration/security/privileges/view-effective");
        fields = FieldNames(page);
        // Type, user, group, feed.
        var effective = await PostButtonAsync(admin, "administration/security/privileges/view-effective", page, "View Privileges", (fields[0], "U"), (fields[1], "viewer"), (fields[3], allowed.Id.ToString()));
        // The two tasks of the role, listed under the enum's names.
        Assert.Equal(2, Regex.Match(effective, @"<ul class=""block-list"">(.*?)</ul>").Groups[1].Value.Split("<li>").Length - 1);

        // The badge's delete button on the tasks page removes the privilege.
        await RemovePrivilegeAsync(admin, privilege.Privilege_Id);
        Assert.DoesNotContain(DB.Security_GetPrivileges(), p => p.Principal_Name == "viewer");
        Assert.NotEqual(HttpStatusCode.OK, (await viewer.GetAsync(DownloadUrl(allowed))).StatusCode);

        await PostButtonAsync(admin, $"administration/security/roles/delete?RoleId={roleId}", null, "Delete Task");
        Assert.DoesNotContain(DB.Security_GetRoles(), r => r.Role_Id == roleId);
    }

    [Fact]
    public async Task GrantOnAFeedGroupReachesItsFeedsAndADenyOnTheFeedOverridesIt()
    {
        var roleId = DB.Security_CreateOrUpdateRole(null, "Download (group test)", null, "1,2")!.Value;
        var (grouped, ungrouped) = (await CreateFeedWithPackageAsync(), await CreateFeedWithPackageAsync());
        var groupId = DB.FeedGroups_CreateOrUpdateGroup("group" + grouped.Name)!.Value;
        DB.Feeds_SetFeedGroup(grouped.Id, groupId);
        FeedCache.Invalidate();
        await CreateUserAsync("member", groupsXml: "<groups><group>devs</group></groups>");
        DB.Security_AddPrivilege(null, "devs", "G", roleId, null, groupId, "G");
        WebSecurity.ClearCache();

        using var member = await app.SignInAsync("member", "pw");
        Assert.Equal(HttpStatusCode.OK, (await member.GetAsync(DownloadUrl(grouped))).StatusCode);
        Assert.NotEqual(HttpStatusCode.OK, (await member.GetAsync(DownloadUrl(ungrouped))).StatusCode);

        DB.Security_AddPrivilege(null, "member", "U", roleId, grouped.Id, null, "D");
        WebSecurity.ClearCache();
        Assert.NotEqual(HttpStatusCode.OK, (await member.GetAsync(DownloadUrl(grouped))).StatusCode);
    }

    [Fact]
    public async Task AnonymousAccessGrantedAndRevoked()
    {
        using var admin = await app.SignInAsync();
        var roleId = DB.Security_CreateOrUpdateRole(null, "Download (anonymous test)", null, "1,2")!.Value;
        var feed = await CreateFeedWithPackageAsync();
        using var anonymous = app.CreateClient();
        Assert.NotEqual(HttpStatusCode.OK, (await anonymous.GetAsync(DownloadUrl(feed))).StatusCode);

        var page = await GetPageAsync(admin, "administration/security/privileges/add?GrantDeny=G");
        var fields = FieldNames(page);
        await PostButtonAsync(admin, "administration/security/privileges/add?GrantDeny=G", page, "Save Privilege", (fields[0], "Anonymous"), (fields[3], feed.Id.ToString()), (fields[4], "Download (anonymous test)"));
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync(DownloadUrl(feed))).StatusCode);

        await RemovePrivilegeAsync(admin, DB.Security_GetPrivileges().Single(p => p.Role_Id == roleId).Privilege_Id);
        Assert.NotEqual(HttpStatusCode.OK, (await anonymous.GetAsync(DownloadUrl(feed))).StatusCode);
    }

    [Fact]
    public async Task ErrorPagesRefuseAnAnonymousRestartOfTheWebApplication()
    {
        // Clicking "Restart Web Application" on the user error pages without signing in.
        using var anonymous = app.CreateClient();
        foreach (var (path, page) in new[] { ("errors/directory", "UserDirectoryErrorPage"), ("errors/user-not-found", "UserNotFoundErrorPage") })
        {
            var restart = await anonymous.GetAsync(path + "?__AhAjax=" + Uri.EscapeDataString($"Privobex.ProGet.WebApplication.Pages.Errors.{page}, proget::RestartWeb"));
            // Refused, the click shows the error page instead of stopping the application.
            Assert.StartsWith("/error?", restart.Headers.Location?.OriginalString);
            Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync(restart.Headers.Location)).StatusCode);
        }
    }

    [Fact]
    public async Task BuiltInDirectoryIsListedAndTestedOnTheUserDirectoriesPages()
    {
        using var admin = await app.SignInAsync();
        Assert.Contains("Built-in User Sign-on is Enabled", await GetPageAsync(admin, "administration/security/manage-directories"));
        var builtIn = DB.UserDirectories_GetDirectories().Single();
        var edit = $"administration/security/directories/edit?UserDirectoryId={builtIn.UserDirectory_Id}";
        var editPage = await GetPageAsync(admin, edit);
        Assert.Contains("Built-In", editPage);
        // The editor tests a search before anything is saved.
        Assert.Contains("The following principals were found", await PostButtonAsync(admin, edit, editPage, "Test", (ServiceTests.IdAfter(editPage, "Test search:"), "Adm")));

        var page = await GetPageAsync(admin, "administration/security/test-user-directories");
        var fields = FieldNames(page);
        // Directory, test type, user name, password.
        var found = await PostButtonAsync(admin, "administration/security/test-user-directories", page, "Test Login", (fields[0], builtIn.UserDirectory_Id.ToString()), (fields[1], "login"), (fields[2], "Admin"), (fields[3], "Admin"));
        Assert.Contains("<code>Admin</code> found", found);
        var failed = await PostButtonAsync(admin, "administration/security/test-user-directories", page, "Test Login", (fields[0], builtIn.UserDirectory_Id.ToString()), (fields[1], "login"), (fields[2], "Admin"), (fields[3], "wrong"));
        Assert.Contains("<code>Admin</code> login failed", failed);
    }

    [Fact]
    public async Task SamlResponseSignedWithTheConfiguredCertificateIsAcceptedAndAnotherKeyRefused()
    {
        using var admin = await app.SignInAsync();
        using var idpKey = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=test idp", idpKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        Assert.Contains("SAML", await GetPageAsync(admin, "administration/security/select-saml-provider"));
        await ConfigureSamlAsync(admin, certificate);

        using var browser = app.CreateClient();
        var accepted = await browser.PostAsync("saml-acs-callback", new FormUrlEncodedContent([new("SAMLResponse", SignedSamlResponse("samluser", idpKey))]));
        Assert.Contains("Authentication was Successful", await ReadOkAsync(accepted, "POST saml-acs-callback"));
        Assert.Equal("Saml User samluser", DB.Users_GetUsers("samluser").Single().Display_Name);

        using var otherKey = RSA.Create(2048);
        var refused = await browser.PostAsync("saml-acs-callback", new FormUrlEncodedContent([new("SAMLResponse", SignedSamlResponse("intruder", otherKey))]));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Empty(DB.Users_GetUsers("intruder"));
    }

    [Fact]
    public async Task SamlUserIsSignedInOnAnEnterpriseLicence()
    {
        using var enterprise = EnterpriseLicence();
        using var admin = await app.SignInAsync();
        using var idpKey = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=test idp", idpKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await ConfigureSamlAsync(admin, certificate);

        using var browser = app.CreateClient();
        var signedIn = await browser.PostAsync("saml-acs-callback", new FormUrlEncodedContent([new("SAMLResponse", SignedSamlResponse("ssouser", idpKey))]));
        Assert.Equal(HttpStatusCode.Found, signedIn.StatusCode);
        Assert.Contains("Saml User ssouser", await GetPageAsync(browser, ""));
    }

    [Fact]
    public async Task LoginOptionsAreSwitchedOnTheirTogglePages()
    {
        using var enterprise = EnterpriseLicence();
        using var admin = await app.SignInAsync();
        using var idpKey = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=test idp", idpKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await ConfigureSamlAsync(admin, certificate);
        Assert.Contains("Windows Server Hosting is Required", await GetPageAsync(admin, "administration/security/toggle-integrated-authentication"));

        await PostButtonAsync(admin, "administration/security/toggle-saml-authentication", null, "Disable");
        Assert.Equal("False", DB.Configuration_GetValue("Web.SAMLAuthenticationEnabled").Value_Text);
        await PostButtonAsync(admin, "administration/security/toggle-saml-authentication", null, "Enable");
        Assert.Equal("True", DB.Configuration_GetValue("Web.SAMLAuthenticationEnabled").Value_Text);

        // With SAML left the only way in, the log-in page sends the browser to the identity provider.
        await PostButtonAsync(admin, "administration/security/toggle-username-password-authentication", null, "Disable");
        Assert.Equal("False", DB.Configuration_GetValue("Web.UsernamePasswordAuthenticationEnabled").Value_Text);
        using (var browser = app.CreateClient())
            Assert.StartsWith("http://idp.invalid/sso", (await browser.PostAsync("log-in", LicensedWebApplication.PageForm("proget-login-button", "click", ("proget-login-user", "Admin"), ("proget-login-password", "Admin")))).Headers.Location?.OriginalString);
        // Without an SSO endpoint the log-in page stays and says why SAML cannot start.
        ProGetConfig.Saml.SSOEndpoint = "";
        using (var browser = app.CreateClient())
            Assert.Contains("There was an error generating", await GetPageAsync(browser, "log-in"));
        ProGetConfig.Saml.SSOEndpoint = "http://idp.invalid/sso";
        await PostButtonAsync(admin, "administration/security/toggle-username-password-authentication", null, "Enable");
        Assert.Equal("True", DB.Configuration_GetValue("Web.UsernamePasswordAuthenticationEnabled").Value_Text);
        using var again = await app.SignInAsync();
    }

    [Fact]
    public async Task DirectoryTypeIsCreatedListedAndTakesOverFromBuiltInSignOn()
    {
        using var enterprise = EnterpriseLicence();
        using var admin = await app.SignInAsync();
        var types = await GetPageAsync(admin, "administration/security/create-new-directory");
        var edit = WebUtility.HtmlDecode(Regex.Match(types, @"href=""/([^""]+)""[^>]*>(?:<[^>]+>)*Test Directory<").Groups[1].Value);
        var page = await GetPageAsync(admin, edit);
        await PostButtonAsync(admin, edit, page, "Save", (FieldNames(page)[0], "elsewhere"));
        var directory = DB.UserDirectories_GetDirectories().Single(d => d.UserDirectory_Name == "elsewhere");
        Assert.IsType<TestUserDirectory>(Factory.CreateUserDirectory(directory));
        Assert.Contains("elsewhere", await GetPageAsync(admin, "administration/security/manage-directories"));
        try
        {
            page = await GetPageAsync(admin, "administration/security/disable-builtin-users");
            var fields = FieldNames(page);
            // The outsider, signed in through the other directory, is given the Administer task.
            await PostButtonAsync(admin, "administration/security/disable-builtin-users", page, "Disable Built-in User Sign-on", (fields[0], TestUserDirectory.UserName), (fields[1], TestUserDirectory.Password));
            Assert.False(DB.UserDirectories_GetDirectories().Single(d => d.UserDirectory_Id == WebSecurity.BuiltInDirectoryId).Enabled_Indicator);
            Assert.Contains(DB.Security_GetPrivileges(), p => p.Principal_Name == TestUserDirectory.UserName && p.Role_Name == "Administer");

            // The browser is now the outsider's, who turns built-in sign-on back on.
            await PostButtonAsync(admin, "administration/security/manage-directories", null, "Enable Built-in User Sign-on");
            Assert.True(DB.UserDirectories_GetDirectories().Single(d => d.UserDirectory_Id == WebSecurity.BuiltInDirectoryId).Enabled_Indicator);
        }
        finally
        {
            DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, true);
            DB.UserDirectories_DeleteDirectory(directory.UserDirectory_Id);
            WebSecurity.ClearCache();
        }
    }

    /// <summary>
    /// Configures SAML on its page from an identity provider's metadata holding the certificate
    /// (saving it turns SAML sign-in on).
    /// </summary>
    private static async Task ConfigureSamlAsync(HttpClient admin, X509Certificate2 certificate)
    {
        var page = await GetPageAsync(admin, "administration/security/external/configure-saml-authentication");
        var fields = FieldNames(page);
        var metadata = $"""<md:EntityDescriptor xmlns:md="urn:oasis:names:tc:SAML:2.0:metadata" xmlns:ds="http://www.w3.org/2000/09/xmldsig#" entityID="test-idp"><md:IDPSSODescriptor><md:KeyDescriptor use="signing"><ds:KeyInfo><ds:X509Data><ds:X509Certificate>{Convert.ToBase64String(certificate.RawData)}</ds:X509Certificate></ds:X509Data></ds:KeyInfo></md:KeyDescriptor><md:SingleSignOnService Binding="urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect" Location="http://idp.invalid/sso"/></md:IDPSSODescriptor></md:EntityDescriptor>""";
        // Issuer, metadata, display name, email and groups attributes.
        await PostButtonAsync(admin, "administration/security/external/configure-saml-authentication", page, "Save", (fields[0], "proget-test"), (fields[1], metadata), (fields[2], ""), (fields[3], ""), (fields[4], ""));
    }

    /// <summary>
    /// A SAML response for the user (display name "Saml User {name}"), base64, signed as an identity
    /// provider signs it: an enveloped signature over the whole response.
    /// </summary>
    private static string SignedSamlResponse(string name, RSA key)
    {
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.LoadXml($"""<samlp:Response xmlns:samlp="urn:oasis:names:tc:SAML:2.0:protocol" xmlns:saml="urn:oasis:names:tc:SAML:2.0:assertion" ID="_r{Guid.NewGuid():N}" Version="2.0"><saml:Issuer>test-idp</saml:Issuer><samlp:Status><samlp:StatusCode Value="urn:oasis:names:tc:SAML:2.0:status:Success"/></samlp:Status><saml:Assertion ID="_a1"><saml:Subject><saml:NameID>{name}</saml:NameID></saml:Subject><saml:AttributeStatement><saml:Attribute Name="DisplayName"><saml:AttributeValue>Saml User {name}</saml:AttributeValue></saml:Attribute></saml:AttributeStatement></saml:Assertion></samlp:Response>""");
        var signed = new SignedXml(xml) { SigningKey = key };
        var reference = new Reference("#" + xml.DocumentElement!.GetAttribute("ID"));
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signed.AddReference(reference);
        signed.ComputeSignature();
        xml.DocumentElement.AppendChild(xml.ImportNode(signed.GetXml(), true));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml.OuterXml));
    }

    /// <summary>
    /// Creates a task (a role) on roles/edit with the tasks whose boxes carry the given labels.
    /// </summary>
    private static async Task<int> CreateRoleAsync(HttpClient admin, string name, params string[] taskLabels)
    {
        var page = await GetPageAsync(admin, "administration/security/privileges/roles/edit");
        var fields = FieldNames(page);
        var boxes = taskLabels.Select(l => (CheckboxName(page, l), "true"));
        await PostButtonAsync(admin, "administration/security/privileges/roles/edit", page, "Create Task", [(fields[0], name), (fields[1], ""), .. boxes]);
        return DB.Security_GetRoles().Single(r => r.Role_Name == name).Role_Id;
    }

    private static async Task<(string Name, int Id)> CreateFeedWithPackageAsync()
    {
        var name = "sec" + Guid.NewGuid().ToString("N")[..8];
        var id = Feed.CreateNewFeed(name, "Universal", new FeedConfig());
        FeedCache.Invalidate();
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var manifest = new StreamWriter(archive.CreateEntry("upack.json").Open()))
            manifest.Write("{\"group\":\"acme\",\"name\":\"tool\",\"version\":\"1.0.0\"}");
        zip.Position = 0;
        using var feed = (UPackFeed)Feed.GetFeed(DB.Feeds_GetFeed(null, name)!);
        await feed.AddPackageAsync(zip);
        return (name, id);
    }

    private static async Task CreateUserAsync(string name, string password = "pw", string? groupsXml = null)
    {
        DB.Users_CreateOrUpdateUser(name, name, null, groupsXml);
        BuiltInUserDirectory.SetPassword(name, password);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The delete button of a principal's badge on the tasks page (an ajax call).
    /// </summary>
    private static async Task RemovePrivilegeAsync(HttpClient admin, int privilegeId)
    {
        var page = await GetPageAsync(admin, "administration/security/tasks");
        var url = Regex.Matches(page, @"onclick=""([^""]*)""").Select(m => Regex.Match(WebUtility.HtmlDecode(m.Groups[1].Value), @"fetch\((""(?:[^""\\]|\\.)*"")")).Where(m => m.Success)
            .Select(m => System.Text.Json.JsonSerializer.Deserialize<string>(m.Groups[1].Value)!).Single(u => u.EndsWith("=" + privilegeId));
        await ReadOkAsync(await admin.PostAsync(url.TrimStart('/'), null), "POST " + url);
    }

    /// <summary>
    /// The file an export page's Download button gives.
    /// </summary>
    private static async Task<string> DownloadExportAsync(HttpClient admin, string url)
    {
        var download = WebUtility.HtmlDecode(Regex.Match(await GetPageAsync(admin, url), @"<a\b[^>]*href=""([^""]+)""[^>]*>Download<").Groups[1].Value);
        return await ReadOkAsync(await admin.GetAsync(download.TrimStart('/')), "GET " + download);
    }

    /// <summary>
    /// Imports the file on an import page (dry run and "delete missing" left unchecked) and runs
    /// the execution the page queues, as the service's dispatcher does.
    /// </summary>
    private static async Task ImportAsync(HttpClient admin, string url, string file)
    {
        var page = await GetPageAsync(admin, url);
        var json = FieldNames(page).Single(n => Regex.IsMatch(page, @"<textarea\b[^>]*\bname=""" + n + @""""));
        var closed = WebUtility.HtmlDecode(await PostButtonAsync(admin, url, page, "Import", (json, file)));
        var executionId = int.Parse(Regex.Match(closed, @"ExecutionId=(\d+)").Groups[1].Value);
        await DB.Executions_BeginExecutionAsync(executionId);
        using var execution = await Service.Executions.ActiveExecution.CreateAsync(DB.Executions_GetExecution(executionId));
        await execution.ExecuteAsync();
    }

    /// <summary>
    /// An Enterprise licence status for one test (tests only), as <see cref="ReplicationTests"/>
    /// sets it (its constructor); disposing it gives the fixture's status back.
    /// </summary>
    private IDisposable EnterpriseLicence() => new ReplicationTests(app);

    private static string DownloadUrl((string Name, int Id) feed) => $"upack/{feed.Name}/download/acme/tool/1.0.0";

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
        Assert.True(response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Found, $"{request}: {(int)response.StatusCode} {body}");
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

/// <summary>
/// A user directory as an extension adds one (the directory pages offer every directory class of
/// the loaded assemblies): one user, who signs in with a password.
/// </summary>
[System.ComponentModel.DisplayName("Test Directory")]
public sealed class TestUserDirectory : Privobex.Extensibility.UserDirectories.UserDirectory
{
    public const string UserName = "outsider";
    public const string Password = "from-elsewhere";

    public override IUserDirectoryUser? TryGetUser(string userName) => userName == UserName ? new BasicUserInfo(UserName, "Out Sider") : null;
    public override IUserDirectoryGroup? TryGetGroup(string groupName) => null;
    public override IUserDirectoryUser? TryGetAndValidateUser(string userName, string password) => password == Password ? this.TryGetUser(userName) : null;
    public override IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm) => UserName.StartsWith(searchTerm, StringComparison.OrdinalIgnoreCase) ? [this.TryGetUser(UserName)!] : [];
    public override IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => [];
    public override IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm) => this.FindUsers(searchTerm);
    public override IEnumerable<IUserDirectoryUser>? GetGroupMembers(string groupName) => [];
}
