using System.Net;
using System.Text.RegularExpressions;
using Privobex.ProGet.Data;
using Privobex.ProGet.FeedImporters;
using Privobex.ProGet.FeedImporters.Artifactory;
using Privobex.ProGet.FeedImporters.Azure;
using Privobex.ProGet.FeedImporters.ProGet;
using Privobex.ProGet.FeedImporters.Sona;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;

namespace Privobex.ProGet.Tests;

/// <summary>
/// Feed importers: the importer from another server of this product imports a feed's packages
/// from a second feed of the running server; the Artifactory, Azure DevOps and Sonatype importers import from
/// stand-in servers (stubs/FeedImportServers) into a NuGet feed.
/// </summary>
[Collection("shared configuration")]
public sealed class FeedImporterTests(LicensedWebApplication app) : IClassFixture<LicensedWebApplication>
{
    [Fact]
    public async Task ProGetImporterImportsTheFeedsPackages()
    {
        var source = LicensedWebApplication.CreateFeed();
        await ConnectorsTests.AddPackageAsync(source.Name, "imported-one", "1.0.0");
        await ConnectorsTests.AddPackageAsync(source.Name, "imported-one", "1.1.0");
        var target = LicensedWebApplication.CreateFeed();

        var service = new ProGetImportService { ServiceUrl = app.BaseAddress.ToString(), UserName = "Admin", Password = "Admin" };
        var valid = await service.ValidateAsync();
        Assert.True(valid.IsValid, valid.Message);
        Assert.Contains(source.Name, await service.GetFeedsNamesAsync(null).ToListAsync());
        var (credentialsId, _) = await ImportAsync(service, target.Id, new ProGetImportOptions { FeedName = source.Name }, "ProGet Feed Import");
        Assert.Equal(["1.0.0", "1.1.0"], DB.FeedPackageVersions_GetPackageVersions(target.Id).Where(v => v.Package_Name == "imported-one").Select(v => v.Package_Version).Order());

        // The saved connection is listed with the credentials and deleted from there.
        using var http = await app.SignInAsync();
        var url = $"administration/credentials/delete?CredentialId={credentialsId}";
        var page = await http.GetStringAsync(url);
        var button = Regex.Match(page, @"<a id=""(\w+)""[^>]*>Delete Credential</a>").Groups[1].Value;
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(url, LicensedWebApplication.PageForm(button, "click"))).StatusCode);
        Assert.Null(DB.Credentials_GetCredential(credentialsId));
    }

    [Fact]
    public async Task ArtifactoryImporterImportsTheRepositorysFiles()
    {
        // A stand-in Artifactory server with one local repository holding a NuGet package and a
        // file of no package type.
        using var artifactory = new FeedImportServers.ArtifactoryServer(new() { ["nuget-local"] = new() { ["Art.Pkg/Art.Pkg.1.2.0.nupkg"] = Nupkg("Art.Pkg", "1.2.0"), ["notes.txt"] = [1] } }, "reader", "secret");
        var name = "ima" + Guid.NewGuid().ToString("N")[..8];
        var feedId = Feed.CreateNewFeed(name, "NuGet", new FeedConfig());
        FeedCache.Invalidate();

        var service = new ArtifactoryImportService { ServiceUrl = artifactory.Url, UserName = "reader", Password = "secret" };
        var valid = await service.ValidateAsync();
        Assert.True(valid.IsValid, valid.Message);
        Assert.False((await new ArtifactoryImportService { ServiceUrl = artifactory.Url, UserName = "reader", Password = "wrong" }.ValidateAsync()).IsValid);
        var (_, log) = await ImportAsync(service, feedId, new ArtifactoryImportOptions { FeedName = "nuget-local" }, "JFrog Artifactory Feed Import");
        Assert.Contains("Cannot import /notes.txt, file type not supported...", log);
        Assert.Equal(["1.2.0"], DB.FeedPackageVersions_GetPackageVersions(feedId).Where(v => v.Package_Name == "Art.Pkg").Select(v => v.Package_Version));
        Assert.Contains("/artifactory/nuget-local//Art.Pkg/Art.Pkg.1.2.0.nupkg?skipUpdateStats=true", artifactory.Requests);
    }

    [Fact]
    public async Task SonatypeImporterImportsTheRepositorysComponents()
    {
        // A stand-in Nexus server with one hosted repository of two components, one a page.
        using var nexus = new FeedImportServers.NexusServer(new()
        {
            ["nuget-hosted"] = [("Nx.One", "1.0.0", new() { ["Nx.One/1.0.0"] = Nupkg("Nx.One", "1.0.0") }), ("Nx.Two", "2.0.0", new() { ["Nx.Two/2.0.0"] = Nupkg("Nx.Two", "2.0.0") })]
        }, "reader", "secret");
        var name = "imn" + Guid.NewGuid().ToString("N")[..8];
        var feedId = Feed.CreateNewFeed(name, "NuGet", new FeedConfig());
        FeedCache.Invalidate();

        var service = new SonaImportService { ServiceUrl = nexus.Url, UserName = "reader", Password = "secret" };
        Assert.True((await service.ValidateAsync())!.IsValid);
        Assert.StartsWith("Failed to connect to", (await new SonaImportService { ServiceUrl = nexus.Url, UserName = "reader", Password = "wrong" }.ValidateAsync())!.Message);
        await ImportAsync(service, feedId, new SonaImportOptions { RepositoryName = "nuget-hosted" }, "Sonatype Nexus Feed Import");
        Assert.Equal(["Nx.One 1.0.0", "Nx.Two 2.0.0"], DB.FeedPackageVersions_GetPackageVersions(feedId).Select(v => v.Package_Name + " " + v.Package_Version).Order());
        Assert.Contains("/service/rest/v1/components?repository=nuget-hosted&continuationToken=1", nexus.Requests);
    }

    [Fact]
    public async Task AzureDevOpsImporterImportsTheFeedsPackages()
    {
        // A stand-in Azure DevOps organization with one project feed: a package with a version of
        // its own and one cached from an upstream source, and a package only cached from upstream.
        using var azure = new FeedImportServers.AzureDevOpsServer("acme", "token", new FeedImportServers.AzureDevOpsServer.Feed("nuget-feed", "Tools",
            [("Az.Pkg", "1.0.0", false, Nupkg("Az.Pkg", "1.0.0")), ("Az.Pkg", "1.1.0", true, Nupkg("Az.Pkg", "1.1.0")), ("Az.Upstream", "3.0.0", true, Nupkg("Az.Upstream", "3.0.0"))]));
        ProGetConfig.ServiceUrls.AzureDevOpsFeeds = azure.FeedsUrl;
        ProGetConfig.ServiceUrls.AzureDevOpsPackages = azure.PackagesUrl;
        var name = "imz" + Guid.NewGuid().ToString("N")[..8];
        var feedId = Feed.CreateNewFeed(name, "NuGet", new FeedConfig());
        FeedCache.Invalidate();

        var service = new AzureImportService { ServiceUrl = "acme", APIKey = "token" };
        Assert.True((await service.ValidateAsync()).IsValid);
        Assert.False((await new AzureImportService { ServiceUrl = "acme", APIKey = "wrong" }.ValidateAsync()).IsValid);
        // The feed as the importer page's feed list offers it.
        var remote = Assert.Single(await service.GetFeedsAsync().ToListAsync());
        Assert.Equal(new AzureImportService.AzureArtifactFeed("nuget-feed", "id-nuget-feed", "Tools", "id-Tools"), remote);
        await ImportAsync(service, feedId, new AzureImportOptions { FeedId = remote.AzureFeedId, FeedName = remote.AzureFeedName, Project = remote.AzureProjectName, ProjectId = remote.AzureProjectId }, "Azure Artifacts Feed Import");
        // A package with a version of its own comes with all its versions; one only cached from upstream is left.
        Assert.Equal(["Az.Pkg 1.0.0", "Az.Pkg 1.1.0"], DB.FeedPackageVersions_GetPackageVersions(feedId).Select(v => v.Package_Name + " " + v.Package_Version).Order());
        Assert.Contains("/pkgs/acme/Tools/_apis/packaging/feeds/id-nuget-feed/nuget/packages/Az.Pkg/versions/1.1.0/content?api-version=6.0-preview.1", azure.Requests);
    }

    private static byte[] Nupkg(string id, string version)
    {
        using var buffer = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(buffer, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry(id + ".nuspec").Open()))
            w.Write($"<?xml version=\"1.0\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata><id>{id}</id><version>{version}</version><authors>test</authors><description>d</description></metadata></package>");
        return buffer.ToArray();
    }

    /// <summary>
    /// The connection and the execution as the importer page's last step saves them, and the
    /// execution run as the service's dispatcher runs it; it must succeed. Returns the connection's
    /// credential id and the execution's log.
    /// </summary>
    private static async Task<(int CredentialsId, string Log)> ImportAsync(FeedImportService service, int feedId, object options, string executionName)
    {
        var credentialsId = DB.Credentials_CreateOrUpdateCredential("import-" + Guid.NewGuid().ToString("N")[..8], null, Persistence.SerializeToPersistedObjectXml(service), null, null).GetValueOrDefault();
        var execution = new FeedImportExecution { CredentialsId = credentialsId, FeedId = feedId, ImportOptions = options };
        var executionId = DB.Executions_CreateExecution(DateTime.UtcNow, "O", null, executionName, Persistence.SerializeToPersistedObjectXml(execution)).GetValueOrDefault();
        return (credentialsId, await ConnectorsTests.RunExecutionAsync(executionId));
    }
}
