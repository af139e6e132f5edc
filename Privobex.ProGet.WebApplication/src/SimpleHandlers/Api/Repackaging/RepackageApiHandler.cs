/*
 * Handles POST requests that publish an existing package under a new version, and can also promote
 * the result to another feed. Arguments come from a JSON body or from form fields through
 * RepackageInput.Load. The source feed is then looked up, checked for being active and for API-key
 * permission, and dispatched by its type. Docker feeds take a separate path that only adds a new
 * tag to an existing image. Other repackageable feeds build a repackaged package, install it into
 * the target feed or the source feed, and record a promotion when a target was given.
 */
using System.Reflection;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Repackaging;

[CanonicalUrl("/api/repackaging/repackage")]
internal sealed class RepackageApiHandler : ProGetApiKeySecuredHandler
{
    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        // The method name is compared case-insensitively, so "post" is accepted as well.
        if (!string.Equals(context.Request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
            throw new HttpException(405, "Method not supported.");

        // Load rejects unparsable JSON and missing required fields before any feed is looked up.
        var input = RepackageInput.Load(context);

        // These are declared outside the try so that the finally block can dispose whichever feeds
        // were created, even when a later check throws.
        Feed? repackageFeed = null;
        Feed? targetFeed = null;

        try
        {
            var feedData = FeedCache.GetFeed(input.Feed);
            // A missing feed and an inactive feed produce the same 400 response.
            if (feedData == null || !feedData.Active_Indicator)
                throw new HttpException(400, $"The specified feed \"{input.Feed}\" does not exist or is inactive.");

            if (!apiContext.CanRepackagePackage(feedData.Feed_Id))
                throw new HttpException(403, "The specified API key does not permit access to the Repackaging API.");

            repackageFeed = Feed.GetFeed(feedData);

            // Docker is tested before the IRepackageFeed check, so Docker feeds are retagged
            // whether or not they implement that interface. The early return still runs the
            // finally block.
            if (repackageFeed is DockerFeed dFeed)
            {
                await this.RepackageDockerAsync(feedData, dFeed, input, apiContext);
                return;
            }

            // PyPI feeds are refused even if their class implements IRepackageFeed.
            if (repackageFeed is not IRepackageFeed repackageableFeed || repackageFeed is PypiFeed)
                throw new HttpException(400, $"The specified feed \"{input.Feed}\" does not support repackaging.");

            // Promotion checks run only for a non-empty toFeed, in this order: promotion disabled,
            // target exists and is active, key may promote to it, configured target matches, and
            // feed types are equal.
            if (!string.IsNullOrEmpty(input.ToFeed))
            {
                // A PromoteToFeedId of -1 marks promotion as disabled for the source feed.
                if (repackageFeed.FeedConfig is { PromoteToFeedId: -1 })
                    throw new HttpException(400, $"The specified feed has disabled package promotion.");

                var targetData = FeedCache.GetFeed(input.ToFeed);
                if (targetData == null || !targetData.Active_Indicator)
                    throw new HttpException(400, $"The specified toFeed \"{input.ToFeed}\" does not exist or is inactive.");

                if (!apiContext.CanPromoteTo(targetData.Feed_Id))
                    throw new HttpException(403, $"The specified API key does not permit access to promote to the specified toFeed.");

                // A null PromoteToFeedId allows any target. A set value must equal the target's
                // id; for example, a configured 7 with a toFeed resolving to id 9 is rejected.
                if ((repackageFeed.FeedConfig is { PromoteToFeedId: not null } && repackageFeed.FeedConfig.PromoteToFeedId != targetData.Feed_Id))
                    throw new HttpException(400, $"The specified feed has configured a different target feed in the Promote To Feed setting.");

                if (feedData.FeedType_Name != targetData.FeedType_Name)
                    throw new HttpException(400, $"The specified feeds must have matching feed types ({feedData.FeedType_Name} != {targetData.FeedType_Name}).");

                targetFeed = Feed.GetFeed(targetData);
            }

            using var repackagedOutput = await repackageableFeed.RepackageAsync(
                new RepackageOptions
                {
                    Group = input.Group,
                    Name = input.Name,
                    OriginalVersion = input.Version,
                    NewVersion = input.NewVersion,
                    Comments = input.Comments
                }
            );

            // With a target, the repackaged package is installed only into the target feed.
            // Without one, it goes back into the source feed.
            await ((IRepackageFeed?)targetFeed ?? repackageableFeed).InstallPackageAsync(repackagedOutput);

            if (targetFeed != null)
            {
                // The promotion record keeps both the original and the new version, with the API
                // context's download-record username as the promoter.
                await DB.Packages_RecordPackagePromotionAsync(
                    packageName: input.Name,
                    version: input.Version,
                    group: input.Group,
                    fromFeed: repackageFeed.FeedName,
                    toFeed: targetFeed.FeedName,
                    promotedBy: apiContext.UsernameForDownloadRecords,
                    extendedReason: input.Comments,
                    newPackageVersion: input.NewVersion
                );
            }
        }
        finally
        {
            repackageFeed?.Dispose();
            targetFeed?.Dispose();
        }
    }

    private async Task RepackageDockerAsync(Data.Tables.Feeds feedData, DockerFeed dFeed, RepackageInput input, WebApiContext apiContext)
    {
        // Docker images can only be retagged within their own feed through this path.
        if (!string.IsNullOrEmpty(input.ToFeed))
            throw new HttpException(403, "Docker images cannot be promoted using the repackage API.");

        var userContext = UserContext.Current;

        // The approval flag comes from the current user context rather than from the API key, and
        // is passed on to SetTagAsync.
        var scopedTask = new ScopedTask(ProGetSecuredTask.AdminManageDockerImages, feedData.Feed_Id);

        var hasApproveTask = userContext.CanPerformTask(ref scopedTask);

        var images = await dFeed.GetRepositoryImagesAsync(input.Name);

        // An empty repository gives 404 before any tags are queried.
        if (images.Count == 0)
            throw new HttpException(404, $"Cannot find the repository {input.Name}.");

        var tags = await dFeed.GetRepositoryTagsAsync(input.Name, false);

        // Tag names are compared case-insensitively, and the first match wins.
        var tag = tags.FirstOrDefault(t => t.Tag_Name.Equals(input.Version, StringComparison.OrdinalIgnoreCase));
        if (tag == null)
            throw new HttpException(404, $"Cannot find the image {input.Name}:{input.Version}.");

        var imageId = tag.DockerImage_Id;

        // The new tag is attached to the same image id that the requested tag points to.
        await dFeed.SetTagAsync(imageId, input.NewVersion, input.Comments, hasApproveTask);
    }

    private sealed class RepackageInput
    {
        private RepackageInput()
        {
        }

        /// <summary>
        /// Properties marked Required are checked by Load after either parsing path has run.
        /// </summary>
        [Required]
        [JsonProperty("feed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Feed { get; set; }
        [JsonProperty("group", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Group { get; set; }
        [Required]
        [JsonProperty("name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Name { get; set; }
        [Required]
        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Version { get; set; }
        [Required]
        [JsonProperty("newVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? NewVersion { get; set; }
        [JsonProperty("comments", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Comments { get; set; }
        [JsonProperty("toFeed", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? ToFeed { get; set; }

        /// <summary>
        /// These write-only aliases fill the same values as group, name and version, so either
        /// spelling is accepted in JSON or form input.
        /// </summary>
        [JsonProperty("groupName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? GroupName { set => this.Group = value; }
        [JsonProperty("packageName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? PackageName { set => this.Name = value; }
        [JsonProperty("oldVersion", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? OldVersion { set => this.Version = value; }

        public static RepackageInput Load(AhHttpContext context)
        {
            RepackageInput input;
            // Contains matching accepts values such as "application/json; charset=utf-8". A
            // missing content type falls through to form parsing.
            if (context.Request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) == true)
            {
                try
                {
                    // The stream is rewound first in case the body was already read. leaveOpen
                    // keeps the request stream alive, and the second rewind lets later code read
                    // the body again.
                    context.Request.InputStream.Position = 0;

                    using (var reader = new System.IO.StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
                    {
                        var content = reader.ReadToEnd();
                        input = JsonConvert.DeserializeObject<RepackageInput>(content)!;
                        if (input == null)
                            throw new HttpException(400, "Invalid JSON arguments in request body.");
                    }

                    context.Request.InputStream.Position = 0;
                }
                catch
                {
                    // Any exception in the try, including the null check's own, is replaced by
                    // this single 400 error.
                    throw new HttpException(400, "Invalid JSON arguments in request body.");
                }
            }
            else
            {
                input = new RepackageInput();
                // Each property is filled from the form field named by its JsonProperty attribute,
                // so form posts use the same names and aliases as JSON. Empty fields are skipped.
                foreach (var prop in input.GetType().GetProperties())
                {
                    var attr = prop.GetCustomAttribute<JsonPropertyAttribute>();
                    var formValue = context.Request.Form[attr?.PropertyName];
                    if (!string.IsNullOrEmpty(formValue))
                        prop.SetValue(input, formValue);
                }
            }

            // Null and empty values fail alike, and this check runs for both the JSON and the form
            // path.
            foreach (var prop in input.GetType().GetProperties().Where(p => p.GetCustomAttribute<RequiredAttribute>() != null))
            {
                if (string.IsNullOrEmpty(prop.GetValue(input)?.ToString()))
                    throw new HttpException(prop + " is Required");
            }

            return input;
        }
    }
}
