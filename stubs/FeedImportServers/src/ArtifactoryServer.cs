// Stand-in for an Artifactory server, which can't be had here: answers only the requests the
// Artifactory feed importer sends (local repository list, deep file listing of a repository, file
// download), with the files its caller gives it.
using System.Net;

namespace FeedImportServers;

/// <param name="repositories">Files of each local repository, by path within it ("dir/file.ext").</param>
public sealed class ArtifactoryServer(Dictionary<string, Dictionary<string, byte[]>> repositories, string? userName = null, string? password = null) : StandInServer(userName, password)
{
    protected override void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        if (path == "/artifactory/api/repositories")
        {
            WriteJson(response, repositories.Keys.Select(k => new { key = k, type = "LOCAL", url = this.Url + "artifactory/" + k, packageType = "generic" }));
        }
        else if (path.StartsWith("/artifactory/api/storage/") && repositories.TryGetValue(path["/artifactory/api/storage/".Length..].Trim('/'), out var files))
        {
            WriteJson(response, new
            {
                uri = this.Url + path.TrimStart('/'),
                created = DateTime.UtcNow.ToString("o"),
                files = files.Select(f => new { uri = "/" + f.Key, size = f.Value.Length, lastModified = DateTime.UtcNow.ToString("o"), folder = false })
            });
        }
        // The importer joins the repository and a listed file's uri ("/dir/file") with another
        // slash, which Artifactory accepts.
        else if (path.StartsWith("/artifactory/") && path.Split('/', 4) is [_, _, var repository, var file] && repositories.TryGetValue(repository, out files) && files.TryGetValue(Uri.UnescapeDataString(file).TrimStart('/'), out var bytes))
        {
            WriteBytes(response, "application/octet-stream", bytes);
        }
        else
        {
            response.StatusCode = 404;
        }
    }
}
