/*
 * Serves the JSON metadata of one npm package version for GET requests to a name/version URL.
 * Locally stored versions come first and are built by
 * NpmPackageMetadataHandler.GetVersionMetadata. Otherwise each connector that includes the package
 * is queried in turn, and the first non-null result is returned. A remote document has its
 * dist.tarball rewritten to this feed's tarball URL, and a miss everywhere gives 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

// Endpoints similar to http[s]://<BASE>/npm/<NAME>/<VERSION>
internal sealed class NpmPackageVersionMetadataHandler : NpmPackageHandlerBase
{
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "GET")
            return false;

        var packageInfo = TryGetPackageName(relativeUrl);
        // Both a name and a version must be present in the URL; a bare package URL is left for
        // another handler.
        if (string.IsNullOrEmpty(packageInfo?.Name) || string.IsNullOrEmpty(packageInfo?.Version))
            return false;
        
        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.Packages_Download);

        // The body can differ by compression and by caller credentials, so caches are told to key
        // on both.
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var requestedVersion = NpmVersion.Parse(packageInfo.Version);
        // The local lookup matches the version string exactly as it appears in the URL.
        var localPackageVersion = await FeedPackageVersions_GetPackageVersionAsync(feed.FeedId, null, "npm", packageInfo.Scope, packageInfo.Name, packageInfo.Version);

        JObject versionMetadata = null;
        IEnumerable<string> remoteTags = null;

        if (localPackageVersion != null)
        {
            // local package metadata
            var tags = await Npm_GetPackageTagsAsync(feed.FeedId, localPackageVersion.PackageName_Id, null);
            remoteTags = tags.Select(t => (t, Version: NpmVersion.Parse(t.Tag_Version))).Where(a => a.Version == requestedVersion).Select(a => a.t.Tag_Name);
            versionMetadata = NpmPackageMetadataHandler.GetVersionMetadata(feed, localPackageVersion);
        }

        if (versionMetadata == null)
        {
            // Connectors are filtered by the full package id, scope included, and tried in the
            // order the feed lists them.
            var connectors = feed.Connectors.Where(c => c.IsPackageIncluded(new NpmPackageId(packageInfo.Name, packageInfo.Scope).ToString()));
            foreach (var connector in connectors)
            {
                // A null result means this connector failed or lacked the version, so the loop
                // moves on to the next one.
                versionMetadata = await GetRemotePackageVersionMetadataAsync(feed, connector, packageInfo.Scope, packageInfo.Name, packageInfo.Version);
                if (versionMetadata != null)
                    break;
            }
        }

        if (versionMetadata == null)
            throw new NpmException(404, "Package not found.", "Package version was not found.");

        context.Response.ContentType = "application/json";

        using (var writer = new JsonTextWriter(context.Response.Output))
        {
            versionMetadata.WriteTo(writer);
        }

        return true;
    }

    /// <summary>
    /// Unscoped packages are fetched from the per-version URL
    /// "&lt;connector&gt;/&lt;name&gt;/&lt;version&gt;". Scoped packages fetch the whole package
    /// document and search its "versions" object. Either way, a result is returned only if it
    /// carries a "dist" object, whose "tarball" is replaced so the download goes through this feed.
    /// Any exception, including an HTTP error status thrown by GetResponseAsync, yields null.
    /// </summary>
    private static async Task<JObject> GetRemotePackageVersionMetadataAsync(NpmFeed feed, Connector connector, string packageScope, string packageName, string packageVersion)
    {
        if (string.IsNullOrEmpty(packageScope))
        {
            var url = connector.ConnectorUrl;
            // A trailing slash is added only when missing, so the path never contains "//".
            if (!url.EndsWith("/"))
                url += "/";

            url += Uri.EscapeUriString(packageName) + "/" + Uri.EscapeUriString(packageVersion);

            try
            {
                var req = await ((NpmConnector)connector).CreateWebRequestInternalAsync(url);
                using (var response = (HttpWebResponse)await req.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var metadata = JObject.Load(jsonReader);
                    if (metadata.Property("dist")?.Value is JObject dist)
                    {
                        dist["tarball"] = NpmPackageHandlerBase.GetTarballUrl(feed, packageScope, packageName, packageVersion);
                        return metadata;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
        else
        {
            var url = connector.ConnectorUrl;
            if (!url.EndsWith("/"))
                url += "/";

            if (!string.IsNullOrEmpty(packageScope))
                url += Uri.EscapeUriString(packageScope + "/");

            url += Uri.EscapeUriString(packageName);

            try
            {
                var req = await ((NpmConnector)connector).CreateWebRequestInternalAsync(url);

                using (var response = (HttpWebResponse)await req.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    var metadata = JObject.Load(jsonReader);
                    if (metadata.Property("versions")?.Value is JObject versions)
                    {
                        var v = NpmVersion.Parse(packageVersion);
                        // Each key is parsed and compared as an NpmVersion with the requested
                        // version rather than as a string.
                        foreach (var prop in versions.Properties())
                        {
                            var version = NpmVersion.TryParse(prop.Name);
                            if (version == v)
                            {
                                var matchingVersionMetadata = (JObject)prop.Value;
                                if (matchingVersionMetadata.Property("dist")?.Value is JObject dist)
                                {
                                    dist["tarball"] = NpmPackageHandlerBase.GetTarballUrl(feed, packageScope, packageName, packageVersion);
                                    return matchingVersionMetadata;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
