/*
 * Records who deployed a package and where. FromContext builds it from X-ProGet-Deployment-*
 * request headers, and FromRequest builds it from a JSON body or from query and form fields. Both
 * return null when the request carries no deployment information. The value cannot change once
 * built. The shorter constructor leaves the feed, package, version and group fields null, while
 * the JSON constructor and the form path fill them.
 */
using System.Net.Http.Headers;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal readonly partial struct PackageDeploymentData : IPackageDeploymentData
{
    private PackageDeploymentData(string? application, string? url, string? target, string? userName, string? description, DateTimeOffset date)
    {
        this.Application = application;
        this.Url = url;
        this.Target = target;
        this.UserName = userName;
        this.Description = description;
        this.Date = date;

        this.FeedName = null;
        this.PackageName = null;
        this.Version = null;
        this.GroupName = null;
    }

    /// <summary>
    /// Newtonsoft.Json uses this constructor for JSON bodies and matches properties to parameters
    /// by name.
    /// </summary>
    [JsonConstructor]
    private PackageDeploymentData(string? application, string? url, string? target, string? userName, string? description, DateTimeOffset date, string? feedName, string? packageName, string? version, string? groupName)
        : this(application, url, target, userName, description, date)
    {
        this.FeedName = feedName;
        this.PackageName = packageName;
        this.Version = version;
        this.GroupName = groupName;
    }

    public string? Application { get; }
    public string? Url { get; }
    public string? Target { get; }
    public string? UserName { get; }
    public string? Description { get; }
    public DateTimeOffset Date { get; }    
    public string? FeedName { get; }
    public string? PackageName { get; }
    public string? Version { get; }
    public string? GroupName { get; }

    public static PackageDeploymentData? FromContext(AhHttpContext context, string? usernameForDownloadRecords = null)
    {
        var headers = context.Request.Headers;

        var application = headers["X-ProGet-Deployment-Application"];
        if (string.IsNullOrEmpty(application) && context.Request.UserAgent?.IndexOf("octopus", StringComparison.OrdinalIgnoreCase) > -1)
        {
            // automatically detect octopus deploy's request so tracking is supported out of the box
            application = "Octopus Deploy";
        }

        // With no application name, from a header or detected from the user agent, no record is
        // made.
        if (string.IsNullOrEmpty(application))
            return null;

        // UserName falls back from the header, to the caller-supplied download-record name, to the
        // signed-in user's name, and may still end up null. A missing or unparsable date header
        // becomes the current local time.
        return new PackageDeploymentData(
            application,
            headers["X-ProGet-Deployment-Url"],
            headers["X-ProGet-Deployment-Target"],
            headers["X-ProGet-Deployment-UserName"] ?? usernameForDownloadRecords ?? WebUserContext.UserInfo?.Name,
            headers["X-ProGet-Deployment-Description"],
            DateTimeOffset.TryParse(headers["X-ProGet-Deployment-Date"], out var parsedDate) ? parsedDate : DateTimeOffset.Now
        );
    }

    public static PackageDeploymentData? FromRequest(AhHttpRequest request)
    {
        // A missing or malformed Content-Type is not treated as JSON, so such
        // requests take the form branch.
        if (MediaTypeHeaderValue.TryParse(request.ContentType, out var mediaType) && string.Equals(mediaType.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
        {
            using var reader = new JsonTextReader(new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding));
            var serializer = new JsonSerializer();
            // Unlike the other paths, a missing Date here is not replaced with the current time.
            return serializer.Deserialize<PackageDeploymentData>(reader);
        }
        else
        {
            // This path returns null only when the query string and the form both have no keys.
            // Every field is optional, so Application can be null here.
            if (!request.QueryString.AllKeys.Concat(request.Form.AllKeys).Any())
                return null;

            // UserName falls back to the current user's name, and a missing or unparsable Date
            // becomes the current local time.
            return new PackageDeploymentData(
                request["Application"],
                request["Url"],
                request["Target"],
                request["UserName"] ?? UserContext.Current?.UserInfo?.Name,
                request["Description"],
                DateTimeOffset.TryParse(request["Date"], out var parsedDate) ? parsedDate : DateTimeOffset.Now,
                request["FeedName"],
                request["PackageName"],
                request["Version"],
                request["GroupName"]
            );
        }
    }
}
