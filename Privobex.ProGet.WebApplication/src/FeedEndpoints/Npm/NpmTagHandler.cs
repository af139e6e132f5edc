/*
 * Points one dist-tag of an npm package at a version. The handler declines unless the request is a
 * PUT, its Referer starts with "tag" and the path splits into package name and tag. It then checks
 * the add privilege, reads the version from the body, gets or creates the name id and stores the
 * tag, answering 201.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// Sets one dist-tag from an "npm dist-tag add" request, recognized by a Referer header starting
/// with "tag".
/// </summary>
internal sealed class NpmTagHandler : NpmFeedHandlerBase
{
    private static readonly LazyRegex UrlRegex = new LazyRegex(
        @"^(?<1>[^-/][^/]+(/[^/]+)?)/(?<2>[^-/][^/]*)/?$",
        RegexOptions.ExplicitCapture | RegexOptions.Compiled
    );

    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;
        if (!(context.Request.Headers["Referer"]?.StartsWith("tag") ?? false))
            return false;

        var m = UrlRegex.Value.Match(relativeUrl);
        if (!m.Success)
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.Packages_Add);
        
        // Unescaping happens after the split, so an encoded '/' in the name cannot change how the
        // path is divided.
        var npmPackageId = NpmPackageId.Parse(Uri.UnescapeDataString(m.Groups[1].Value));
        var tag = Uri.UnescapeDataString(m.Groups[2].Value);

        NpmVersion version = null;

        using (var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding))
        using (var jsonReader = new JsonTextReader(reader))
        {
            // PUT with JSON request body
            if (jsonReader.Read())
            {
                // Only the first JSON token is read, so the body must be a bare string such as
                // "1.2.0". Any other token leaves the version null and leads to the 400 below.
                var versionString = jsonReader.Value as string;
                version = NpmVersion.TryParse(versionString);
            }
        }

        if (version == null)
            throw new NpmException(HttpStatusCode.BadRequest, "Missing or invalid package version.");
        
        // The name id is created if absent, so a tag can be set for a name with no stored
        // versions.
        var nameId = await PackageNameIds_GetOrCreatePackageNameIdAsync("npm", npmPackageId.Scope, npmPackageId.Name, enforceLimit: false);
        await Npm_SetTagVersionAsync(feed.FeedId, nameId, tag, version.UniquePart);

        context.Response.StatusCode = 201;
        using (var writer = new JsonTextWriter(context.Response.Output))
        {
            var response = new JObject(new JProperty("ok", "updated tag"));
            response.WriteTo(writer);
        }
        return true;
    }
}
