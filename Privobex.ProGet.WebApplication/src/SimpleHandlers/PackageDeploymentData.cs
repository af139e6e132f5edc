/*
 * Gathers who deployed a package, where, when and with what tool, from one of two sources.
 * FromContext reads a fixed set of deployment headers. FromRequest reads either a JSON body or
 * named query and form values, including feed, package, version and group. Both fill in a missing
 * user name from the current user and a missing or unparsable date with the current time. Each can
 * return null when no usable data is present; the struct itself is read-only once built.
 */
using System.IO;
using System.Linq;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal readonly partial struct PackageDeploymentData : IPackageDeploymentData
{
    private PackageDeploymentData(string application, string url, string target, string userName, string description, System.DateTimeOffset date)
    {
        this.Application = application;
        this.Url = url;
        this.Target = target;
        this.UserName = userName;
        this.Description = description;
        this.Date = date;
    }

    /// <summary>
    /// Returns null whenever no application can be determined, so callers can treat null as "no
    /// deployment recorded".
    /// </summary>
    public static PackageDeploymentData? FromContext(AhHttpContext context, string usernameForDownloadRecords = null)
    {
        const string Header_Application = "X-ProGet-Deployment-Application";
        const string Header_Url = "X-ProGet-Deployment-Url";
        const string Header_Target = "X-ProGet-Deployment-Target";
        const string Header_UserName = "X-ProGet-Deployment-UserName";
        const string Header_Description = "X-ProGet-Deployment-Description";
        const string Header_Date = "X-ProGet-Deployment-Date";

        var headers = context.Request.Headers;

        string application = headers[Header_Application];
        if (string.IsNullOrEmpty(application))
        {
            // check for octopus deploy
            if (context.Request.UserAgent?.IndexOf("octopus", System.StringComparison.OrdinalIgnoreCase) > -1)
                application = "Octopus Deploy";
        }

        string url = headers[Header_Url];
        string target = headers[Header_Target];
        string description = headers[Header_Description];
        // The user name is taken from the header first, then the caller's download-record name,
        // then the signed-in user. It is null only if all three are absent.
        string userName = headers[Header_UserName] ?? usernameForDownloadRecords ?? WebUserContext.UserInfo?.Name;
        System.DateTimeOffset date = System.DateTimeOffset.TryParse(headers[Header_Date], out var d) ? d : System.DateTimeOffset.Now;

        return string.IsNullOrEmpty(application)
            ? null
            : new PackageDeploymentData(application, url, target, userName, description, date);
    }

    public static PackageDeploymentData? FromRequest(AhHttpRequest request)
    {
        PackageDeploymentData data;
        // A missing or badly formed content type leaves the media type null.
        System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(request.ContentType, out var requestMediaType);

        // Only the media type is compared, so "application/json; charset=utf-8" still takes the
        // JSON path.
        if (string.Equals(requestMediaType?.MediaType, "application/json", System.StringComparison.OrdinalIgnoreCase))
        {
            // treat it as JSON
            using var jsonReader = new JsonTextReader(new StreamReader(request.InputStream, PrivobexLib.UTF8Encoding));
            var serializer = new JsonSerializer();
            // The JSON body is read as UTF-8 and mapped onto the struct's properties by name.
            data = serializer.Deserialize<PackageDeploymentData>(jsonReader);
        }
        else
        {
            var allKeys = request.QueryString.AllKeys.Concat(request.Form.AllKeys).ToList();
            // A request with no query or form keys at all yields null instead of a record of empty
            // values.
            if (allKeys.Count == 0)
                return null;

            var application = request["Application"];
            var url = request["Url"];
            var target = request["Target"];
            // As with headers, a missing UserName falls back to the current user's name.
            var userName = request["UserName"] ?? UserContext.Current?.UserInfo?.Name;
            var description = request["Description"];
            var date = System.DateTimeOffset.TryParse(request["Date"], out var d) ? d : System.DateTimeOffset.Now;
            var feedName = request["FeedName"];
            var packageName = request["PackageName"];
            var versionStr = request["Version"];
            var groupName = request["GroupName"];

            data = new PackageDeploymentData(application, url, target, userName, description, date, feedName, packageName, versionStr, groupName);
        }

        return data;
    }

    public string Application { get; }
    public string Url { get; }
    public string Target { get; }
    public string UserName { get; }
    public string Description { get; }
    public System.DateTimeOffset Date { get; }
    public string FeedName { get; }
    public string PackageName { get; }
    public string Version { get; }
    public string GroupName { get; }
}
