// Stand-in for Azure DevOps (Azure Artifacts), which can't be had here: answers only the requests
// the Azure DevOps feed importer sends for single-file packages (feed list and package list on the
// feeds host, package download on the packages host), with the feeds its caller gives it. Both
// hosts are paths of this one server: "feeds/" and "pkgs/" (the importer's ServiceUrls settings).
using System.Net;
using System.Text.RegularExpressions;

namespace FeedImportServers;

/// <param name="organization">The organization all feeds belong to.</param>
/// <param name="personalAccessToken">The token the importer must send (basic, empty user name).</param>
public sealed partial class AzureDevOpsServer(string organization, string personalAccessToken, params AzureDevOpsServer.Feed[] feeds) : StandInServer("", personalAccessToken)
{
    /// <param name="Project">The project of the feed; null for a feed of the organization.</param>
    /// <param name="Packages">Versions of the feed; an upstream version is one cached from an upstream source.</param>
    public sealed record Feed(string Name, string? Project, List<(string Name, string Version, bool Upstream, byte[] Content)> Packages)
    {
        public string Id => "id-" + this.Name;
    }

    public string FeedsUrl => this.Url + "feeds/";
    public string PackagesUrl => this.Url + "pkgs/";

    protected override void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        var m = FeedPath().Match(path);
        var feed = feeds.FirstOrDefault(f => m.Success && m.Groups["org"].Value == organization && f.Id == m.Groups["feed"].Value && (f.Project ?? "") == m.Groups["project"].Value);
        if (path == $"/feeds/{organization}/_apis/packaging/feeds")
        {
            var value = feeds.Select(f => new { id = f.Id, name = f.Name, project = f.Project == null ? null : new { id = "id-" + f.Project, name = f.Project } }).ToArray();
            WriteJson(response, new { count = value.Length, value });
        }
        else if (feed != null && m.Groups["host"].Value == "feeds" && m.Groups["rest"].Value == "packages/" && request.QueryString["protocolType"] == "nuget")
        {
            var value = feed.Packages.GroupBy(p => p.Name).Select(g => new
            {
                id = "id-" + g.Key,
                name = g.Key,
                versions = g.Select(v => new { id = "id-" + v.Version, version = v.Version, directUpstreamSourceId = v.Upstream ? "upstream" : null, publishDate = "2024-05-06T07:08:09Z" })
            }).ToArray();
            WriteJson(response, new { count = value.Length, value });
        }
        else if (feed != null && m.Groups["host"].Value == "pkgs" && Regex.Match(m.Groups["rest"].Value, "^nuget/packages/(?<name>[^/]+)/versions/(?<version>[^/]+)/content$") is { Success: true } d
            && feed.Packages.FirstOrDefault(p => p.Name == d.Groups["name"].Value && p.Version == d.Groups["version"].Value).Content is { } bytes)
        {
            WriteBytes(response, "application/octet-stream", bytes);
        }
        else
        {
            response.StatusCode = 404;
        }
    }

    [GeneratedRegex("^/(?<host>feeds|pkgs)/(?<org>[^/]+)/(?:(?<project>[^/]+)/)?_apis/packaging/feeds/(?<feed>[^/]+)/(?<rest>.*)$")]
    private static partial Regex FeedPath();
}
