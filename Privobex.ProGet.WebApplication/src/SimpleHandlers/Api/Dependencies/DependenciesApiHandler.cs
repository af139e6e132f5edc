/*
 * Accepts package-dependent records as JSON and records each package as used by a project release.
 * Only POST to /api/dependencies/dependents is handled, and the body may be one object or an
 * array. Every element is parsed and validated by MapDependent before any database write. Feeds
 * named in the records are looked up once and cached in a dictionary shared with MapDependent, and
 * the finally block disposes them whether the request succeeds or fails.
 * ProcessDependentsRequestAsScaAsync then checks SBOM upload rights and creates or reuses projects
 * and releases, caching their ids for the rest of the request.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Projects;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Dependencies
{
    [RegexUrl("/api/dependencies", "(/.*)?")]
    internal sealed class DependenciesApiHandler : ProGetApiKeySecuredHandler
    {
        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
        {
            var feeds = new Dictionary<string, Feed>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // This comparison is exact and case-sensitive, and any other path reaches the 404
                // below.
                if (context.Request.Path == "/api/dependencies/dependents")
                {
                    context.Request.EnsureMethod("POST");

                    // Parameters after a semicolon are dropped, so "application/json;
                    // charset=utf-8" passes, while a missing Content-Type yields null and is
                    // rejected.
                    if (!string.Equals(context.Request.ContentType?.Split(';')[0].Trim(), "application/json", StringComparison.OrdinalIgnoreCase))
                        throw new HttpException(400, "Expected application/json Content-Type.");

                    var dependents = new List<PackageDependent>();

                    using (var reader = new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding)))
                    {
                        var jsonData = JToken.ReadFrom(reader);

                        if (jsonData is JObject single)
                        {
                            dependents.Add(MapDependent(single));
                        }
                        else if (jsonData is JArray arr)
                        {
                            foreach (var item in arr)
                            {
                                // One bad element rejects the whole array, and because nothing is
                                // written until all elements are mapped, no records from a
                                // rejected body reach the database.
                                if (item is not JObject jsonObj)
                                    throw new HttpException(400, "Invalid value in array: expected package dependent object.");

                                dependents.Add(MapDependent(jsonObj));
                            }
                        }
                        else
                        {
                            throw new HttpException(400, "Expected package dependent object.");
                        }

                        // Returning here still runs the finally block, so the cached feeds are
                        // disposed once the database work has finished.
                        await ProcessDependentsRequestAsScaAsync(apiContext, dependents);
                        return;
                    }
                    
                }
                
                throw new HttpException(404, "Invalid URL endpoint.");
            }
            finally
            {
                foreach (var feed in feeds.Values)
                    feed.Dispose();
            }

            // Only feed, packageName, version, dependentPackageName and dependentVersion are
            // required, and the other properties become null when absent.
            PackageDependent MapDependent(JObject obj)
            {
                var sourceFeedName = GetRequiredString("feed");
                var dependentFeedName = (string)obj.Property("dependentFeed");
                var dependentUrl = (string)obj.Property("dependentUrl");
                var packageName = GetRequiredString("packageName");
                var groupName = (string)obj.Property("groupName");
                var version = GetRequiredString("version");
                var dependentPackageName = GetRequiredString("dependentPackageName");
                var dependentGroupName = (string)obj.Property("dependentGroupName");
                var dependentVersion = GetRequiredString("dependentVersion");
                var comments = (string)obj.Property("comments");

                // Records that name the same feed in any letter case share a single Feed object,
                // because the dictionary ignores case.
                if (!feeds.TryGetValue(sourceFeedName, out var sourceFeed))
                {
                    sourceFeed = Feed.GetFeed(sourceFeedName)
                        ?? throw new HttpException($"Feed \"{sourceFeedName}\" not found.");
                    feeds[sourceFeedName] = sourceFeed;
                }

                Feed dependentFeed = null;
                // A blank dependentFeed leaves DependentFeed null and skips the lookup.
                if (!string.IsNullOrWhiteSpace(dependentFeedName) && !feeds.TryGetValue(dependentFeedName, out dependentFeed))
                {
                    dependentFeed = Feed.GetFeed(dependentFeedName)
                        ?? throw new HttpException($"Dependent feed \"{dependentFeedName}\" not found.");
                    feeds[dependentFeedName] = dependentFeed;
                }

                return new()
                {
                    Feed = sourceFeed,
                    DependentFeed = dependentFeed,
                    GroupName = groupName,
                    PackageName = packageName,
                    Version = version,
                    DependentPackageName = dependentPackageName,
                    DependentGroupName = dependentGroupName,
                    DependentVersion = dependentVersion,
                    Comments = comments,
                    DependentUrl = dependentUrl
                };

                string GetRequiredString(string name)
                {
                    // Whitespace-only values count as missing and produce a 400 that names the
                    // property.
                    var s = (string)obj.Property(name);
                    if (string.IsNullOrWhiteSpace(s))
                        throw new HttpException(400, $"Missing required \"{name}\" property.");
                    return s;
                }
            }
        }

        private static async Task ProcessDependentsRequestAsScaAsync(WebApiContext apiContext, List<PackageDependent> dependents)
        {
            // Permission is checked only after the body is parsed, so malformed input yields 400
            // even for keys that lack this right.
            if (!apiContext.CanUploadSbom())
                throw new HttpException(403, "An API key that can upload SBOM documents is required.");

            // Ids are cached per request: projects by dependent package name ignoring case, and
            // releases by project id and lowercased version. Records for "App" 1.0-RC and "app"
            // 1.0-rc therefore make one project call and one release call.
            var projects = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var releases = new Dictionary<(int projectId, string version), int>();

            foreach (var request in dependents)
            {
                if (!projects.TryGetValue(request.DependentPackageName, out var projectId))
                {
                    // The project URL comes from the first record with that package name in this
                    // request, and later records reuse the cached id without sending their URL.
                    projectId = (await DB.Projects_CreateOrUpdateProjectAsync(request.DependentPackageName, null, null, new ProjectConfiguration
                    {
                        Url = request.DependentUrl
                    }.ToPersistedObjectXml())).Value;

                    projects.Add(request.DependentPackageName, projectId);
                }

                if (!releases.TryGetValue((projectId, request.DependentVersion.ToLowerInvariant()), out var releaseId))
                {
                    releaseId = (await DB.Projects_CreateOrUpdateReleaseAsync(projectId, request.DependentVersion, new ProjectReleaseConfiguration().ToPersistedObjectXml(), YNIndicator.No)).Value;
                    releases.Add((projectId, request.DependentVersion.ToLowerInvariant()), releaseId);
                }

                // The group, name and version stored are read back from the PUrl built here rather
                // than from the raw request values, and the feed type is lowercased.
                var url = new PUrl(request.Feed.FeedTypeName, request.PackageName, request.Version, AH.NullIf(request.GroupName, string.Empty));
                await DB.Projects_CreateReleasePackageAsync(releaseId, request.Feed.FeedTypeName.ToLowerInvariant(), url.PackageGroupName, url.PackageName, url.PackageVersion, (string)url.Qualifier);
            }
        }
    }
}
