/*
 * Handles npm unpublish-style requests whose URL ends in "/-rev/-", for both DELETE and PUT.
 * DELETE removes every local version of the package. PUT compares the client's edited package
 * document with the stored metadata. Versions the client left out are deleted, and dist-tags whose
 * value differs or that were dropped are written back. The response is a small JSON object with an
 * "ok" message.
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
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmPackageModifyHandler : NpmPackageHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // Only the npm revision endpoint is handled here; any other URL or HTTP method returns
        // false, so this handler does not process the request.
        if (!relativeUrl.EndsWith("/-rev/-"))
            return false;
        if (context.Request.HttpMethod is not ("PUT" or "DELETE"))
            return false;

        // The "/-rev/-" suffix is cut off before the name is parsed, so "@s/pkg/-rev/-" leaves
        // "@s/pkg".
        var packageName = TryGetPackageName(relativeUrl[0..^"/-rev/-".Length])?.Name;
        if (string.IsNullOrEmpty(packageName))
            return false;

        var packageId = NpmPackageId.Parse(packageName);

        if (context.Request.HttpMethod == "DELETE")
        {
            ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.Packages_Delete);

            // Every local version row for this scope and name is deleted one at a time by its
            // package URL; nothing from connectors is involved.
            var localPackageVersions = await FeedPackageVersions_GetPackageVersionsAsync(feed.FeedId, null, "npm", packageId.Scope, packageId.Name);
            foreach (var localPackageVersion in localPackageVersions)
            {
                await feed.DeletePackageAsync(localPackageVersion.GetPUrl());
            }

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(context.Response.Output) { Formatting = Formatting.None })
            {
                var response = new JObject(new JProperty("ok", "deleted package"));
                response.WriteTo(writer);
            }

            return true;
        }

        // The PUT path needs download rights just to read the stored package; delete and tag
        // rights are checked later, once the kind of change is known.
        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.Packages_Download);

        var localPackageMetadata = await feed.TryGetPackageAsync(packageId)
            ?? throw new NpmException(HttpStatusCode.NotFound, $"No local package for name '{packageName}'");

        using (var requestReader = new StreamReader(context.Request.GetBufferlessInputStream(), PrivobexLib.UTF8Encoding))
        using (var jsonReader = new JsonTextReader(requestReader))
        {
            var json = JObject.Load(jsonReader);

            // The set starts as every local version, and each version named in the body is removed
            // from it, so what remains is what the client omitted and will be deleted. For
            // example, local {1.0.0, 1.1.0, 2.0.0} and body {1.0.0, 2.0.0} leave {1.1.0}. A body
            // version that is not stored locally fails Remove and gives 400.
            var versionsToDelete = localPackageMetadata.AllVersions.Select(p => p.Version).ToHashSet();
            foreach (var prop in (JObject)json["versions"])
            {
                var version = NpmVersion.Parse(prop.Key);
                if (!versionsToDelete.Remove(version))
                    throw new NpmException(HttpStatusCode.BadRequest, "Package versions cannot be added using this API method.");
            }

            // Every local tag starts mapped to null. A tag sent with its unchanged value is
            // dropped, and any other sent tag maps to its new version. For example, local
            // latest=2.0.0 and beta=2.1.0 with body latest=1.0.0 gives latest→"1.0.0" and
            // beta→null.
            var changedTags = localPackageMetadata.Tags.ToDictionary(t => t.Key, _ => (string)null);
            foreach (var prop in (JObject)json["dist-tags"])
            {
                if (localPackageMetadata.Tags.TryGetValue(prop.Key, out var tagVersion) && tagVersion == (string)prop.Value)
                    changedTags.Remove(prop.Key);
                else
                    changedTags[prop.Key] = (string)prop.Value;
            }

            if (!versionsToDelete.Any() && !changedTags.Any())
                throw new NpmException(HttpStatusCode.NotImplemented, "ProGet currently only supports removing package versions through this API.");
            
            // Privileges are checked only for the kinds of change present, and before anything is
            // deleted, so a refused privilege leaves the package untouched.
            if (versionsToDelete.Any())
                apiContext.ValidatePrivileges(ProGetSecuredTask.Packages_Delete, feed.FeedId);
            if (changedTags.Any())
                apiContext.ValidatePrivileges(ProGetSecuredTask.Packages_ModifyTags, feed.FeedId);

            // Versions are deleted before tags are written.
            foreach (var version in versionsToDelete)
            {
                await feed.DeletePackageAsync(NpmFeed.CreatePUrl(packageId.Scope, packageId.Name, version));
            }

            if (changedTags.Any())
            {
                using var db = new DB.Context();

                var localPackageVersions = await db.FeedPackageVersions_GetPackageVersionsAsync(feed.FeedId, null, "npm", packageId.Scope, packageId.Name);
                // The tag rows are keyed by the package name id, taken from a version row read
                // after the deletions.
                var nameId = localPackageVersions.First().PackageName_Id;

                foreach (var tag in changedTags)
                {
                    // Tags mapped to null, meaning absent from the body, are passed with a null
                    // version.
                    await db.Npm_SetTagVersionAsync(feed.FeedId, nameId, tag.Key, tag.Value);
                }
            }
        }

        context.Response.StatusCode = 200;
        context.Response.ContentType = "application/json";
        using (var writer = new JsonTextWriter(context.Response.Output) { Formatting = Formatting.None })
        {
            var response = new JObject(new JProperty("ok", "modified package"));
            response.WriteTo(writer);
        }

        return true;
    }
}
