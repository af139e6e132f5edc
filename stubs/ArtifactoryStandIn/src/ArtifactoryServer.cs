// Stand-in for an Artifactory server, which can't be had here: a small HTTP server on 127.0.0.1
// that answers only the requests the Artifactory feed importer sends (local repository list, deep
// file listing of a repository, file download), with the files its caller gives it.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ArtifactoryStandIn;

public sealed class ArtifactoryServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Dictionary<string, byte[]>> repositories;
    private readonly string? authorization;

    /// <param name="repositories">Files of each local repository, by path within it ("dir/file.ext").</param>
    /// <param name="userName">When given, requests must carry basic authentication with this user and password.</param>
    public ArtifactoryServer(Dictionary<string, Dictionary<string, byte[]>> repositories, string? userName = null, string? password = null)
    {
        this.repositories = repositories;
        if (userName != null)
            this.authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        this.Url = $"http://127.0.0.1:{port}/";
        this.listener.Prefixes.Add(this.Url);
        this.listener.Start();
        _ = Task.Run(this.ServeAsync);
    }

    public string Url { get; }
    /// <summary>
    /// The path and query of every request answered, in order.
    /// </summary>
    public List<string> Requests { get; } = [];

    public void Dispose() => this.listener.Close();

    private async Task ServeAsync()
    {
        while (this.listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await this.listener.GetContextAsync();
            }
            catch (Exception) when (!this.listener.IsListening)
            {
                return;
            }

            using var response = context.Response;
            try
            {
                this.Answer(context.Request, response);
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.OutputStream.Write(Encoding.UTF8.GetBytes(ex.Message));
            }
        }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        lock (this.Requests)
            this.Requests.Add(request.Url.PathAndQuery);

        // The scheme name is matched without regard to case, as HTTP has it.
        if (this.authorization != null && !(request.Headers["Authorization"]?.Split(' ', 2) is [var scheme, var token] && scheme.Equals("basic", StringComparison.OrdinalIgnoreCase) && token == this.authorization))
        {
            response.StatusCode = 401;
            return;
        }

        if (path == "/artifactory/api/repositories")
        {
            WriteJson(response, this.repositories.Keys.Select(k => new { key = k, type = "LOCAL", url = this.Url + "artifactory/" + k, packageType = "generic" }));
        }
        else if (path.StartsWith("/artifactory/api/storage/") && this.repositories.TryGetValue(path["/artifactory/api/storage/".Length..].Trim('/'), out var files))
        {
            WriteJson(response, new
            {
                uri = this.Url + "artifactory/api/storage/" + path["/artifactory/api/storage/".Length..].Trim('/'),
                created = DateTime.UtcNow.ToString("o"),
                files = files.Select(f => new { uri = "/" + f.Key, size = f.Value.Length, lastModified = DateTime.UtcNow.ToString("o"), folder = false })
            });
        }
        // The importer joins the repository and a listed file's uri ("/dir/file") with another
        // slash, which Artifactory accepts.
        else if (path.StartsWith("/artifactory/") && path.Split('/', 4) is [_, _, var repository, var file] && this.repositories.TryGetValue(repository, out files) && files.TryGetValue(Uri.UnescapeDataString(file).TrimStart('/'), out var bytes))
        {
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        else
        {
            response.StatusCode = 404;
        }
    }

    private static void WriteJson(HttpListenerResponse response, object value)
    {
        response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
    }
}
