// Stand-in for a Sonatype Nexus server, which can't be had here: answers only the requests the
// Sonatype feed importer sends (repository list, components of a repository page by page, asset
// download), with the components its caller gives it.
using System.Net;

namespace FeedImportServers;

/// <param name="repositories">Components of each hosted repository: name, version and asset files by path.</param>
/// <param name="pageSize">Components a page; the next page is asked for with a continuation token.</param>
public sealed class NexusServer(Dictionary<string, List<(string Name, string Version, Dictionary<string, byte[]> Assets)>> repositories, string? userName = null, string? password = null, int pageSize = 1) : StandInServer(userName, password)
{
    protected override void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (path == "/service/rest/v1/repositories")
        {
            WriteJson(response, repositories.Keys.Select(k => new { name = k, format = "nuget", type = "hosted", url = this.Url + "repository/" + k }));
        }
        else if (path == "/service/rest/v1/components" && repositories.TryGetValue(request.QueryString["repository"] ?? "", out var components))
        {
            var skip = int.TryParse(request.QueryString["continuationToken"], out var token) ? token : 0;
            WriteJson(response, new
            {
                items = components.Skip(skip).Take(pageSize).Select(c => new
                {
                    id = c.Name + c.Version,
                    repository = request.QueryString["repository"],
                    format = "nuget",
                    group = (string?)null,
                    name = c.Name,
                    version = c.Version,
                    assets = c.Assets.Select(a => new { downloadUrl = $"{this.Url}repository/{request.QueryString["repository"]}/{a.Key}", path = a.Key, id = a.Key, repository = request.QueryString["repository"], format = "nuget", lastModified = DateTime.UtcNow.ToString("o") })
                }),
                continuationToken = skip + pageSize < components.Count ? (skip + pageSize).ToString() : null
            });
        }
        else if (path.StartsWith("/repository/") && path.Split('/', 4) is [_, _, var repository, var file] && repositories.TryGetValue(repository, out components)
            && components.SelectMany(c => c.Assets).FirstOrDefault(a => a.Key == Uri.UnescapeDataString(file)).Value is { } bytes)
        {
            WriteBytes(response, "application/octet-stream", bytes);
        }
        else
        {
            response.StatusCode = 404;
        }
    }
}
