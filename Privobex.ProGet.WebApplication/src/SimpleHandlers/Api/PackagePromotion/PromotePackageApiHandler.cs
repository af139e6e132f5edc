/*
 * Handles a POST that promotes a package or container image from one feed to another. Arguments
 * come from PromotePackageInput.Load and are validated. The source feed is then resolved, and the
 * target is taken from the request's toFeed or else from the source feed's configured promotion
 * target. The API key's permission, the configured target and matching feed types are checked
 * before the work goes to Docker image promotion or to generic package promotion. Feed objects
 * created along the way are disposed in a finally block, whether promotion succeeds or throws.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using System.Threading.Tasks;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.PackagePromotion
{
    [CanonicalUrl("/api/promotions/promote")]
    internal sealed class PromotePackageApiHandler : ProGetApiKeySecuredHandler
    {
        protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext? apiContext)
        {
            // Only POST proceeds; the three required arguments are checked before any feed lookup
            // happens.
            EnsureMethod(context, "POST");

            var input = PromotePackageInput.Load(context);
            if (string.IsNullOrEmpty(input.FromFeed))
                throw new HttpException(400, "Missing \"fromFeed\".");
            if (string.IsNullOrEmpty(input.Name))
                throw new HttpException(400, "Missing \"name\".");
            if (string.IsNullOrEmpty(input.Version))
                throw new HttpException(400, "Missing \"version\".");
            // Declared outside the try so the finally block can dispose whichever feeds were
            // actually created; a null here means that feed was never built.
            Feed? fromFeed = null;
            Feed? toFeed = null;
            try
            {
                var fromFeedData = FeedCache.GetFeed(input.FromFeed);
                if (fromFeedData is null || !fromFeedData.Active_Indicator)
                    throw new HttpException(400, "The specified feed \"" + input.FromFeed + "\" does not exist or is inactive.");

                fromFeed = Feed.GetFeed(fromFeedData);
                // Both negated patterns must hold to throw, so only feeds that are neither package
                // feeds nor Docker feeds are rejected.
                if (fromFeed is not IPackageFeed and not DockerFeed)
                    throw new HttpException(400, "The specified feed \"" + input.FromFeed + "\" does not support promotion.");

                // A configured target id of -1 marks promotion as switched off for this source
                // feed.
                if (fromFeed.FeedConfig?.PromoteToFeedId == -1)
                    throw new HttpException("Package promotion has been disabled for the \"fromFeed\".");
                // This guarantees the next line's fallback cast has a non-null configured id
                // whenever toFeed is blank.
                if (string.IsNullOrWhiteSpace(input.ToFeed) && fromFeed.FeedConfig?.PromoteToFeedId is null)
                    throw new HttpException("Missing \"toFeed\".");

                // An explicit toFeed name takes precedence; otherwise the configured target id is
                // looked up.
                var toFeedData = !string.IsNullOrWhiteSpace(input.ToFeed) ? FeedCache.GetFeed(input.ToFeed) : FeedCache.GetFeed((FeedId)fromFeed.FeedConfig!.PromoteToFeedId!);
                if (toFeedData is null || !toFeedData.Active_Indicator)
                    throw new HttpException(400, "The specified toFeed \"" + input.ToFeed + "\" does not exist or is inactive.");

                // Permission is checked against the resolved target's id, so it also covers a
                // target chosen from configuration.
                if (!apiContext.CanPromoteTo(toFeedData.Feed_Id))
                    throw new HttpException(403, "The specified API key does not permit access to promote to the specified toFeed.");

                // With a configured target, an explicit toFeed must resolve to that same feed. For
                // example, configured id 7 with a toFeed whose id is 9 is rejected.
                if (fromFeed.FeedConfig?.PromoteToFeedId != null && fromFeed.FeedConfig.PromoteToFeedId != toFeedData.Feed_Id)
                    throw new HttpException(400, "The specified feed has configured a different target feed in the Promote To Feed setting.");

                if (fromFeedData.FeedType_Name != toFeedData.FeedType_Name)
                    throw new HttpException(400, $"The specified feeds must have matching feed types ({fromFeedData.FeedType_Name} != {toFeedData.FeedType_Name}).");

                toFeed = Feed.GetFeed(toFeedData);

                // Docker images take their own promotion path and return early, so the package
                // path below is never reached for them.
                if (fromFeed is DockerFeed dockerFromFeed)
                {
                    await dockerFromFeed.PromoteImageAsync(input.Name, input.Version, (DockerFeed)toFeed, input.Comments, apiContext?.UsernameForDownloadRecords, context.CancellationToken);
                    return;
                }

                // Repeats the type test to obtain typed variables for both feeds.
                if (fromFeed is not IPackageFeed promotionFrom)
                    throw new HttpException(400, "Specified from feed " + fromFeed?.FeedName + " does not support package promotion.");

                if (toFeed is not IPackageFeed promotionTo)
                    throw new HttpException(400, "Specified to feed " + toFeed?.FeedName + " does not support package promotion.");

                try
                {
                    // The package identity uses the source feed's type, the optional group, the
                    // name and the version, with a default qualifier.
                    await promotionFrom.PromotePackageAsync(
                        new PackageVersionId(new PackageNameId(fromFeed.FeedType, input.Name, input.Group, null), input.Version, default(PUrlQualifier), null),
                        promotionTo,
                        apiContext?.UsernameForDownloadRecords,
                        input.Comments,
                        context.CancellationToken
                    );
                }
                catch (ArgumentException ex)
                {
                    // Argument errors from promotion, such as a package that cannot be found,
                    // become a 404 carrying the original message.
                    throw new HttpException(404, ex.Message);
                }
            }
            finally
            {
                // Both feeds are disposed here, including after the early Docker return or any
                // thrown HttpException.
                fromFeed?.Dispose();
                toFeed?.Dispose();
            }
        }

        /// <summary>
        /// The request's arguments, read from a JSON body or else from form fields by their JSON
        /// names; "groupName" and "packageName" are accepted for group and name.
        /// </summary>
        private sealed class PromotePackageInput
        {
            [JsonProperty("fromFeed")]
            public string? FromFeed { get; set; }
            [JsonProperty("toFeed")]
            public string? ToFeed { get; set; }
            [JsonProperty("group")]
            public string? Group { get; set; }
            [JsonProperty("name")]
            public string? Name { get; set; }
            [JsonProperty("version")]
            public string? Version { get; set; }
            [JsonProperty("comments")]
            public string? Comments { get; set; }
            /// <summary>
            /// Write-only aliases that assign Group and Name; whichever of the alias or the main
            /// field is set later overwrites the other.
            /// </summary>
            [JsonProperty("groupName")]
            public string? GroupName { set => this.Group = value; }
            [JsonProperty("packageName")]
            public string? PackageName { set => this.Name = value; }

            public static PromotePackageInput Load(AhHttpContext context)
            {
                // Any content type containing "application/json" selects the JSON path; everything
                // else is read as form fields.
                if (context.Request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
                {
                    try
                    {
                        // Rewinds the body so it is read from the start even if it was read
                        // earlier.
                        context.Request.InputStream.Position = 0;
                        using var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding);
                        return JsonConvert.DeserializeObject<PromotePackageInput>(reader.ReadToEnd()) ?? throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }
                    catch
                    {
                        // Every failure, including malformed JSON and a null deserialization
                        // result, ends as this same 400.
                        throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }
                }

                var input = new PromotePackageInput();
                // Walks every public property, the write-only aliases included, and looks each one
                // up by its JsonProperty name; each property therefore needs that attribute.
                foreach (var property in typeof(PromotePackageInput).GetProperties())
                {
                    var value = context.Request.Form[property.GetCustomAttribute<JsonPropertyAttribute>()!.PropertyName!];
                    if (!string.IsNullOrEmpty(value))
                        property.SetValue(input, value);
                }

                return input;
            }
        }
    }
}
