using System.Net;
using Privobex.Data;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Software composition analysis, signed in as Admin behind the licence: projects and builds,
/// SBOM import and export, licences, policies on feeds, and /api/sca.
/// </summary>
[Collection("shared configuration")]
public sealed class ScaTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    // --- Projects and builds: create a project, a build and its packages, promote it, resolve an issue ---

    [Fact]
    public async Task ProjectBuildPackagesPromotionAndIssue()
    {
        var http = await app.SignInAsync();

        var form = await FeedsTests.GetFormAsync(http, "projects/edit");
        var saved = await form.PostAsync(http, "Save", (form.IdAfter("Name:"), "my-app"), (form.IdAfter("Description:"), "My application"));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var project = (await DB.Projects_GetProjectsAsync()).Single(p => p.Project_Name == "my-app");
        Assert.Equal("My application", project.Project_Description);
        // The list rows come by ajax; with a project the onboarding text gives way to the table.
        Assert.DoesNotContain("What is Reporting", await http.GetStringAsync("projects"));

        form = await FeedsTests.GetFormAsync(http, $"projects/builds/edit?ProjectId={project.Project_Id}");
        await form.PostAsync(http, "Save", (form.IdAfter("Build number:"), "1.0.0"), (form.IdAfter("Release number:"), "1.0"));
        var build = DB.Projects_GetBuilds(project.Project_Id).Single();
        Assert.Equal(("1.0.0", "1.0", "Build", "A"), (build.Build_Number, build.Release_Number, build.ProjectBuildStage_Name, build.BuildStatus_Code));

        form = await FeedsTests.GetFormAsync(http, $"projects/builds/packages/edit?ProjectBuildId={build.ProjectBuild_Id}");
        await form.PostAsync(http, "Save", (form.IdAfter("Package URLs:"), "pkg:nuget/Newtonsoft.Json@13.0.1\npkg:npm/%40types/node@20.1.0"));
        var info = DB.Projects_GetBuildInfo(build.ProjectBuild_Id)!;
        Assert.Equal(["@types/node 20.1.0", "Newtonsoft.Json 13.0.1"], info.ProjectBuildPackages_Extended.Select(p => (p.PackageGroup_Name is null ? "" : p.PackageGroup_Name + "/") + p.Package_Name + " " + p.Package_Version).Order());
        Assert.Contains("1.0.0", (await FeedsTests.GetFormAsync(http, $"projects2/builds/build?BuildId={build.ProjectBuild_Id}")).Html);

        // A second stage, then the build promoted to it.
        form = await FeedsTests.GetFormAsync(http, "administration/projects/build-stages/edit");
        await form.PostAsync(http, "Save", (form.IdAfter("Stage name:"), "Production"));
        form = await FeedsTests.GetFormAsync(http, $"projects2/builds/promote?ProjectBuildId={build.ProjectBuild_Id}");
        var production = DB.Projects_GetBuildStages().Single(s => s.ProjectBuildStage_Name == "Production");
        await form.PostAsync(http, "Promote Build", (form.IdAfter("Target stage:"), production.ProjectBuildStage_Id.ToString()));
        Assert.Equal("Production", DB.Projects_GetBuild(build.ProjectBuild_Id)!.ProjectBuildStage_Name);

        // A noncompliant package gives an issue, which the resolve page resolves with a comment.
        DB.Projects_SetPackageAnalysis(build.ProjectBuild_Id, info.ProjectBuildPackages_Extended[0].PackageVersion_Id, "N", "licence forbidden");
        var issue = DB.Projects_UpdateIssuesForBuild(build.ProjectBuild_Id).Single();
        form = await FeedsTests.GetFormAsync(http, $"projects/issues/resolve?ProjectId={project.Project_Id}&ProjectBuildId={build.ProjectBuild_Id}&IssueSequence={issue.Issue_Sequence}");
        Assert.Contains("licence forbidden", form.Html);
        await form.PostAsync(http, "Resolve", (form.IdAfter("Comment:"), "accepted"));
        info = DB.Projects_GetBuildInfo(build.ProjectBuild_Id)!;
        Assert.NotNull(info.ProjectIssues_Extended.Single().ResolvedOn_Date);
        Assert.Equal($"Resolved issues (#{issue.Issue_Sequence}): accepted", info.ProjectBuildComments.Single().Comment_Text);

        // A user who may manage feeds but not projects is refused the build and comment pages.
        DB.Users_CreateOrUpdateUser("packager", "packager", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("packager", "packager");
        DB.Security_AddPrivilege(null, "packager", "U", DB.Security_CreateOrUpdateRole(null, "Manage feeds (builds test)", null, "7"), null, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();
        using var packager = await app.SignInAsync("packager", "packager");
        form = await FeedsTests.GetFormAsync(http, $"projects/builds/edit?ProjectBuildId={build.ProjectBuild_Id}");
        Assert.NotEqual(HttpStatusCode.OK, (await form.PostAsync(packager, "Save", (form.IdAfter("Build number:"), "9.9.9"))).StatusCode);
        form = await FeedsTests.GetFormAsync(http, $"projects2/builds/comment?ProjectBuildId={build.ProjectBuild_Id}");
        Assert.NotEqual(HttpStatusCode.OK, (await form.PostAsync(packager, "Save", (form.IdAfter("Comment:"), "by a packager"))).StatusCode);
        await form.PostAsync(http, "Save", (form.IdAfter("Comment:"), "looks fine"));
        Assert.Equal("1.0.0", DB.Projects_GetBuild(build.ProjectBuild_Id)!.Build_Number);
        Assert.Equal(["looks fine", $"Resolved issues (#{issue.Issue_Sequence}): accepted"], DB.Projects_GetBuildInfo(build.ProjectBuild_Id)!.ProjectBuildComments.Select(c => c.Comment_Text).Order());
    }

    // --- Build packages page: each row counts its own package's vulnerabilities ---

    [Fact]
    public async Task BuildPackageRowsCountTheirOwnPackagesVulnerabilities()
    {
        await GiveVulnerabilityDatabaseAsync(new("PGV-TEST-5", "Flaw in row-vuln", null, null, null, DateTime.UtcNow, null, null, [], false),
            new Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage("PGV-TEST-5", "pkg:pypi/row-vuln", ["[1.0,2.0)"]));
        try
        {
            // The import analyses the build: one vulnerable package and one clean one.
            var sbom = """{"bomFormat":"CycloneDX","specVersion":"1.4","version":1,"metadata":{"component":{"type":"application","name":"rows-app","version":"1.0.0"}},"components":[{"type":"library","name":"row-vuln","version":"1.2.0","purl":"pkg:pypi/row-vuln@1.2.0"},{"type":"library","name":"row-clean","version":"1.0.0","purl":"pkg:pypi/row-clean@1.0.0"}]}""";
            Assert.True((await this.KeyClient(sbomUpload: true).PostAsync("api/sca/import", new StringContent(sbom, Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            var build = DB.Projects_GetBuildByProject((await DB.Projects_GetProjectAsync(null, "rows-app"))!.Project_Id, "1.0.0")!;

            var rows = System.Text.Json.JsonSerializer.Deserialize<string[]>(await PackagePagesTests.GetTableRowsAsync(await app.SignInAsync(), $"projects2/packages?BuildId={build.ProjectBuild_Id}", "packages"))!;
            Assert.Equal(["row-clean 0", "row-vuln 1"], rows.Select(r => Regex.Match(r, @">(row-\w+)</a>.*<td[^>]*>(\d+)</td>", RegexOptions.Singleline)).Where(m => m.Success).Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).Order(StringComparer.Ordinal));
        }
        finally
        {
            await GiveVulnerabilityDatabaseAsync(null, null);
        }
    }

    [Fact]
    public async Task BuildVulnerabilitiesSortByTitle()
    {
        // The titles sort the other way round from the package names.
        await GiveVulnerabilityDatabaseAsync(new("PGV-TEST-7", "Zeta flaw", null, null, null, DateTime.UtcNow, null, null, [], false),
            new Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage("PGV-TEST-7", "pkg:pypi/title-a", ["[1.0,2.0)"]),
            (new("PGV-TEST-6", "Alpha flaw", null, null, null, DateTime.UtcNow, null, null, [], false), new("PGV-TEST-6", "pkg:pypi/title-b", ["[1.0,2.0)"])));
        try
        {
            var sbom = """{"bomFormat":"CycloneDX","specVersion":"1.4","version":1,"metadata":{"component":{"type":"application","name":"titles-app","version":"1.0.0"}},"components":[{"type":"library","name":"title-a","version":"1.2.0","purl":"pkg:pypi/title-a@1.2.0"},{"type":"library","name":"title-b","version":"1.2.0","purl":"pkg:pypi/title-b@1.2.0"}]}""";
            Assert.True((await this.KeyClient(sbomUpload: true).PostAsync("api/sca/import", new StringContent(sbom, Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            var build = DB.Projects_GetBuildByProject((await DB.Projects_GetProjectAsync(null, "titles-app"))!.Project_Id, "1.0.0")!;

            using var http = await app.SignInAsync();
            var url = $"projects2/vulnerabilities?BuildId={build.ProjectBuild_Id}";
            var tableId = Regex.Match(await http.GetStringAsync(url), @"<div id=""([^""]+)"" class=""ah-table""").Groups[1].Value;
            var rows = await http.PostAsync(url + "&__AhCallback=" + tableId, LicensedWebApplication.PageForm("", "ahTable", ("__AhEventArgument", """{"skip":0,"take":50,"orderBy":"Name","descending":false}""")));
            Assert.Equal(["PGV-TEST-6", "PGV-TEST-7"], Regex.Matches(await rows.Content.ReadAsStringAsync(), @"PGV-TEST-\d").Select(m => m.Value).Distinct());
        }
        finally
        {
            await GiveVulnerabilityDatabaseAsync(null, null);
        }
    }

    // --- SBOMs: import through the page (JSON) and the API (XML), export lists the same components ---

    [Fact]
    public async Task SbomImportedByPageAndApiAndExportedBack()
    {
        var http = await app.SignInAsync();
        var json = """
            {"bomFormat":"CycloneDX","specVersion":"1.4","version":1,
             "metadata":{"component":{"type":"application","name":"sbom-app","version":"2.0.0"}},
             "components":[{"type":"library","name":"Newtonsoft.Json","version":"13.0.1","purl":"pkg:nuget/Newtonsoft.Json@13.0.1"},
                           {"type":"library","name":"lodash","version":"4.17.21","purl":"pkg:npm/lodash@4.17.21"}]}
            """;
        var form = await FeedsTests.GetFormAsync(http, "projects/import-sbom");
        var imported = await form.PostAsync(http, "Import", (form.IdAfter("SBOM file:"), json));
        Assert.True(imported.StatusCode == HttpStatusCode.OK, await imported.Content.ReadAsStringAsync());
        var project = (await DB.Projects_GetProjectAsync(null, "sbom-app"))!;
        var build = DB.Projects_GetBuildByProject(project.Project_Id, "2.0.0")!;
        Assert.Equal(["Newtonsoft.Json", "lodash"], DB.Projects_GetBuildInfo(build.ProjectBuild_Id)!.ProjectBuildPackages_Extended.Select(p => p.Package_Name).Order(StringComparer.Ordinal));
        Assert.Equal("J", DB.Projects_GetBuildSboms(build.ProjectBuild_Id).Single().Format_Code);

        var api = this.KeyClient(sbomApi: true);
        var xml = """
            <?xml version="1.0" encoding="utf-8"?>
            <bom xmlns="http://cyclonedx.org/schema/bom/1.4" version="1">
              <metadata><component type="application"><name>sbom-app</name><version>2.0.1</version></component></metadata>
              <components><component type="library"><name>lodash</name><version>4.17.21</version><purl>pkg:npm/lodash@4.17.21</purl></component></components>
            </bom>
            """;
        var response = await api.PostAsync("api/sca/import", new StringContent(xml, Encoding.UTF8, "application/xml"));
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        var build2 = DB.Projects_GetBuildByProject(project.Project_Id, "2.0.1")!;
        Assert.Equal("lodash", DB.Projects_GetBuildInfo(build2.ProjectBuild_Id)!.ProjectBuildPackages_Extended.Single().Package_Name);

        var exported = JsonNode.Parse(await api.GetStringAsync("api/sca/export?project=sbom-app&version=2.0.0&format=json"))!;
        Assert.Equal(["pkg:npm/lodash@4.17.21", "pkg:nuget/Newtonsoft.Json@13.0.1"], exported["components"]!.AsArray().Select(c => (string)c!["purl"]!).Order(StringComparer.Ordinal));
        Assert.Equal("sbom-app", (string)exported["metadata"]!["component"]!["name"]!);
    }

    // --- Policies: a feed's policy blocks a forbidden licence, an exception lets the package through ---

    [Fact]
    public async Task FeedPolicyBlocksForbiddenLicenceUntilAnException()
    {
        var http = await app.SignInAsync();
        var (feedName, download) = await PypiPackageWithLicenceAsync("GPL-3.0-only");
        var feedId = DB.Feeds_GetFeed(null, feedName)!.Feed_Id;
        var pypi = MavenPypiTests.BasicClient(app);
        Assert.Equal(HttpStatusCode.OK, (await pypi.GetAsync(download)).StatusCode);

        // The feed blocks noncompliant packages (Manage Feed, Policies & Blocking).
        var form = await FeedsTests.GetFormAsync(http, $"feed/manage/policies/blocking?FeedId={feedId}");
        await form.PostAsync(http, "Save Changes", (form.IdAfter("Feed setting:"), "N"));
        Assert.False((bool)DB.Feeds_GetFeed(feedId, null)!.AllowNoncompliant_Indicator!);

        // The feed's own policy (named as the feed) with GPL-3.0-only noncompliant, through the licence rule page.
        var policyId = DB.Policies_CreateOrUpdatePolicy(feedName, null, null, null)!.Value;
        PolicyMan.InvalidateCache();
        form = await FeedsTests.GetFormAsync(http, $"policies/edit-policy/license?PolicyId={policyId}&FeedId={feedId}");
        await form.PostAsync(http, "Save", (form.IdAfter("Noncompliant licenses:"), "GPL-3.0-only"));
        Assert.Equal("N", DB.Policies_GetAllPolicyData().PolicyLicenseRules.Single(r => r.Policy_Id == policyId).Rule_Code);

        var blocked = await pypi.GetAsync(download);
        Assert.Equal(HttpStatusCode.BadRequest, blocked.StatusCode);
        Assert.Contains("GPL-3.0-only", await blocked.Content.ReadAsStringAsync());
        // The package page shows the result and the licence found.
        var packagePage = (await FeedsTests.GetFormAsync(http, $"feeds/{feedName}/acme-tool/1.2.0")).Html;
        Assert.Contains("Package is Noncompliant", packagePage);
        Assert.Contains("GPL-3.0-only", packagePage);
        Assert.Contains("acme-tool", (await FeedsTests.GetFormAsync(http, "sca/compliance-report")).Html);
        Assert.Equal("N", DB.FeedPackageVersions_GetAnalysis(feedId, Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended.EnumerateRows(feedId, "pypi").Single().PackageVersion_Id)!.Result_Code);

        // An exception for the package's licence rules, through the exception page.
        form = await FeedsTests.GetFormAsync(http, $"policies/edit-policy/exception?PolicyId={policyId}&PolicyIds={policyId}&FeedId={feedId}");
        await form.PostAsync(http, "Save", (form.IdAfter("Package name"), "acme-tool"), (CheckboxOf(form, "License Rules"), "on"));
        var exception = Assert.Single(DB.Policies_GetAllPolicyData().PolicyExceptions, e => e.Policy_Id == policyId).PolicyException_Configuration.Value!;
        Assert.Equal(("acme-tool", PolicyRuleExemptions.Licenses), (exception.PackageNameFilter, exception.Exemptions));
        Assert.Equal(HttpStatusCode.OK, (await pypi.GetAsync(download)).StatusCode);
    }

    [Fact]
    public async Task LicenceRuleOfAPolicyOnAnotherFeedDoesNotBlock()
    {
        var (feedName, download) = await PypiPackageWithLicenceAsync("AGPL-3.0-only");
        DB.Feeds_SetFeedProperty(DB.Feeds_GetFeed(null, feedName)!.Feed_Id, allowNoncompliant: YNIndicator.No);
        FeedCache.Invalidate();
        var (otherFeed, _) = await PypiPackageWithLicenceAsync("AGPL-3.0-only");
        var policyId = DB.Policies_CreateOrUpdatePolicy(otherFeed, null, null, null)!.Value;
        var licenseId = DB.Licenses_GetLicense(null, "AGPL-3.0-only")!.License_Id;
        DB.Policies_UpdatePolicyLicenseRules(policyId, new[] { new Privobex.ProGet.Data.TableTypes.PolicyLicenseRuleEntry { License_Id = licenseId, Rule_Code = "N" } });
        PolicyMan.InvalidateCache();

        var pypi = MavenPypiTests.BasicClient(app);
        Assert.Equal(HttpStatusCode.OK, (await pypi.GetAsync(download)).StatusCode);
    }

    [Fact]
    public async Task SharedPolicyIsCreatedOnlyWhereTheUserManagesPolicies()
    {
        var feedName = "sca" + Guid.NewGuid().ToString("N")[..8];
        var feedId = Feed.CreateNewFeed(feedName, FeedTypeInfo.Infos[FeedType.Pypi].DomainTypeName, new FeedConfig());
        FeedCache.Invalidate();
        DB.Users_CreateOrUpdateUser("feed-policies", "feed-policies", null, "<groups></groups>");
        Privobex.ProGet.Extensions.UserDirectories.BuiltInUserDirectory.SetPassword("feed-policies", "pw");
        DB.Security_AddPrivilege(null, "feed-policies", "U", DB.Security_CreateOrUpdateRole(null, "Policies of " + feedName, null, "19"), feedId, null, "G");
        WebApplication.Security.WebUserContext.ClearCache();
        using var admin = await app.SignInAsync();
        using var user = await app.SignInAsync("feed-policies", "pw");

        // Not as a shared policy of every feed, as the policy list opens the page.
        var form = await FeedsTests.GetFormAsync(admin, "administration/policies/new");
        var refused = await form.PostAsync(user, "Create Policy", (form.IdAfter("Policy name:"), "not-shared"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        PolicyMan.InvalidateCache();
        Assert.DoesNotContain(PolicyMan.AllPolicies, p => p.Name == "not-shared");

        // But from the user's feed, as its rule scope page opens it.
        form = await FeedsTests.GetFormAsync(user, $"administration/policies/new?FeedId={feedId}");
        Assert.Equal(HttpStatusCode.OK, (await form.PostAsync(user, "Create Policy", (form.IdAfter("Policy name:"), "shared-from-feed"))).StatusCode);
        PolicyMan.InvalidateCache();
        Assert.Contains(PolicyMan.AllPolicies, p => p.Name == "shared-from-feed");
    }

    // --- Licences: /api/licenses and the licence pages ---

    [Fact]
    public async Task LicencesAddedThroughApiAndPagesAndListed()
    {
        var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        var added = await api.PostAsync("api/licenses/add", new StringContent("""{"code":"Zlib","title":"zlib License","urls":["opensource.org/licenses/Zlib"]}""", Encoding.UTF8, "application/json"));
        Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync());
        var license = DB.Licenses_GetLicense(null, "Zlib")!;

        // A second SPDX id for it through /licenses/add-spdx, as the package page links to it.
        var http = await app.SignInAsync();
        var feedId = Feed.CreateNewFeed("lic-feed", FeedTypeInfo.Infos[FeedType.Pypi].DomainTypeName, new FeedConfig());
        var form = await FeedsTests.GetFormAsync(http, $"licenses/add-spdx?FeedId={feedId}&Purl=pkg:pypi/zz@1.0&Spdx=Zlib-Acknowledgement");
        await form.PostAsync(http, "Add to License", (form.IdAfter("Add to license:"), license.License_Id.ToString()));
        var all = DB.Licenses_GetAllLicenseData();
        Assert.Equal(["Zlib", "Zlib-Acknowledgement"], all.LicenseSpdxIds.Where(l => l.License_Id == license.License_Id).Select(l => l.SpdxId_Text).Order(StringComparer.Ordinal));
        Assert.Equal("opensource.org/licenses/Zlib", all.LicenseUrls.Single(u => u.License_Id == license.License_Id).License_Url);

        var list = JsonNode.Parse(await api.GetStringAsync("api/licenses/list"))!.AsArray();
        Assert.Contains(list, l => (string?)l!["code"] == "Zlib");
        Assert.Contains("Zlib", (await FeedsTests.GetFormAsync(http, $"licenses/edit-license?LicenseId={license.License_Id}")).Html);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("licenses")).StatusCode);
        // In bulk edit a row's checkbox carries the table's name, so the selected rows are posted.
        var types = await http.GetStringAsync("licenses/types?BulkEdit=true");
        var table = Regex.Match(types, "<div [^>]*class=\"ah-table[^>]* name=\"([^\"]+)\"").Groups[1].Value;
        Assert.Matches($"<input [^>]*type=\"checkbox\" name=\"{table}\" value=\"{license.License_Id}\"", types);

        var deleted = await api.PostAsync($"api/licenses/delete?id={license.License_Id}", null);
        Assert.True(deleted.IsSuccessStatusCode, await deleted.Content.ReadAsStringAsync());
        Assert.Null(DB.Licenses_GetLicense(null, "Zlib"));
    }

    // --- /api/sca with an API key ---

    [Fact]
    public async Task ScaApiCreatesAndListsProjectsForAKeyThatMayUseIt()
    {
        var sca = this.KeyClient(sbomApi: true);
        var created = await sca.PostAsync("api/sca/projects", new StringContent("""{"name":"api-app","description":"made by the API"}""", Encoding.UTF8, "application/json"));
        Assert.True(created.IsSuccessStatusCode, await created.Content.ReadAsStringAsync());
        Assert.Equal("made by the API", (await DB.Projects_GetProjectAsync(null, "api-app"))!.Project_Description);
        Assert.Equal("api-app", (string?)JsonNode.Parse(await sca.GetStringAsync("api/sca/projects?name=api-app"))!["name"]);
        Assert.Equal("[]", await sca.GetStringAsync("api/sca/builds?project=api-app"));

        // A key with no SBOM rights may not see the project.
        var other = this.KeyClient();
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync("api/sca/projects?name=api-app")).StatusCode);
    }

    // --- /api/sca releases (the older API's name for builds): create, list, get, its SBOM, analysis ---

    [Fact]
    public async Task OlderApiReleaseIsCreatedListedAnalyzedAndItsSbomExported()
    {
        var sca = this.KeyClient(sbomApi: true, sbomUpload: true);
        Assert.True((await sca.PostAsync("api/sca/projects", new StringContent("""{"name":"rel-app"}""", Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
        var created = await sca.PostAsync("api/sca/releases", new StringContent("""{"project":"rel-app","version":"3.0.0","url":"https://ci.invalid/3","active":true}""", Encoding.UTF8, "application/json"));
        Assert.True(created.StatusCode == HttpStatusCode.Created, await created.Content.ReadAsStringAsync());
        Assert.Equal("3.0.0", (string?)JsonNode.Parse(await created.Content.ReadAsStringAsync())!["version"]);

        var listed = Assert.Single(JsonNode.Parse(await sca.GetStringAsync("api/sca/releases?project=rel-app"))!.AsArray())!;
        Assert.Equal(("3.0.0", true, "https://ci.invalid/3"), ((string?)listed["version"], (bool)listed["active"]!, (string?)listed["url"]));

        // Its SBOM, imported for the same project and version.
        var sbom = """{"bomFormat":"CycloneDX","specVersion":"1.4","version":1,"metadata":{"component":{"type":"application","name":"rel-app","version":"3.0.0"}},"components":[{"type":"library","name":"left-pad","version":"1.3.0","purl":"pkg:npm/left-pad@1.3.0"}]}""";
        var imported = await sca.PostAsync("api/sca/import", new StringContent(sbom, Encoding.UTF8, "application/json"));
        Assert.True(imported.IsSuccessStatusCode, await imported.Content.ReadAsStringAsync());
        var release = JsonNode.Parse(await sca.GetStringAsync("api/sca/releases?project=rel-app&version=3.0.0"))!;
        Assert.Equal("pkg:npm/left-pad@1.3.0", (string?)Assert.Single(release["packages"]!.AsArray())!["purl"]);

        var analyzed = await sca.PostAsync("api/sca/analyze-release?project=rel-app&version=3.0.0", null);
        Assert.True(analyzed.IsSuccessStatusCode, await analyzed.Content.ReadAsStringAsync());
        var project = (await DB.Projects_GetProjectAsync(null, "rel-app"))!;
        Assert.NotNull(DB.Projects_GetBuildByProject(project.Project_Id, "3.0.0")!.LastAnalyzed_Date);

        var exported = JsonNode.Parse(await sca.GetStringAsync("api/sca/export?project=rel-app&version=3.0.0&format=json"))!;
        Assert.Equal("pkg:npm/left-pad@1.3.0", (string?)Assert.Single(exported["components"]!.AsArray())!["purl"]);
    }

    [Fact]
    public async Task OlderApiReleaseOfAnUnknownProjectOrWithoutOneIsRefused()
    {
        var sca = this.KeyClient(sbomApi: true);
        var unknown = await sca.PostAsync("api/sca/releases", new StringContent("""{"project":"no-such-app","version":"1.0"}""", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("Invalid project name.", await unknown.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, (await sca.GetAsync("api/sca/releases")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await sca.GetAsync("api/sca/releases?project=no-such-app")).StatusCode);
    }

    // --- Vulnerabilities: a database file made with the LilDb writer, downloaded by its task from a 127.0.0.1 listener ---

    [Fact]
    public async Task VulnerabilityDatabaseDownloadedByItsTaskShowsOnThePackagePage()
    {
        var file = Path.GetTempFileName();
        WriteVulnerabilityDatabase(file, new("PGV-TEST-1", "Remote code execution in acme-tool", "details", "CVE-2026-0001", DateTime.UtcNow, DateTime.UtcNow, null, null, [], false),
            new Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage("PGV-TEST-1", "pkg:pypi/acme-tool", ["[1.0,2.0)"]));
        var port = LicensedWebApplication.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/pgdb/" } };
        listener.Start();
        _ = Task.Run(async () => { while (true) { var c = await listener.GetContextAsync(); await c.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file)); c.Response.Close(); } });
        ProGetConfig.ServiceUrls.VulnerabilitiesDatafileUrl = $"http://127.0.0.1:{port}/pgdb/pgvd.ah";
        try
        {
            var feedName = "vuln" + Guid.NewGuid().ToString("N")[..8];
            Feed.CreateNewFeed(feedName, FeedTypeInfo.Infos[FeedType.Pypi].DomainTypeName, new FeedConfig { FeedFeatures = FeedFeatures.VulnerabilityScanning });
            FeedCache.Invalidate();
            using var pypi = MavenPypiTests.BasicClient(app);
            await MavenPypiTests.TwineUploadAsync(pypi, $"pypi/{feedName}/legacy/", "acme_tool-1.2.0-py3-none-any.whl", MavenPypiTests.Wheel("Acme_Tool", "1.2.0"), "bdist_wheel");

            // The VulnerabilityDownloader task, started from its page as a browser does and run by the service.
            var http = await app.SignInAsync();
            var (_, log) = await ServiceTests.RunScheduledTaskAsync(http, (await ServiceTests.ScheduledTaskAsync("VulnerabilityDownloader")).ScheduledTask_Id);
            Assert.Contains("Vulnerabilities datafile update complete.", log);
            var page = (await FeedsTests.GetFormAsync(http, $"feeds/{feedName}/acme-tool/1.2.0/vulnerabilities")).Html;
            Assert.Contains("PGV-TEST-1", page);
        }
        finally
        {
            File.Delete(file);
            // Later tests in this process find an empty database.
            await GiveVulnerabilityDatabaseAsync(null, null);
        }
    }

    [Fact]
    public async Task VulnerabilityInAnAssessmentTypeThePolicyForbidsBlocks()
    {
        // A 9.8 CVSS vulnerability of acme-tool 1.x; "Critical" takes scores from 7 up, and the feed's policy forbids it.
        await GiveVulnerabilityDatabaseAsync(new("PGV-TEST-2", "Critical flaw", null, null, null, DateTime.UtcNow, null, "CVSS:3.1/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:H/A:H", [], false),
            new Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage("PGV-TEST-2", "pkg:pypi/acme-tool", ["[1.0,2.0)"]));
        try
        {
            var feedName = "vsev" + Guid.NewGuid().ToString("N")[..8];
            var feedId = Feed.CreateNewFeed(feedName, FeedTypeInfo.Infos[FeedType.Pypi].DomainTypeName, new FeedConfig { FeedFeatures = FeedFeatures.VulnerabilityScanning });
            DB.Feeds_SetFeedProperty(feedId, allowNoncompliant: YNIndicator.No);
            FeedCache.Invalidate();
            using var pypi = MavenPypiTests.BasicClient(app);
            await MavenPypiTests.TwineUploadAsync(pypi, $"pypi/{feedName}/legacy/", "acme_tool-1.2.0-py3-none-any.whl", MavenPypiTests.Wheel("Acme_Tool", "1.2.0"), "bdist_wheel");
            var download = await DownloadPathAsync(pypi, feedName);

            var typeId = DB.PgvdAssessmentTypes_CreateOrUpdateAssessmentType("Critical", null, "C", null, "7-10", YNIndicator.Yes, null, null)!.Value;
            Privobex.ProGet.Vulnerabilities.VulnerabilityMan.InvalidateCachedAssessmentTypes();
            var policyId = DB.Policies_CreateOrUpdatePolicy(feedName, null, null, null)!.Value;
            DB.Policies_UpdatePolicyAssessmentRules(policyId, new[] { new Privobex.ProGet.Data.TableTypes.PolicyAssessmentRuleEntry { AssessmentType_Id = typeId, Rule_Code = "N" } });
            PolicyMan.InvalidateCache();

            var blocked = await pypi.GetAsync(download);
            Assert.Equal(HttpStatusCode.BadRequest, blocked.StatusCode);
            Assert.Contains("PGV-TEST-2", await blocked.Content.ReadAsStringAsync());
        }
        finally
        {
            await GiveVulnerabilityDatabaseAsync(null, null);
        }
    }

    // --- Container images: a pushed image's layer is scanned, and the API audits its packages ---

    [Fact]
    public async Task ContainerImageAuditListsTheScannedPackagesAndTheirVulnerabilities()
    {
        await GiveVulnerabilityDatabaseAsync(new("PGV-TEST-3", "Overflow in musl", null, "CVE-2026-0003", DateTime.UtcNow, DateTime.UtcNow, null, null, [], false),
            new Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage("PGV-TEST-3", "pkg:apk/musl", ["[1.0,2.0)"]));
        try
        {
            var feed = "img" + Guid.NewGuid().ToString("N")[..8];
            Feed.CreateNewFeed(feed, "Docker", new Privobex.ProGet.Feeds.Docker.DockerFeedConfig { EnableLayerScanning = true });
            FeedCache.Invalidate();
            using var registry = MavenPypiTests.BasicClient(app);
            var (layer, config) = await PushApkLayerAsync(registry, $"{feed}/app");
            var digest = await DockerHelmTests.PutManifestAsync(registry, $"{feed}/app", "1.0", DockerHelmTests.DockerManifestType,
                DockerHelmTests.Manifest(DockerHelmTests.DockerManifestType, "application/vnd.docker.container.image.v1+json", config, "application/vnd.docker.image.rootfs.diff.tar.gzip", layer));

            var api = app.CreateClient();
            api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
            var audit = JsonNode.Parse(await api.GetStringAsync($"api/containers/images/audit?feed={feed}&tagOrDigest=app:1.0"))!;
            Assert.Equal((digest, "1.0"), ((string?)audit["digest"], (string?)Assert.Single(audit["tags"]!.AsArray())));
            Assert.Equal(["pkg:apk/musl@1.2.3-r0?arch=x86_64", "pkg:apk/zlib@1.3.1-r0?arch=x86_64"], audit["packages"]!.AsArray().Select(p => (string)p!));
            var vulnerability = Assert.Single(audit["vulnerabilities"]!.AsArray())!;
            Assert.Equal(("PGV-TEST-3", 0), ((string?)vulnerability["id"], (int)Assert.Single(vulnerability["affectedPackages"]!.AsArray())!));

            // The same image by its digest; a tag the repository lacks is refused.
            Assert.Equal(digest, (string?)JsonNode.Parse(await api.GetStringAsync($"api/containers/images/audit?feed={feed}&tagOrDigest={digest}"))!["digest"]);
            var missing = await api.GetAsync($"api/containers/images/audit?feed={feed}&tagOrDigest=app:2.0");
            Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
            Assert.Contains("Tag not found.", await missing.Content.ReadAsStringAsync());
        }
        finally
        {
            await GiveVulnerabilityDatabaseAsync(null, null);
        }
    }

    [Fact]
    public async Task MultiPlatformImageAuditListsItsPlatformsOrAuditsTheOneAsked()
    {
        var feed = "img" + Guid.NewGuid().ToString("N")[..8];
        Feed.CreateNewFeed(feed, "Docker", new Privobex.ProGet.Feeds.Docker.DockerFeedConfig { EnableLayerScanning = true });
        FeedCache.Invalidate();
        using var registry = MavenPypiTests.BasicClient(app);
        var (layer, config) = await PushApkLayerAsync(registry, $"{feed}/app");
        var manifest = DockerHelmTests.Manifest(DockerHelmTests.OciManifestType, "application/vnd.oci.image.config.v1+json", config, "application/vnd.oci.image.layer.v1.tar+gzip", layer);
        var image = await DockerHelmTests.PutManifestAsync(registry, $"{feed}/app", "amd64", DockerHelmTests.OciManifestType, manifest);
        var index = Encoding.UTF8.GetBytes($$$"""{"schemaVersion":2,"mediaType":"{{{DockerHelmTests.OciIndexType}}}","manifests":[{"mediaType":"{{{DockerHelmTests.OciManifestType}}}","size":{{{manifest.Length}}},"digest":"{{{image}}}","platform":{"architecture":"amd64","os":"linux"}}]}""");
        var indexDigest = await DockerHelmTests.PutManifestAsync(registry, $"{feed}/app", "multi", DockerHelmTests.OciIndexType, index);

        // Without an architecture: the index, its platforms, and the packages of its only platform.
        var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        var audit = JsonNode.Parse(await api.GetStringAsync($"api/containers/images/audit?feed={feed}&tagOrDigest=app:multi"))!;
        Assert.Equal(indexDigest, (string?)audit["digest"]);
        var platform = Assert.Single(audit["manifestList"]!.AsArray())!;
        Assert.Equal((image, "amd64"), ((string?)platform["digest"], (string?)platform["architecture"]));
        Assert.Equal(2, audit["packages"]!.AsArray().Count);

        // With one: that platform's image; a platform the index lacks is not found.
        Assert.Equal(image, (string?)JsonNode.Parse(await api.GetStringAsync($"api/containers/images/audit?feed={feed}&tagOrDigest=app:multi&arch=AMD64"))!["digest"]);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync($"api/containers/images/audit?feed={feed}&tagOrDigest=app:multi&arch=arm64")).StatusCode);
    }

    /// <summary>
    /// Pushes an image layer holding an Alpine package database (musl, zlib) and an image config.
    /// The layer is the repository's own: the scan records a layer's packages on the first blob of
    /// its digest, which another feed's image may hold.
    /// </summary>
    private static async Task<(byte[] Layer, byte[] Config)> PushApkLayerAsync(HttpClient registry, string repository)
    {
        var layer = DockerHelmTests.Tgz(("lib/apk/db/installed", "P:musl\nV:1.2.3-r0\nA:x86_64\n\nP:zlib\nV:1.3.1-r0\nA:x86_64\n\n"), ("etc/hostname", repository));
        var config = DockerHelmTests.Config("linux");
        await DockerHelmTests.PushBlobMonolithicAsync(registry, repository, layer);
        await DockerHelmTests.PushBlobMonolithicAsync(registry, repository, config);
        return (layer, config);
    }

    // --- The ComplianceAnalyzer scheduled job, run by the service, analyses the builds ---

    [Fact]
    public async Task ComplianceAnalyzerJobRecordsTheBuildsResultAndOpensIssues()
    {
        // sched-tool's licence is noncompliant under the Global policy (taken away at the end).
        await PypiPackageWithLicenceAsync("SSPL-1.0", "sched-tool");
        var globalId = DB.Policies_CreateOrUpdatePolicy("Global", null, null, null)!.Value;
        try
        {
            DB.Policies_UpdatePolicyLicenseRules(globalId, new[] { new Privobex.ProGet.Data.TableTypes.PolicyLicenseRuleEntry { License_Id = DB.Licenses_GetLicense(null, "SSPL-1.0")!.License_Id, Rule_Code = "N" } });
            PolicyMan.InvalidateCache();

            // Two builds of sched-tool: 1.0.0 in a stage whose builds get issues, 1.0.1 left in "Build", whose builds get none.
            foreach (var version in new[] { "1.0.0", "1.0.1" })
            {
                var sbom = $$$"""{"bomFormat":"CycloneDX","specVersion":"1.4","version":1,"metadata":{"component":{"type":"application","name":"sched-app","version":"{{{version}}}"}},"components":[{"type":"library","name":"sched-tool","version":"1.2.0","purl":"pkg:pypi/sched-tool@1.2.0"}]}""";
                Assert.True((await this.KeyClient(sbomUpload: true).PostAsync("api/sca/import", new StringContent(sbom, Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            }
            DB.Projects_CreateOrUpdateBuildStage("Gate", Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.ProGet.Projects.BuildStageConfiguration { CreateIssues = true }));
            var project = (await DB.Projects_GetProjectAsync(null, "sched-app"))!;
            var build = DB.Projects_GetBuildByProject(project.Project_Id, "1.0.0")!;
            DB.Projects_PromoteBuild(build.ProjectBuild_Id, "Gate");
            // The import analysed it already, without issues.
            Assert.Empty(DB.Projects_GetBuildInfo(build.ProjectBuild_Id)!.ProjectIssues_Extended);

            // The job's run started as /administration/scheduled-tasks/start does, then run by the service.
            var http = await app.SignInAsync();
            await ServiceTests.RunServiceAsync(async () => (await DB.ScheduledTasks_GetScheduledTasksAsync()).Any(t => t.ScheduledTaskType_Code == "PackageAnalyzer"), "Scheduled Job Dispatch");
            var task = (await DB.ScheduledTasks_GetScheduledTasksAsync()).Single(t => t.ScheduledTaskType_Code == "PackageAnalyzer");
            var start = "administration/scheduled-tasks/start?ScheduledTaskId=" + task.ScheduledTask_Id;
            var started = await http.PostAsync(start, LicensedWebApplication.PageForm(ServiceTests.ButtonId(await ServiceTests.GetPageAsync(http, start), "Yes, Run Task"), "click"));
            var executionId = int.Parse(Regex.Match(await started.Content.ReadAsStringAsync(), @"ExecutionId=(\d+)").Groups[1].Value);
            await ServiceTests.RunServiceAsync(async () => (await DB.Executions_GetExecutionAsync(executionId)).ExecutionRunState_Code == "C", "Execution Dispatch");
            Assert.Equal("S", (await DB.Executions_GetExecutionAsync(executionId)).ExecutionStatus_Code);

            var info = DB.Projects_GetBuildInfo(build.ProjectBuild_Id)!;
            Assert.Equal("N", info.ProjectBuilds_Extended.LastAnalyzed_Result_Code);
            Assert.True(info.ProjectBuilds_Extended.LastAnalyzed_Date > build.LastAnalyzed_Date);
            var package = Assert.Single(info.ProjectBuildPackages_Extended);
            Assert.Equal("N", package.Result_Code);
            Assert.Contains("SSPL-1.0", package.Detail_Text);
            Assert.Equal(package.PackageVersion_Id, Assert.Single(info.ProjectIssues_Extended).PackageVersion_Id);
            var other = DB.Projects_GetBuildInfo(DB.Projects_GetBuildByProject(project.Project_Id, "1.0.1")!.ProjectBuild_Id)!;
            Assert.Equal("N", other.ProjectBuilds_Extended.LastAnalyzed_Result_Code);
            Assert.Empty(other.ProjectIssues_Extended);
        }
        finally
        {
            DB.Policies_DeletePolicy(globalId);
            PolicyMan.InvalidateCache();
        }
    }

    // --- /packages/reanalyze: the package's analysis redone, with its log ---

    [Fact]
    public async Task ReanalyzePageRedoesThePackagesAnalysisAndShowsItsLog()
    {
        var (feedName, _) = await PypiPackageWithLicenceAsync("EUPL-1.2", "reanalyze-tool");
        var feedId = DB.Feeds_GetFeed(null, feedName)!.Feed_Id;
        var policyId = DB.Policies_CreateOrUpdatePolicy(feedName, null, null, null)!.Value;
        DB.Policies_UpdatePolicyLicenseRules(policyId, new[] { new Privobex.ProGet.Data.TableTypes.PolicyLicenseRuleEntry { License_Id = DB.Licenses_GetLicense(null, "EUPL-1.2")!.License_Id, Rule_Code = "N" } });

        // The page's log comes by its script's partial render, as a browser asks for it.
        var http = await app.SignInAsync();
        var log = await PackagePagesTests.GetPartialContentAsync(http, $"packages/reanalyze?FeedId={feedId}&PackageName=reanalyze-tool&Version=1.2.0");
        Assert.Contains("Found 1 licenses: EUPL-1.2", log);
        var packageVersionId = Privobex.ProGet.Data.Tables.FeedPackageVersions_Extended.EnumerateRows(feedId, "pypi").Single().PackageVersion_Id;
        var analysis = DB.FeedPackageVersions_GetAnalysis(feedId, packageVersionId)!;
        Assert.Equal("N", analysis.Result_Code);
        Assert.Contains("EUPL-1.2", analysis.Detail_Text);
    }

    // --- The new-vulnerability and noncompliant-package notifiers, raised when a package is added ---

    [Fact]
    public async Task AddedVulnerablePackageRaisesTheNewVulnerabilityAndNoncompliantNotifiers()
    {
        await GiveVulnerabilityDatabaseAsync(new("PGV-TEST-4", "Critical flaw in notify-tool", null, null, null, DateTime.UtcNow, null, "CVSS:3.1/AV:N/AC:L/PR:N/UI:N/S:U/C:H/I:H/A:H", [], false),
            new Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage("PGV-TEST-4", "pkg:pypi/notify-tool", ["[1.0,2.0)"]));
        var port = LicensedWebApplication.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/hook/" } };
        listener.Start();
        var received = new System.Collections.Concurrent.ConcurrentQueue<string>();
        _ = Task.Run(async () => { while (true) received.Enqueue(await ServiceTests.ReceiveOneAsync(listener)); });
        try
        {
            // A feed whose policy forbids critical vulnerabilities, with both notifiers on it.
            var feedName = "ntf" + Guid.NewGuid().ToString("N")[..8];
            var feedId = Feed.CreateNewFeed(feedName, FeedTypeInfo.Infos[FeedType.Pypi].DomainTypeName, new FeedConfig { FeedFeatures = FeedFeatures.VulnerabilityScanning });
            FeedCache.Invalidate();
            var typeId = DB.PgvdAssessmentTypes_CreateOrUpdateAssessmentType("Critical", null, "C", null, "7-10", YNIndicator.Yes, null, null)!.Value;
            Privobex.ProGet.Vulnerabilities.VulnerabilityMan.InvalidateCachedAssessmentTypes();
            var policyId = DB.Policies_CreateOrUpdatePolicy(feedName, null, null, null)!.Value;
            DB.Policies_UpdatePolicyAssessmentRules(policyId, new[] { new Privobex.ProGet.Data.TableTypes.PolicyAssessmentRuleEntry { AssessmentType_Id = typeId, Rule_Code = "N" } });
            PolicyMan.InvalidateCache();
            var vulnerabilityNotifier = DB.Notifiers_CreateOrUpdateNotifier(Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.ProGet.Notifiers.NewVulnerabilityNotifier { WebhookUrl = $"http://127.0.0.1:{port}/hook/", WebhookMethod = "POST" }), feedId, YNIndicator.Yes)!.Value;
            var noncompliantNotifier = DB.Notifiers_CreateOrUpdateNotifier(Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(new Privobex.ProGet.Notifiers.NonCompliantPackageNotifier { WebhookUrl = $"http://127.0.0.1:{port}/hook/", WebhookMethod = "POST" }), feedId, YNIndicator.Yes)!.Value;
            Privobex.ProGet.Notifiers.NotifierMan.InvalidateCache();
            // Dispatches written before (by notifiers of other tests cached under the same ids) are left out.
            var before = (await DB.Notifiers_GetDispatchesAsync(null)).Select(d => d.NotifierDispatch_Id).DefaultIfEmpty().Max();

            using var pypi = MavenPypiTests.BasicClient(app);
            await MavenPypiTests.TwineUploadAsync(pypi, $"pypi/{feedName}/legacy/", "notify_tool-1.2.0-py3-none-any.whl", MavenPypiTests.Wheel("notify_tool", "1.2.0"), "bdist_wheel");

            // The noncompliant one may come twice: from the analysis (newly noncompliant) and from the added package's event.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            List<Privobex.ProGet.Data.Tables.NotifierDispatches> dispatches;
            while (!((dispatches = (await DB.Notifiers_GetDispatchesAsync(null)).Where(d => d.NotifierDispatch_Id > before && (d.Notifier_Id == vulnerabilityNotifier || d.Notifier_Id == noncompliantNotifier)).ToList()).Any(d => d.Notifier_Id == noncompliantNotifier)
                && dispatches.Any(d => d.Notifier_Id == vulnerabilityNotifier)) && DateTime.UtcNow < deadline)
                await Task.Delay(200);
            Assert.Single(dispatches, d => d.Notifier_Id == vulnerabilityNotifier);
            Assert.Contains(dispatches, d => d.Notifier_Id == noncompliantNotifier);
            Assert.All(dispatches, d => Assert.Equal("S", d.Result_Code));
            Assert.All(received, body => Assert.Contains("notify-tool", body));
        }
        finally
        {
            await GiveVulnerabilityDatabaseAsync(null, null);
        }
    }

    /// <summary>
    /// Writes the vulnerability database with Privobex.LilDb's writer where the downloader leaves it and has it taken in.
    /// </summary>
    private static async Task GiveVulnerabilityDatabaseAsync(Privobex.ProGet.Vulnerabilities.LilDbVulnerability? vulnerability, Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage? package, params (Privobex.ProGet.Vulnerabilities.LilDbVulnerability, Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage)[] more)
    {
        WriteVulnerabilityDatabase(Privobex.ProGet.Vulnerabilities.VulnerabilityDbMan.DownloadedDatabasePath + ".tmp", vulnerability, package, more);
        await Privobex.ProGet.Vulnerabilities.VulnerabilityDbMan.UpdateWithRetryAsync(CancellationToken.None);
    }

    private static void WriteVulnerabilityDatabase(string fileName, Privobex.ProGet.Vulnerabilities.LilDbVulnerability? vulnerability, Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage? package, params (Privobex.ProGet.Vulnerabilities.LilDbVulnerability, Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage)[] more)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
        using (var db = Privobex.LilDb.DataMan.Create(fileName))
        {
            var vulnerabilities = db.AddIndexedTable<Privobex.ProGet.Vulnerabilities.LilDbVulnerability, Privobex.ProGet.Vulnerabilities.PgvdIdKey>("vulnerabilities", Privobex.LilDb.IndexType.SortedXxHash3);
            if (vulnerability != null)
                vulnerabilities.WriteRow(vulnerability);
            foreach (var (v, _) in more)
                vulnerabilities.WriteRow(v);
            var packages = db.AddTable<Privobex.ProGet.Vulnerabilities.LilDbVulnerabilityPackage>("packages");
            if (package != null)
                packages.WriteRow(package);
            foreach (var (_, p) in more)
                packages.WriteRow(p);
        }
    }

    /// <summary>
    /// A PyPI feed with licence detection holding the package (acme-tool) 1.2.0, whose name the
    /// licence (added through /api/licenses) is assigned to; gives the feed and the wheel's download path.
    /// </summary>
    private async Task<(string Feed, string Download)> PypiPackageWithLicenceAsync(string licence, string package = "acme-tool")
    {
        var feedName = "sca" + Guid.NewGuid().ToString("N")[..8];
        Feed.CreateNewFeed(feedName, FeedTypeInfo.Infos[FeedType.Pypi].DomainTypeName, new FeedConfig { FeedFeatures = FeedFeatures.LicenseDetection });
        FeedCache.Invalidate();
        using var pypi = MavenPypiTests.BasicClient(app);
        await MavenPypiTests.TwineUploadAsync(pypi, $"pypi/{feedName}/legacy/", package.Replace('-', '_') + "-1.2.0-py3-none-any.whl", MavenPypiTests.Wheel(package.Replace('-', '_'), "1.2.0"), "bdist_wheel");

        var api = app.CreateClient();
        api.DefaultRequestHeaders.Add("X-ApiKey", "Admin:Admin");
        if (DB.Licenses_GetLicense(null, licence) is null)
        {
            var added = await api.PostAsync("api/licenses/add", new StringContent($$"""{"code":"{{licence}}","title":"{{licence}} licence"}""", Encoding.UTF8, "application/json"));
            Assert.True(added.IsSuccessStatusCode, await added.Content.ReadAsStringAsync());
        }
        var updated = await api.PostAsync("api/licenses/update", new StringContent($$"""{"code":"{{licence}}","packageNames":["pkg:pypi/{{package}}"]}""", Encoding.UTF8, "application/json"));
        Assert.True(updated.IsSuccessStatusCode, await updated.Content.ReadAsStringAsync());

        return (feedName, await DownloadPathAsync(pypi, feedName, package));
    }

    /// <summary>
    /// The path of the package's (acme-tool's) wheel as pip finds it on the feed's simple page.
    /// </summary>
    private async Task<string> DownloadPathAsync(HttpClient pypi, string feedName, string package = "acme-tool")
    {
        var page = await MavenPypiTests.GetOkAsync(pypi, $"pypi/{feedName}/simple/{package}/");
        return new Uri(app.BaseAddress, WebUtility.HtmlDecode(Regex.Match(page, "href=\"([^\"#]+)").Groups[1].Value)).PathAndQuery.TrimStart('/');
    }

    /// <summary>
    /// The name of the check box a label follows.
    /// </summary>
    private static string CheckboxOf(FeedsTests.PageForm form, string label)
        => Regex.Matches(form.Html[..form.Html.IndexOf(label, StringComparison.Ordinal)], "type=\"checkbox\"[^>]*name=\"([^\"]+)\"|name=\"([^\"]+)\"[^>]*type=\"checkbox\"").Last().Groups.Values.Skip(1).First(g => g.Success).Value;

    private HttpClient KeyClient(bool sbomApi = false, bool sbomUpload = false)
    {
        var key = ProGetApiKey.GenerateKey();
        ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "sca key", null, null, new OtherApiKeyOptions(null, false, false, false, false, sbomApi, sbomUpload), null);
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", key);
        return http;
    }
}
