using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;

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

    private HttpClient KeyClient(bool sbomApi = false, bool sbomUpload = false)
    {
        var key = ProGetApiKey.GenerateKey();
        ProGetApiKey.CreateOrUpdateApiKey(null, key, null, "sca key", null, null, new OtherApiKeyOptions(null, false, false, false, false, sbomApi, sbomUpload), null);
        var http = app.CreateClient();
        http.DefaultRequestHeaders.Add("X-ApiKey", key);
        return http;
    }
}
